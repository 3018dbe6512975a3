using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.IO;
using System.Linq;

namespace Distropine
{
    /// <summary>
    /// Identity card is a basic building block of Web of Trust. It presents a combination of contact + certificate.
    /// It informs about one's IP address, port and chosen nickname, as well as  about his network
    /// address of Distropine system, public key and TTL of the certificate.
    /// </summary>
    [DataContract]
    public sealed class IdentityCard : SignableDataItem
    {
        /// <summary>
        /// Private key bytes as produced by the identity's encryption: an AES IV followed by the
        /// ciphertext of a serialized key. Decrypting it needs the matching pwdSalt and the
        /// password.
        /// </summary>
        [DataMember]
        public byte[] encryptedSK;

        /// <summary>
        /// Salt for deriving the AES key from the password; it must stay paired with encryptedSK,
        /// or GetRsaKeys fails.
        /// </summary>
        [DataMember]
        public byte[] pwdSalt;

        #region Overrides

        /// <summary>
        /// For usage in Dht storage -
        /// a key of the IDC is nick hash.
        /// </summary>
        protected override DhtAddress GetKey()
        {
            // The storage key is the nick hash, so every card for the same nick maps to one slot
            // and newer versions replace older ones there.
            return this.Cert.NickHash;
        }

        /// <summary>
        /// For IDC, version is not part of a key. This
        /// method returns 0.
        /// </summary>
        protected override long GetInnerKey()
        {
            // Constant inner key, so the storage slot depends on the nick hash alone.
            return 0;
        }

        /// <summary>
        /// Returns ticks of certificate's valid-to date.
        /// </summary>
        public override long Version
        {
            get
            {
                // A later expiry date means a higher version, so renewing a certificate with a
                // later ValidTo outranks the older card.
                return Cert.ValidTo.Ticks;
            }
        }

        /// <summary>
        /// Small additions - tests if encrypted RSA SK is not missing.
        /// </summary>
        public override Validity TestValidity()
        {
            try
            {
                var origValidity = base.TestValidity();

                // Base checks run first; a card without its encrypted key or its salt cannot yield
                // a private key, so it is reported as missing data.
                if (!origValidity.IsValid) return origValidity;
                else if (encryptedSK == null) return Validity.MissingData(true);
                else if (pwdSalt == null) return Validity.MissingData(true);
                else return Validity.Okey;
            }
            catch (Exception e)
            {
                return Validity.Error("Unexpected exception during comment's validity check: [{0}].", e);
            }
        }

        public override DateTime ValidTo
        {
            get
            {
                return Cert.ValidTo;
            }
        }

        #endregion // Overrides

        #region C'tor

        public IdentityCard(MyIdentity mi, DhtAddress creationDhtAddress)
            :
            base(creationDhtAddress, mi.Cert)
        {
            // This salt is overwritten three lines below by the one returned with the encrypted
            // key; only that pair decrypts.
            pwdSalt = CommonCrypto.GetSalt();
            var encSKandSALT = mi.GetEncryptedSK();
            encryptedSK = encSKandSALT.Item1;
            pwdSalt = encSKandSALT.Item2;
        }

        #endregion // C'tor

        #region Public

        public RSAParameters GetRsaKeys(string pwd)
        {
            // A null or empty password is rejected before any key derivation is attempted.
            if (string.IsNullOrEmpty(pwd)) throw new ArgumentException();

            MyRsaParameters rsaParams;
            try
            {
                var aes = CommonCrypto.GetAes(pwd, pwdSalt);
                var ms = new MemoryStream(encryptedSK);
                var iv = new byte[aes.IV.Length];
                // The first IV-length bytes of the blob are the IV; the stream stays positioned
                // after them so the decryptor reads only ciphertext.
                ms.Read(iv, 0, aes.IV.Length);
                aes.IV = iv;
                var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
                rsaParams = CommonCrypto.Deserialize<MyRsaParameters>(cs);
            }
            catch (Exception e)
            {
                // A wrong password usually shows up here as a padding or deserialization failure,
                // wrapped into one exception type.
                throw new IdentityCardException("Error during decryption RSA SK from IdentityCard.", e);
            }
            // Even if decryption succeeds, the key must match the certificate's subject key, which
            // catches a card whose blob and certificate do not belong together.
            var eqRsaPk = MyRsaParameters.HasEqualPks(rsaParams, Cert.SubjectPk);
            if (!eqRsaPk) throw new IdentityCardException("RSA PK decrypted from IdentityCard differs from RSA PK in the inner certificate.");
            return rsaParams;
        }

        #endregion // Public

        #region Object's override

        public override string ToString()
        {
            // Ver shows only four digits of the tick count (ticks / 1000 mod 10000), enough to
            // tell versions apart at a glance but not unique.
            return
                string.Format("IDC nickhash=({0}), [{1}]-[{2}], Ver={3}",
                    Key,
                    Cert.ValidFrom.ToString("dd.MM.yy HH:mm"),
                    Cert.ValidTo.ToString("dd.MM.yy HH:mm"),
                    Version / 1000 % 10000);
        }

        #endregion
    }

    /// <summary>
    /// Raised when the private key cannot be recovered or does not match the certificate.
    /// </summary>
    public class IdentityCardException : Exception
    {
        public IdentityCardException(string mes) : base(mes) { }

        public IdentityCardException(string mes, Exception inner) : base(mes, inner) { }
    }
}
