/*
 * Represents a signed comment attached to a URL. The constructor copies the author's nickname and
 * certificate, and TestValidity checks the stored fields against that certificate. The key methods
 * place the comment in the DHT: all comments on one thread share the key taken from the URL, and
 * an inner key hashed from publish time and nickname tells them apart.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.JScript;

namespace Distropine {
    [DataContract]
    public sealed class Comment : SignableDataItem {
        [DataMember] private readonly string nickname;
        [DataMember] private readonly string body;
        [DataMember] private readonly MyUrl url;

        public Comment(MyUrl url, string body, MyIdentity author, DhtAddress creationDhtAddress)
            : base(creationDhtAddress, author.Cert) {

            if (author == null || string.IsNullOrEmpty(body)) throw new ArgumentNullException();

            this.body = body;
            this.nickname = author.Nickname;
            this.url = url;
        }
        public MyUrl URL { get { return url; } }
        public string Body { get { return body; } }
        public string Nickname { get { return nickname; } }
        public override long Version { get { return 0; } }
        /// <summary>
        /// Expiry is the publish date plus the certificate's comment durability, so the author's
        /// certificate sets how long a comment lives.
        /// </summary>
        public override DateTime ValidTo { get { return PublishDate + Cert.CommentDurability; } }

        /// <summary>
        /// The base checks run first. Any exception raised inside is returned as an error Validity
        /// and does not propagate.
        /// </summary>
        public override Validity TestValidity() {
            try {
                var rBase = base.TestValidity();
                if (!rBase.IsValid) return rBase;

                if (string.IsNullOrEmpty(body)) return Validity.Error("Comment's body is empty.");
                if (body.Length > Consts.MaxBodyLength) return Validity.Error("Comment's body is too long.");

                var u = url.TestValidity();
                if (!u.IsValid) return Validity.Error("Comment's URL is not in valid form. {0}", u.Msg);
                if (url.DomainLevel < 2) return Validity.Error("URLs with domain level less than 2 are not commentable.");
                if (url.IsDomainId) return Validity.Error("Comment URL cannot be domain id (must contain path info).");

                // The nickname is stored apart from the certificate, so its hash must equal the
                // certificate's nickname hash.
                if (DataItem.HashNickname(nickname) != Cert.NickHash) return Validity.Error("Author's nickname is not consistent with attached certificate.");

                return Validity.Okey;
            } catch (Exception ex) {
                return Validity.Error("Unexpected exception during comment's validity check: [{0}].", ex);
            }
        }
        protected override DhtAddress GetKey() {
            return url.ThreadKey;
        }
        protected override long GetInnerKey() {
            // The date string has one-second resolution, so two comments by the same nickname
            // published within the same second get the same inner key.
            var dtStr = PublishDate.ToString("dd.MM.yyyy HH:mm:ss");
            var sum = dtStr + nickname;
            var hash = CommonCrypto.HashString(sum);
            // Only the first eight bytes of the hash become the long key.
            return BitConverter.ToInt64(hash.ToBytes(), 0);
        }

        public override string ToString() {
            return string.Format("Comment key=({0}), {1}\t| {2}\t| {3}", Key, url, GlobalObject.escape(nickname), GlobalObject.escape(body.Substring(0, Math.Min(30, body.Length))));
        }
    }
}
