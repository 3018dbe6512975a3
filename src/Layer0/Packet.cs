/*
 * Wraps a Layer1 packet with the network ID, session ID, target node ID, the sender's crypto
 * puzzle and a firewall flag, then signs the serialized wrapper with RSA. The sender's public key
 * travels inside the packet only on a session's first packet (seqNo -1). On receipt,
 * SignedPacket.TestValidity first checks the inner packet, which in turn checks its Layer1
 * payload. It then verifies the signature against the session partner's key if one is known,
 * otherwise against the key carried in the packet. Validation reports failures as Validity errors,
 * and exceptions are turned into errors instead of being thrown.
 */
using System;
using System.Runtime.Serialization;

namespace Distropine.Layer0
{
    [DataContract()]
    public sealed class Packet : IValidable
    {
        [DataMember()]
        public DhtAddress networkId { get; private set; }

        [DataMember()]
        public DhtAddress cryptoPuzzle { get; private set; }

        [DataMember()]
        public Distropine.Layer1.Packet data { get; private set; }

        [DataMember()]
        public SessionId sessionId { get; private set; }

        [DataMember()]
        public RsaPkHolder senderPk { get; private set; }

        [DataMember()]
        public DhtAddress targetNodeID { get; private set; }

        [DataMember()]
        public bool isFirewallOpen { get; private set; }

        public Packet(Session session, Distropine.Layer1.Packet dataToSend, MyContact senderContact, bool isFirewallOpen)
        {
            if (session == null || dataToSend == null || senderContact == null)
                throw new ArgumentNullException();

            networkId = CommonCrypto.NetworkId;
            sessionId = session.sessionId;
            data = dataToSend;
            // The key is attached only when seqNo is -1; any other packet carries null here, so
            // its signature can be checked only if the receiver passes the partner's key to
            // SignedPacket.TestValidity.
            senderPk = session.seqNo == -1 ? senderContact.Pk : null;
            targetNodeID = session.partner.NodeId;
            cryptoPuzzle = senderContact.CryptoPuzzle;
            this.isFirewallOpen = isFirewallOpen;
        }

        /// <summary>
        /// Checks run in this order: payload present, same network as this node, then the Layer1
        /// packet's own rules; session, target and key fields are not examined here.
        /// </summary>
        public Validity TestValidity()
        {
            try
            {
                if (data == null)
                    return Validity.Error("No layer1 data.");
                if (networkId != CommonCrypto.NetworkId)
                    return Validity.Error("Unexpected network ID.");
                var v = data.TestValidity();
                if (!v.IsValid)
                    return Validity.Error("Inner L1 packet [{0}] is not valid. Reason: [{1}].", data, v.Msg);

                return Validity.Okey;
            }
            catch (Exception e)
            {
                return Validity.Error("Unexpected exception when testing validity. Exception: [{0}].", e);
            }
        }

        public override string ToString()
        {
            return string.Format("SessionId=({0}), Nid=({1}), CryptoPuzzle=({2}), senderPK:({3}), inner=[{4}]",
                sessionId, networkId, cryptoPuzzle, senderPk == null ? "omitted" : "present", data);
        }
    }

    [DataContract()]
    public sealed class SignedPacket
    {
        [DataMember()]
        public Packet inner { get; private set; }

        /// <summary>
        /// Private, but still serialized through DataMember, so the signature travels with the
        /// packet.
        /// </summary>
        [DataMember()]
        private readonly byte[] signature;

        public SignedPacket(Packet inner, System.Security.Cryptography.RSACryptoServiceProvider keysToSign)
        {
            if (inner == null || keysToSign == null)
                throw new ArgumentNullException();

            this.inner = inner;
            // The digest covers the whole serialized inner packet, including senderPk and the
            // firewall flag, so all of them are protected by the signature.
            var digest = CommonCrypto.HashSerialized(inner);
            signature = keysToSign.SignHash(digest, CommonCrypto.HashOID);
        }

        public Validity TestValidity(RsaPkHolder sessionsPartnerPk)
        {
            try
            {
                if (inner == null)
                    return Validity.Error("Missing inner packet.");
                if (signature == null)
                    return Validity.Error("Missing signature.");
              
                {
                    var v = inner.TestValidity();
                    if (!v.IsValid)
                        return Validity.Error("Inner L0 packet [{0}] is not valid. Reason: [{1}].", inner, v.Msg);
                }
                RsaPkHolder rsa_pk;
                // A known partner key takes precedence, so a key embedded in the packet is ignored
                // once the partner is known; the embedded key is used only when no partner key is
                // supplied.
                if (!(sessionsPartnerPk == null))
                    rsa_pk = sessionsPartnerPk;
                else
                    rsa_pk = inner.senderPk;

                if (rsa_pk == null)
                    return Validity.Error("There is no PK against which to verify the signature (nor in packet neither in suppied parameter).");
                var signatureOk = CommonCrypto.VerifyDataSign(inner, signature, rsa_pk);
                if (!signatureOk)
                    return Validity.Error("Invalid OuterPacket signature.");

                return Validity.Okey;
            }
            catch (Exception e)
            {
                return Validity.Error("Unexpected exception when testing validity. Exception: [{0}].", e);
            }
        }

        public override string ToString()
        {
            return string.Format("SignedPacket inner=[{0}].", inner);
        }
    }
}
