/*
 * DataItem that carries its author's certificate; it is always replicable. TestValidity checks, in
 * order: certificate present, publish date not in the future, item not past ValidTo, certificate
 * itself valid, and publish date inside the certificate's validity window. The first failing check
 * is returned as an error Validity. Exceptions are also reported that way instead of being thrown.
 */
using System;
using System.Runtime.Serialization;

namespace Distropine
{
	[DataContract]
	public abstract class SignableDataItem : DataItem
	{
		[DataMember]
		private readonly Certificate cert;	// Reference to the Certificate part of this declaration... (not COPY)

		/// <summary>
		/// A null certificate is rejected at construction with ArgumentNullException.
		/// </summary>
		public SignableDataItem(DhtAddress creatorPeer, Certificate cert) : base(creatorPeer)
		{
			if (cert == null)
				throw new ArgumentNullException();
			this.cert = cert;
		}

		public Certificate Cert { get { return cert; } }
		public override bool IsReplicable { get { return true; } }
		public override Validity TestValidity()
		{
			try
			{
				bool semiValid = (cert != null);
				if (!semiValid)
					return Validity.Error("Certificate not found.");

				DateTime now = DateTime.UtcNow;

				if (Utility.IsFromFuture(this.PublishDate, now))
					return Validity.Error("DataItem claims to be created in the future.");
				// ValidTo comes from the concrete subclass, so the expiry rule differs per item
				// type.
				if (now > ValidTo)
					return Validity.Error("DataItem exceeded it's durability.");

				var certValidity = cert.TestValidity();
				if (!certValidity.IsValid)
					return Validity.Error("Certificate of DataItem is not valid. Reason: [{0}].", certValidity.Msg);

				// Both window bounds come from the certificate. An item dated outside
				// ValidFrom..ValidTo fails even if the certificate is currently valid.
				if (this.PublishDate < cert.ValidFrom)
					return Validity.Error("This item claims to be created before the attached certficate was issued.");
				if (this.PublishDate > cert.ValidTo)
					return Validity.Error("This item claims to be created after the attached certficate was issued.");

				return Validity.Okey;
			}
			catch (Exception e)
			{
				// Any exception, for example from a subclass's ValidTo, becomes an error result
				// carrying the exception text.
				return Validity.Error("Unexpected exception during dataitem's validity check: [{0}].", e);
			}
		}
	}
}
