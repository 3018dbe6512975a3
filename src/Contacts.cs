using System;
using System.Linq;

using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Net;


namespace Distropine
{
    // Contact doesn't contain signature and it's not a data item itself. This way it's to be used only inside a signed wrapper.
    /// <summary>
    /// Represents hashed public key + IP endpoint + crypto puzzle solution.
    /// </summary>
    [DataContract]
    public class Contact
    {
        // Hash of the public key
        [DataMember]
        readonly DhtAddress nodeId;
        [DataMember]
        readonly DhtAddress cryptoPuzzle;
        // IP address + port
        [DataMember]
        readonly IPEndPoint ipEnd; 

        public DhtAddress NodeId {
            get { return nodeId; }
        }
        public DhtAddress CryptoPuzzle {
            get { return cryptoPuzzle; }
        }
        public IPEndPoint IpEnd {
            get { return ipEnd; }
        }

        private Contact()
        { }

        public Contact( RsaPkHolder pk, IPEndPoint ipEnd, DhtAddress cryptoPuzzle)
        {
            // Both the endpoint and the public key are required; the node id is the hash of the
            // key.
            if( ipEnd == null || pk == null)
                throw new ArgumentNullException();
            this.nodeId = DhtAddress.Create(pk);
            this.ipEnd = ipEnd;
            this.cryptoPuzzle = cryptoPuzzle;
            // A contact whose puzzle solution does not match its node id is rejected, so only ids
            // that passed the puzzle are ever built from a key.
            if( !CommonCrypto.CheckPuzzle(nodeId, cryptoPuzzle) )
            {
                throw new ArgumentException(String.Format("Crypto-puzzle solution check failed for DhtAddress=({0}) and crytoPuzzle=({1}).", NodeId, cryptoPuzzle) );
            }
        }

        /// <summary>
        /// Constructor for remote contacts (for which we don't have hole information but we sometimes need to return in the Gui).
        /// </summary>
        public Contact(IPEndPoint ipEnd, DhtAddress nodeId = default(DhtAddress), DhtAddress cryptoPuzzle = default(DhtAddress))
        {
            if (ipEnd == null)
                throw new ArgumentNullException();
            this.nodeId = (nodeId == default(DhtAddress)) ? DhtAddress.zero : nodeId;
            this.cryptoPuzzle = (cryptoPuzzle == default(DhtAddress)) ? DhtAddress.zero : cryptoPuzzle;
            this.ipEnd = ipEnd;
        }

        public override string ToString()
        {
            return (IPAddress.IsLoopback(IpEnd.Address))
                ? string.Format("localhost:{0}/({1})",       ipEnd.Port, nodeId)
                : string.Format("{0}/({1})",                 ipEnd,      nodeId);
        }

        public static Contact TranslateAddress(Contact arrived, Contact partner)
        {
            // A loopback address a peer reports for itself is useless to us, so the partner's
            // observed IP is used with the reported port; node id and puzzle are kept.
            if (IPAddress.IsLoopback(arrived.IpEnd.Address))
            {
                // Create new arrived contact from partner address ip with port of arrived contact.
                // Copy NodeID and crypto puzzle as well.
                return new Contact(new IPEndPoint(partner.IpEnd.Address, arrived.IpEnd.Port), arrived.NodeId, arrived.CryptoPuzzle);
            }
            return arrived;
        }
    }


    /// <summary>
    /// Distropine's to be used as "own contacts".
    /// </summary>
    [DataContract]
    public class MyContact : Contact
    {
        [DataMember]
        readonly MyRsaParameters sk;
        [NonSerialized, IgnoreDataMember]
        RSACryptoServiceProvider _rsa;
        [IgnoreDataMember]
        RSACryptoServiceProvider rsa
        {
            get
            {
                // No lock is needed: sk is set only in the constructor, and at worst two threads
                // each build an equivalent provider.
                if (_rsa == null) // sk is set only in constructor => it cannot change => doesn't require lock
                {
                    // The key size is replaced by the imported parameters.
                    _rsa = new RSACryptoServiceProvider(Consts.RsaKeySize);
                    _rsa.ImportParameters(sk);
                }
                return _rsa;
            }
        }

        public static MyContact Create(int port)
        {
            var rsaKeys = CommonCrypto.GetRandomRsaKeys();
            var dhtAddress = DhtAddress.Create(new RsaPkHolder(rsaKeys));
            var cryptoPuzzle = CommonCrypto.FindPuzzle(dhtAddress);
            return new MyContact(port, rsaKeys, cryptoPuzzle);
        }

        public static MyContact Create(int port, MyContact old)
        {
            if (old == null)
                throw new ArgumentNullException();
            // Keeps the same keys and puzzle, so the node id stays the same while the port
            // changes.
            return new MyContact(port, old.sk, old.CryptoPuzzle);
        }

        /// <summary>
        /// IPAddress.Any is used because this is our own listening endpoint; the real address is
        /// what peers see.
        /// </summary>
        MyContact(int port, RSAParameters sk, DhtAddress cryptoPuzzle)
            :base( new RsaPkHolder(sk), new IPEndPoint(IPAddress.Any, port), cryptoPuzzle)
        {
            // The parameters must include the private part, otherwise packets could not be signed.
            if (!CommonCrypto.ContainsSK(sk))
                throw new ArgumentException();
            this.sk = (MyRsaParameters)sk;
            _rsa = new RSACryptoServiceProvider(Consts.RsaKeySize);
            rsa.ImportParameters(sk);
        }

        public RsaPkHolder Pk
        {
            get { return new RsaPkHolder(sk); }
        }


        /// <summary>
        /// Sign the given packet - use my private key.
        /// </summary>
        public Layer0.SignedPacket SignPacket(Layer0.Packet packet)
        {
            if (packet == null)
                throw new ArgumentNullException();
            return new Layer0.SignedPacket(packet, rsa);
        }
    }
}
