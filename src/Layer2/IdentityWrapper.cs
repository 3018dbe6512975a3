/*
 * Holds the logged-in identity behind a lock and fires the CA login and logout events as
 * identities change. A login replaces any current identity. A non-CA identity whose certificate
 * reports IsExpirating starts an asynchronous refresh, and its result is applied only if that same
 * identity is still logged in when it arrives.
 */
using System;

namespace Distropine.Layer2
{
	public class IdentityWrapper
	{
		private MyLogger log;
		private MyIdentity myIdentity;
		private object locker;
		private Layer layer2;

		public event Action OnCaLogin;
		public event Action OnCaLogout;

		public IdentityWrapper(Layer layer2)
		{
			myIdentity = null;
			locker = new object();
			this.layer2 = layer2;
			log = new MyLogger(2m, layer2.myContact, GetType());
		}

		public void LoginUser(MyIdentity newIdentity)
		{
			lock (locker)
			{
				// Logging out first fires OnCaLogout if the replaced identity was a CA, before the
				// new identity may fire OnCaLogin.
				if (myIdentity != null)
					LogoutUser();

				log.Info("Setting actual identity from [{0}] to [{1}].", myIdentity, newIdentity);
				myIdentity = newIdentity;

				if (myIdentity.Cert.IsCA())
				{
					log.Info("CA logged in. Firing OnCaLogin event.");
					// Handlers run on the calling thread while the lock is held.
					if (OnCaLogin != null) OnCaLogin();
				}
				else
				{
					// ConsiderCertRefresh takes the lock again, which does not block because
					// Monitor locks are reentrant for the same thread.
					ConsiderCertRefresh();
				}
			}
		}

		public void LogoutUser()
		{
			lock (locker)
			{
				log.Info("Logging-out");

				if (myIdentity == null) return;

				if (myIdentity.Cert.IsCA())
				{
					log.Info("CA is logging-out.");
					if (OnCaLogout != null) OnCaLogout();
				}

				myIdentity = null;
			}
		}

		public MyIdentity Identity
		{
			get { lock (locker) return myIdentity; }
		}

		private void ChangeCert(MyIdentity oldIdentity, Certificate cert)
		{
			if (cert == null)
				throw new ArgumentNullException();

			MyIdentity newIdentity;

			lock (locker)
			{
				// This is a reference check: if a logout or another login happened while the
				// refresh was running, the new certificate is dropped.
				if (oldIdentity != myIdentity)
				{
					log.Warning("Identity couldn't be updated with changed certificate: the current identity differs from the updated one. Old: [{0}], current: [{1}].", oldIdentity, myIdentity);
					return;
				}

				newIdentity = MyIdentity.ChangeCert(myIdentity, cert);
				myIdentity = newIdentity;
			}
		}

		private void ConsiderCertRefresh()
		{
			MyIdentity workingIdentity;

			lock (locker)
			{
				workingIdentity = myIdentity;
			}

			if (workingIdentity == null)
			{
				return;
			}

			if (!workingIdentity.Cert.IsExpirating())
			{
				return;
			}

			log.Info("Going to obtain new, refreshed, certificate from CA.");
			var reg = RegisterContext.CreateCertRefresh(layer2, workingIdentity);
			reg.OnFinished += delegate(RegisterContext senderContext)
			{
				if (senderContext.RegResp == RegistrationResp.ResponseType.generated_new && senderContext.ResultIdentity != null)
				{
					Certificate cert = senderContext.ResultIdentity.Cert;
					ChangeCert(workingIdentity, cert);
				}
			};
			reg.Start();
		}
	}
}
