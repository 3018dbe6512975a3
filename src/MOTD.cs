/*
 * MOTD is a signable data item that only a CA identity can create. Every MOTD is stored under one
 * fixed key, the hash of a constant string. Items are told apart by an inner key derived from
 * CreatorPeer, and a later publish date gives a higher version.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;



namespace Distropine
{
    [DataContract]
    public sealed class MOTD : SignableDataItem
    {
        public static DhtAddress MotdKey
        {
            // The hash is recomputed on each read and is the same for every instance.
            get { return CommonCrypto.HashString("distropine://motd"); }
        }

        [DataMember]
        public TimeSpan durability;


        public MOTD(MyIdentity caIdentity, DhtAddress caNodeDhtAddress, TimeSpan durability)
            : base(caNodeDhtAddress, caIdentity.Cert)
        {
            // The identity's certificate must be a CA certificate at creation; TestValidity checks
            // this again for received items.
            if (!caIdentity.Cert.IsCA()) throw new ArgumentException("Must be CA idenity.");
            this.durability = durability;
        }

        protected override long GetInnerKey()
        {
            // Combines the first two elements of CreatorPeer by XOR, so each creator peer gets its
            // own slot under the shared key.
            return CreatorPeer[0] ^ CreatorPeer[1];
        }

        protected override DhtAddress GetKey()
        {
            return MotdKey;
        }

        public override long Version
        {
            get
            {
                // Using ticks makes a later publish date always compare as a newer version.
                return this.PublishDate.Ticks;
            }
        }

        public override DateTime ValidTo
        {
            get
            {
                // This can overflow and throw if durability is very large.
                return PublishDate + durability;
            }
        }

        public override Validity TestValidity()
        {
            try
            {
                var valcomm = base.TestValidity();
                if (!valcomm.IsValid) return valcomm;
                // The base checks run first; this adds the rule that the item's certificate must
                // belong to a CA.
                if (!Cert.IsCA()) return Validity.Error("Self-signed cert does not belong to CA.");
                return Validity.Okey;
            }
            catch (Exception ex)
            {
                return Validity.Error("Unexpected exception during comment's validity check: [{0}].", ex);
            }
        }

        public override string ToString()
        {
            return string.Format("MOTD key=({0}) [{1}]-[{2}]", CreatorPeer, PublishDate.ToString("dd.MM. HH:mm"), (PublishDate + durability).ToString("dd.MM. HH:mm"));
        }
    }
}
