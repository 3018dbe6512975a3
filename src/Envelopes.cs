/*
 * Wraps data items so they can be checked, stored in an LHT and turned into LhtEnvelope objects.
 * UnsignedEnvelope only delegates validation to its content. SignedEnvelope also holds a signature
 * made by a MyIdentity at construction. It verifies that signature against the public key in the
 * content's own certificate.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

using Distropine.Layer2;


#region

namespace Distropine
{
    [DataContract]
    public class UnsignedEnvelope<T> : IDataItemEnvelope<T>, IValidable where T : UnsignableDataItem
    {
        [DataMember]
        private readonly T content;
        public T Content { get { return content; } }


        public UnsignedEnvelope(T inner)
            : base()
        {
            if (inner == null) throw new ArgumentNullException();
            this.content = inner;
        }

        public Validity TestValidity()
        {
            try
            {
                // The constructor forbids null, but deserialized instances skip constructors, so
                // null is still checked here.
                if (content == null) return Validity.MissingData(true);
                {
                    var val = content.TestValidity();
                    if (!val.IsValid) return val;
                }

                return Validity.Okey;
            }
            catch (Exception ex)
            {
                // Any exception is turned into an error Validity, so callers never see one from
                // this method.
                return Validity.Error("Unexpected exception during SignedEnvelope validity check: [{0}].", ex);
            }
        }

        public void StoreMyself(LHT lht)
        {
            lht.Add(this);
        }

        public LhtEnvelope<T> GetEnvelope()
        {
            return new LhtEnvelope<T>(this);
        }

        public override string ToString()
        {
            return content.ToString();
        }
    }

    [DataContract]
    public class SignedEnvelope<T> : IDataItemEnvelope<T>, IValidable where T : SignableDataItem
    {
        [DataMember]
        private readonly T content;
        [DataMember]
        private readonly byte[] diSignature;
        public T Content { get { return content; } }

        public SignedEnvelope(T inner, MyIdentity signer)
            : base()
        {
            if (inner == null || signer == null) throw new ArgumentNullException();
            this.content = inner;
            // The signature is taken once, over the content as it is at construction.
            this.diSignature = signer.SignObject(inner);
        }

        public Validity TestValidity()
        {
            try
            {
                // Both checks cover deserialized envelopes whose members may be missing.
                if (content == null) return Validity.MissingData(true);
                if (diSignature == null) return Validity.Error("Missing signature in SignedEnvelope.");
                {
                    var val = content.TestValidity();
                    if (!val.IsValid) return val;
                }
                // This runs after the content's own check. The signature is verified against the
                // key inside content.Cert, so it proves only that the holder of that certificate's
                // key signed the item. A null Cert raises an exception, which the catch reports as
                // an error.
                if (!CommonCrypto.VerifyDataSign(content, diSignature, content.Cert.SubjectPk)) return Validity.Error("Author's signature of this comment is not valid.");
                return Validity.Okey;
            }
            catch (Exception ex)
            {
                return Validity.Error("Unexpected exception during SignedEnvelope validity check: [{0}].", ex);
            }
        }

        public void StoreMyself(LHT lht)
        {
            lht.Add(this);
        }

        public LhtEnvelope<T> GetEnvelope()
        {
            return new LhtEnvelope<T>(this);
        }

        public override string ToString()
        {
            return content.ToString();
        }
    }
}
#endregion
