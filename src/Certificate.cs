/*
 * Certificate binds a nickname hash and a subject public key to a validity window and a comment
 * lifetime, and carries one signature over that data. The constructor fills InnerCert, rejects bad
 * data, then hands the result of CommonCrypto.HashSerialized(inner) to a caller-supplied signer
 * and keeps the returned bytes. Checking takes two steps: TestValidData looks at dates and key
 * presence, and TestIntegrity verifies the signature. It uses the global
 * CommonCrypto.CaSignValidator when one is set and otherwise accepts only a self-signature by the
 * subject key.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;




namespace Distropine
{
    [DataContract]
    public sealed class Certificate
    {
        /// <summary>
        /// Everything the signature covers lives in this class, so any change to its data members
        /// changes what is hashed, signed and verified.
        /// </summary>
        [DataContract]
        private class InnerCert
        {
            [DataMember]
            public DhtAddress  nickhash;
            [DataMember]
            public RsaPkHolder subjectPk;
            [DataMember]
            public DateTime    validFrom;
            [DataMember]
            public DateTime    validTo;
            [DataMember]
            public TimeSpan    commentDurability;
        }

        //=============================================================================

        [DataMember]
        private readonly InnerCert inner;
        /// <summary>
        /// Set once from the signer's output in the constructor, and checked later by TestIntegrity
        /// or CheckSignature.
        /// </summary>
        [DataMember]
        private readonly byte[] caSign;

        public DhtAddress NickHash      { get { return inner.nickhash; } }
        public DateTime   ValidFrom     { get { return inner.validFrom; } }
        public DateTime   ValidTo       { get { return inner.validTo; } }
        public RsaPkHolder SubjectPk    { get { return inner.subjectPk; } }
        public TimeSpan CommentDurability { get { return inner.commentDurability; } }




        /// <param name="certDurability">Gets value after the given datetime, when the cert. expires.</param>
        /// <param name="commentDurability">Gets value after the given datetime, when author's comments expires.</param>
        /// <param name="validFrom">If not set, certificate is valid from now.</param>
        public Certificate(DhtAddress nickhash, RsaPkHolder pk, Func<byte[], byte[]> hashSigner, TimeSpan certDurability, TimeSpan commentDurability, DateTime validFrom = default(DateTime))
        {
            // Zero durations are rejected too, not only negative ones.
            if (certDurability <= TimeSpan.Zero || commentDurability <= TimeSpan.Zero) throw new ArgumentException("Negative durability timespan.");
            if (hashSigner == null) throw new ArgumentNullException();
            // default(DateTime) means "start now", using UTC.
            if (validFrom == default(DateTime)) validFrom = DateTime.UtcNow;
            // TimeSpan.MaxValue means no expiry; it maps to DateTime.MaxValue because validFrom +
            // TimeSpan.MaxValue would overflow and throw.
            this.inner = new InnerCert() 
            {
                nickhash          = nickhash, 
                subjectPk         = pk,
                validFrom         = validFrom,
                validTo           = (certDurability == TimeSpan.MaxValue) ? DateTime.MaxValue : (validFrom + certDurability),
                commentDurability = commentDurability
            };
            // Data is checked before signing, so a certificate that is already expired or has no
            // key is never signed.
            var val = TestValidData();
            if (!val.IsValid) throw new ArgumentException(val.Msg);
            // The signer receives this hash, not the object, and its result is stored unchanged as
            // caSign.
            byte[] contentBytes = CommonCrypto.HashSerialized(this.inner);
            this.caSign = hashSigner(contentBytes);
            var vald = TestIntegrity();
            if (!val.IsValid) throw new ArgumentException(val.Msg);
        }

        // Returns a certificate that is an alternative of the copy.
        // Certificate must be changed after publish date expires.
        public static Certificate CreateFromCopy(Certificate oldcert, Func<byte[], byte[]> hashSigner, TimeSpan certDurability, TimeSpan commentDurability)
        {
            // Only the nickname hash and subject key carry over; validFrom is left at its default,
            // so the new window starts now.
            return new Certificate(oldcert.NickHash, oldcert.SubjectPk, hashSigner, certDurability, commentDurability);
        }

        public bool CheckSignature(RsaPkHolder pk)
        {
            // Unlike IsSelfSigned, this checks the signature against a key the caller supplies,
            // such as an issuer's key.
            return CommonCrypto.VerifyDataSign(this.inner, this.caSign, pk);
        }

        public Validity TestValidity()
        {
            // Data is tested before the signature, and the first failing Validity is returned.
            var val1 = TestValidData();
            if (!val1.IsValid) return val1;
            var val2 = TestIntegrity();
            if (!val2.IsValid) return val2;
            return Validity.Okey;
        }

        public Validity TestIntegrity()
        {
            if (this.caSign == null) return Validity.Error("Signature of cert. authority is not present in certificate.");
            var caSignValidator = CommonCrypto.CaSignValidator;
            // With no global validator installed, only a certificate signed by its own subject key
            // passes.
            if (caSignValidator == null)
            {
                bool issigned = IsSelfSigned();
                if (!issigned) return Validity.Error("Verification of CA self-signature has failed.");
            }
            else
            {
                // The validator gets the same hash the constructor signed, plus the stored
                // signature.
                byte[] contentBytes = CommonCrypto.HashSerialized(inner);
                var isValidSig = caSignValidator(contentBytes, caSign);
                if (!isValidSig) return Validity.Error("Verification of CA signature has failed.");
            }
            return Validity.Okey;
        }

        public Validity TestValidData()
        {
            // A window whose start lies after its end is reported with the same future-date
            // message.
            if (Utility.IsFromFuture(inner.validFrom) || inner.validFrom > inner.validTo) return Validity.Error("Certificate claims to be signed in the future date.");
            if (inner.validTo <= DateTime.UtcNow) return Validity.Error("Validity of certificate has expired.");
            if (inner.subjectPk == null || !inner.subjectPk.ContainsPk()) return Validity.Error("Public key of subject is not included in certificate.");
            return Validity.Okey;
        }

        /// <summary>
        /// Returns true if the age of certificate is at least 2/3 its valid time range.
        /// </summary>
        public bool IsExpirating()
        {
            // For a 30-day window with 9 days left, d = 9/30 = 0.3 ≤ 0.33, so this returns true;
            // with 12 days left, d = 0.4 and it returns false.
            var remaining = inner.validTo - DateTime.UtcNow;
            // Throwing here for an expired or empty window also avoids dividing by a zero or
            // negative range.
            if (remaining.TotalSeconds <= 0 || inner.validFrom >= inner.validTo) throw new InvalidOperationException("This certificate is not valid.");
            double d = remaining.TotalSeconds / (inner.validTo - inner.validFrom).TotalSeconds;
            return d <= 0.33;
        }

        public bool IsCA()
        {
            return CommonCrypto.IsCAKey(this.SubjectPk);
        }

        public bool IsSelfSigned()
        {
            return CommonCrypto.VerifyDataSign(this.inner, this.caSign, this.SubjectPk);
        }

        public override string ToString()
        {
            // IsCA is called each time this runs.
            return string.Format("Certificate Nick=({0}){1}, Validity:[{2} - {3}]", 
                inner.nickhash, IsCA() ? "[CA]" : "", inner.validFrom.ToString("dd.MM.yyyy HH:mm"), inner.validTo.ToString("dd.MM.yyyy HH:mm"));
        }

    }
}
