using System;
using System.Linq;
using System.Diagnostics;
using Distropine.Layer1;

namespace Distropine.Layer2 {
	/// <remarks>
	/// <para>
	/// - Init / Create / loading of MyContact.
	/// - Creation / init of distributed key-value table.
	/// - UP/DOWN listener; adds, restarts, and manages svc/processing (i.e. application) layer.
	/// - GUI uses this class only.
	/// </para>
	/// </remarks>
	public class Layer {
		#region logging

		MyLogger log;

		#endregion

		/// <summary>
		/// distributed hash table
		/// </summary>
		LHT _lht;

		/// <summary>
		/// DHT network
		/// </summary>
		Distropine.Layer1.Layer _layer1;

		/// <summary>
		/// my keys / my IP / my metadata
		/// </summary>
		MyContact _myContact;

		/// <summary>
		/// We have multiple instances (one instance per PC or VM).
		/// </summary>
		string _instanceName;

		IdentityWrapper _identityWrapper;

		CaService _caService;


		#region Public API

		/// <summary>
		/// Creates comment object. Stores the comment (in signed envelope) to DHT for five nodes closest to the user.
		/// </summary>
		/// <param name="url"></param>
		/// <param name="body"></param>
		/// <returns></returns>
		public Comment Publish(MyUrl url, string body) {
			log.Info("PublishComment: UserURL='{0}', Body='{1}'", url, body);
			MyIdentity id = identityWrapper.Identity;
			// Publishing needs a logged-in identity to sign with; without one the call fails
			// before anything is built or sent.
			if (id == null)
				throw new SignedUserNeededException();
			// The comment carries both the signing identity and this node's id, and the envelope
			// is signed with the same identity.
			Comment c = new Comment(url, body, id, myContact.NodeId);
			IDataItemEnvelope<Comment> env = new SignedEnvelope<Comment>(c, id);
			Publish(env);
			return c;
		}

		/// <summary>
		/// Distributes given signed data item to five nodes closest to the user.
		/// </summary>
		/// <param name="signenv"></param>
		public void Publish<T>(IDataItemEnvelope<T> signenv) where T : SignableDataItem {
			if (signenv == null)
				throw new ArgumentNullException();
			log.Info("Publish: Storing dataitem [{0}] to DHT.", signenv);

			// store signenv to Consts.alsoNear closest to signenv.UserURL.KeyId nodes
			PublishStorePacket sp = new PublishStorePacket(signenv); // if we know signenv.UserURL, we can simply add UserName parameter to PublishStorePacket cstor.
			// The store runs as an iterative store context over layer1; Start hands the work off,
			// and this method returns without a result.
			IterativeStoreContext isc = new IterativeStoreContext(layer1, true, sp);
			isc.Start();
		}

		/// <summary>
		/// This is invoked from a Layer1 function (in this case).
		/// In other cases this may be called from the application layer (e.g. GUI).
		/// </summary>
		/// <param name="sp"></param>
		/// <param name="sender"></param>
		public void WhenStoreReq(StorePacket sp, Contact sender) {
			if (sp == null)
				throw new ArgumentNullException();
			sp.Respond(this, sender);
		}
		#endregion

		#region Exposing

		public LHT lht {
			get { return _lht; }
			private set { _lht = value; }
		}

		public Distropine.Layer1.Layer layer1 {
			get { return _layer1; }
			private set { _layer1 = value; }
		}

		public MyContact myContact {
			get { return _myContact; }
			private set { _myContact = value; }
		}

		public string instanceName {
			get { return _instanceName; }
			private set { _instanceName = value; }
		}

		public IdentityWrapper identityWrapper {
			get { return _identityWrapper; }
			private set { _identityWrapper = value; }
		}

		public CaService caService {
			get { return _caService; }
			private set { _caService = value; }
		}

		#endregion

		/// <summary>
		/// Returns instance name.
		/// </summary>
		public override string ToString() {
			return instanceName;
		}


