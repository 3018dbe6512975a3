/*
 * Runs on a CA node to answer a client's registration request. The constructor requires the local
 * identity to hold a CA certificate. Start looks up identity cards under the requested nick hash.
 * When that lookup finishes, Response either signs a copy of the requesting certificate or reports
 * the nickname as occupied. It stores the answer in Result and then raises OnResult, so handlers
 * should be attached before Start.
 */
using System;
using System.Linq;

namespace Distropine.Layer2
{
	public class CaRegistratorContext
	{
		private Layer layer2;
		private MyLogger log;

		private Certificate requestingCert;
		private MyIdentity caIdentity;
		
		/// <summary>
		/// Stays null until Response runs. It also stays null if building the response throws,
		/// because OnResult still fires in that case.
		/// </summary>
		private RegistrationResp result = null;
		public RegistrationResp Result { get { return result; } }
		public event Action OnResult;

		/// <summary>
		/// Any exception from a handler is logged and swallowed, so it cannot escape into the
		/// lookup's finish callback.
		/// </summary>
		private void CallOnResult()
		{
			log.Info("Calling OnResult.");
			try
			{
				if (OnResult != null)
					OnResult();
			}
			catch (Exception e)
			{
				log.ErrorException("Error in handler of OnResult. Ignoring.", e);
			}
		}

		/// <summary>
		/// Throws ArgumentNullException if either argument is null. Throws
		/// InvalidOperationException if this node's own certificate is not a CA certificate.
		/// </summary>
		public CaRegistratorContext(Certificate requestingCert, Layer layer2)
		{
			if (requestingCert == null || layer2 == null)
				throw new ArgumentNullException();

			this.requestingCert = requestingCert;
			this.layer2 = layer2;
			this.log = new MyLogger(2, layer2.myContact, this.GetType());
			this.caIdentity = layer2.identityWrapper.Identity;

			if (!caIdentity.Cert.IsCA())
				throw new InvalidOperationException("This is not CA.");
		}
		public void Start()
		{
			log.Info("Before registration we first test that there is no user with the same nickhash ({0}) as we request.", requestingCert.NickHash);
			LookupIdcContext lookupContext = new LookupIdcContext(requestingCert.NickHash, layer2);
			// Response is the only continuation; registration proceeds only after the lookup
			// reports that it has finished.
			lookupContext.OnFinished += Response;
			lookupContext.Start();
		}
		private void Response(LookupContext<IdentityCard> senderContext)
		{
			log.Info("Response: Response from look-up has arrived: {0}.", senderContext.ReturnedItems);
			try
			{
				// A null result and an empty result both mean the nickname is free.
				if (senderContext.ReturnedItems == null || senderContext.ReturnedItems.Length == 0)
				{
					log.Info("Response: Okey, it wasn't found any other user with the same nickhash as the requested one... Signing certificate, answering generated_new.");
					// The issued certificate is a copy of the request, signed with the CA's key
					// and given the base certificate and comment durations.
					Certificate useCert = Certificate.CreateFromCopy(requestingCert, caIdentity.SignHash, Consts.BaseCertDurability, Consts.BaseCommentDurability);
					result = new RegistrationResp(useCert, RegistrationResp.ResponseType.generated_new);
				}
				else
				{
					log.Info("Response: It was found another user with the same nickhash as requested. Responding nickname_occupied.");
					result = new RegistrationResp(null, RegistrationResp.ResponseType.nickname_occupied);
				}
			}
			catch (Exception e)
			{
				log.ErrorException("Response: Error while responding client reg. request.", e);
			}
			finally
			{
				// Runs on every path, success or exception, so OnResult fires once for each lookup
				// result.
				CallOnResult();
			}
		}
	}
}
