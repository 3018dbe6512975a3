/*
 * Models one request-response exchange with a partner contact. The base constructor opens a new
 * layer-0 session to the partner, and each subclass sends its packet in Start. PING_context sends
 * a PingPacket and raises OnResponse with the address the partner reported seeing. It raises
 * OnFailed when the send fails or a reply of another type arrives.
 */
using System;

using Distropine.Layer0;

namespace Distropine.Layer1
{
	public abstract class RPC_context
	{
		/// <summary>
		/// Each contextClass will override this method putting in the proper packet which we want to send and handle its proper response.
		/// </summary>
		public abstract void Start();
		protected Contact partner;
		protected DhtAddress id;
		protected Layer layer1; // parent 
		protected SessionId sessionId;
		protected MyLogger log;


		public RPC_context(Layer layer1, Contact partner, DhtAddress id)
		{
			// id is not checked; PING_context passes DhtAddress.zero.
			if(layer1==null || partner==null) throw new ArgumentNullException();
			this.partner=partner;
			this.id=id;
			 this.layer1=layer1;
			this.log=new MyLogger(1, layer1.myContact);
			sessionId=layer1.layer0.CreateNewSession(partner);
		}
		
	}// end abstract class RPC_context




	public class PING_context : RPC_context
	{
		public event Action<System.Net.IPAddress> OnResponse;
		public event Action OnFailed;
		public PING_context(Layer layer1, Contact partner) : base(layer1, partner, DhtAddress.zero)
		{
			log.SetPrefix(layer1.myContact, string.Format("{0}/PING({1})", sessionId, id));
		}

		public override void Start()
		{
			log.Info("Sending request to [{0}].", partner);
			var ping=new PingPacket();
			// The failure lambda calls OnFailed only when it has subscribers.
			layer1.layer0.Send_Receive(sessionId, ping, Response, ()=>{ if(OnFailed!=null) OnFailed(); });
		}

		private SessionAnswerReaction Response(Packet respPacket)
		{
			// Any reply that is not a PongPacket counts as a failure. The session is closed on
			// both paths.
			var pong=respPacket as PongPacket;
			if(pong!=null) {
				log.Info("Response received. Calling WhenResponse - L2 action expected.");
				System.Net.IPAddress myAddress;
				// If the address text does not parse, myAddress stays null and OnResponse still
				// receives it.
				System.Net.IPAddress.TryParse(pong.yourAddress, out myAddress);
				if(OnResponse!=null) OnResponse(myAddress);
				return SessionAnswerReaction.Close;
			}
			else {
				log.Info("Response received. Failed, bad packet type [{0}]. Calling OnFailed - L2 action expected.", respPacket);
				if(OnFailed!=null) OnFailed();
				return SessionAnswerReaction.Close;
			}
		}
	}// end class PING_context
	

}// end namespace Distropine.Layer1