		/// <summary>
		/// Layer2 ctor.
		/// </summary>
		/// <param name="suggestedPort"></param>
		public Layer(int suggestedPort) {
			log = new MyLogger(2m, null);

			// Generate instanceName.
			this.instanceName = string.Format("instance {0}", suggestedPort.ToString().PadLeft(4, '0'));
			log.Info("Ctor: instanceName={0}", instanceName);

			// init/create/load MyContact object. use same suggestedPort as for Layer1 here.
			this.myContact = GetMyContact(suggestedPort);
			log.SetPrefix(myContact, null);
			log.Info("MyContact set to [{0}]", myContact);

			this.caService = new CaService(this);

			// instantiate Layer1
			this.layer1 = new Distropine.Layer1.Layer(myContact);
			// Handlers are attached before the DHT and identity objects are created, so a request
			// arriving in between would reach members that are still null.
			layer1.OnLookupReq += WhenLookupReq; // find alive contacts close to an id
			layer1.OnStoreReq += WhenStoreReq; // is used add dataitems to most-close to item's key (.. to user login + 6 keys)
			layer1.OnMsgReq += WhenMsgRequest;

			// DHT instance
			lht = new LHT(layer1, instanceName);
			// Every contact newly added to a bucket receives data replicated from the local table.
			layer1.OnNewContactInBucket += lht.ReplicateToNewContact;

			identityWrapper = new IdentityWrapper(this);
			identityWrapper.OnCaLogin += this.caService.StartMotdEmission;
			identityWrapper.OnCaLogout += this.caService.StopMotdEmission;

			log.Info("Ctor: Done");
		}

		/// <summary>
		/// Must be called after Layer1 is initialized and Listen(..) is called (and may return successfully).
		/// </summary>
		public void Bootstrap() {
			// Layer1 is bootstrapped before the local table, so the table's own bootstrap already
			// has contacts to work with.
			layer1.Bootstrap();
			lht.Bootstrap();
		}

		#region owner contact

		/// <summary>
		/// Basically loads from D40 or generates new.
		/// </summary>
		/// <param name="suggestedPort"></param>
		/// <returns></returns>
		private MyContact GetMyContact(int suggestedPort) {
			using (var container = DatabaseAccess.PrepareDb(instanceName)) {
				// A non-positive port falls back to the default port.
				suggestedPort = (suggestedPort > 0) ? suggestedPort : Consts.default_port;

				MyContact mn = container.Query<MyContact>().FirstOrDefault();
				if (mn != null) {
					log.Info("MyContact object [{0}] loaded from db.", mn);
					try {
						// The stored contact is rebuilt with the current port; if that throws, the
						// record is deleted and a new one is generated below.
						mn = MyContact.Create(suggestedPort, mn);
						return mn;
					} catch (Exception ex) {
						log.InfoException("MyContact object loaded from db is invalid. Deleting...", ex);
						try {
							container.Delete(mn);
						} catch (Exception ex2) {
							log.ErrorException("Unable to delete invalid MyContact [{0}] from db.", ex2, mn);
						}
					}
				}

				// gen keys now with crypto puzzle
				log.Info("Generating new MyContact with random keys (including crypyo puzzle solving).");
				var stopWatch = new Stopwatch();
				stopWatch.Start();
				// Creating a new contact includes solving a crypto puzzle and can take a long
				// time, which is why it is timed.
				mn = MyContact.Create(suggestedPort);
				stopWatch.Stop();
				// Integer division truncates to whole seconds, so 1999 ms is logged as 1s.
				log.Info("MyContact object generated in [{0}s]. Storing to db.", stopWatch.ElapsedMilliseconds / 1000);

				DatabaseAccess.Store(container, mn);
				return mn;
			}
		}

		#endregion

		#region Layer1 Callback Access

		/// <summary>
		/// This is invoked from a Layer1 function (in this case).
		/// In other cases this may be called from the application layer (e.g. GUI?).
		/// </summary>
		/// <param name="rp"></param>
		/// <param name="sender"></param>
		private MsgResponsePacket WhenMsgRequest(MsgRequestPacket rp, Contact sender) {
			if (rp == null)
				throw new ArgumentNullException();
			return rp.Respond(this, sender);
		}

		/// <summary>
		/// This is invoked from a Layer1 function (in this case).
		/// In other cases this may be called from the application layer (e.g. GUI?).
		/// </summary>
		/// <param name="lp"></param>
		/// <returns></returns>
		public IDataItemEnvelope<DataItem>[] WhenLookupReq(LookupPacket lp) {
			if (lp == null)
				throw new ArgumentNullException();
			return lp.Respond(this);
		}

		#endregion
	}
}
