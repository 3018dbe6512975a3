/*
 * Logs a user in by nickname and password. It looks up the IdentityCard stored under the nickname
 * hash, stores the found card in the layer's lht, builds the identity with the password and hands
 * it to the layer's IdentityWrapper. OnFinished handlers must be attached before Start, and result
 * holds the outcome.
 */
using System;

namespace Distropine.Layer2
{
	public class LoginContext
	{
		MyLogger log;
		Layer layer2;

		private DhtAddress nickhash;
		private string nickname;
		private string pwd;

		private LookupIdcContext lic;

		public event Action<LoginContext> OnFinished;

		public enum LoginResult { OK, NotFound, BadPwd }
		public LoginResult result { get; private set; }

		private void CallFinished()
		{
			log.Info("Calling OnFinished.");
			// Handler exceptions are logged and swallowed so they cannot escape the lookup
			// callback.
			try { if (OnFinished != null) OnFinished(this); }
			catch (Exception e)	{ log.ErrorException("Error in handler of OnFinished. Ignoring.", e); }
		}

		public LoginContext(Layer layer2, string nicknameHuman, string pwd)
		{
			this.layer2 = layer2;
			this.pwd = pwd;
			nickname = nicknameHuman;
			nickhash = DataItem.HashNickname(nicknameHuman);
			log = new MyLogger(2m, layer2.myContact, string.Format("Login(\"{0}\")", nicknameHuman));
			// Stays NotFound unless a response shows otherwise.
			result = LoginResult.NotFound;

			lic = new LookupIdcContext(nickhash, layer2);
			lic.OnFinished += Response;
		}

		public void Start()
		{
			log.Info("Start: Seeking IdentityCard.");
			lic.Start();
		}

		private void Response(LookupContext<IdentityCard> senderContext)
		{
			try
			{
				if (lic.ReturnedItems == null || lic.ReturnedItems.Length == 0)
				{
					log.Info("Response: IdentityCard not found.");
					result = LoginResult.NotFound;
					return;
				}

				// Only the first returned card is tried.
				IDataItemEnvelope<IdentityCard> idEnv = lic.ReturnedItems[0];
				log.Info("Response: IdentityCard found [{0}].", idEnv);

				idEnv.StoreMyself(layer2.lht);

				MyIdentity identity = null;
				try
				{
					identity = new MyIdentity(nickname, idEnv.Content, pwd);
				}
				catch (Exception e)
				{
					log.ErrorException("Response: Could not create MyIdentity object from IdentityCard (bad pwd?).", e);
					result = LoginResult.BadPwd;
				}

				if (identity != null)
				{
					result = LoginResult.OK;
					log.Info("Response: Done. MyIdentity created successfully. Adding this identity to layer's identity wrapper.");
					layer2.identityWrapper.LoginUser(identity);
				}
			}
			finally
			{
				// Runs on every outcome, including an empty lookup and a bad password, so
				// OnFinished fires once per response.
				CallFinished();
			}
		}
	}
}
