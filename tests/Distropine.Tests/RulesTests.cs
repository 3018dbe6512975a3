/*
 * Exercises the program's classes directly in the test process, with no node running: reading a
 * CRX package, filtering contacts from a find-node answer, URL keys and refusals, XOR distances
 * between DHT addresses, certificate validity windows, identity cards, lookup packet limits and
 * bucket replacement. Helpers build inputs by hand, such as a CRX file written beside the program
 * and addresses with a single byte set, so each expected value follows from that input alone.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Distropine;
using Distropine.Layer1;
using Distropine.Layer2;
using Xunit;

namespace Distropine.Tests
{
    public class CrxTests
    {
        /// <summary>
        /// Builds a CRX version 2 file: "Cr24", version, key and signature lengths, key,
        /// signature, then a zip holding manifest.json.
        /// </summary>
        internal static void WriteCrx(string path, byte[] pk, string version)
        {
            // The zip is built in memory; leaveOpen true keeps the MemoryStream usable after the
            // archive is disposed, and disposing the archive first is what writes the zip's
            // central directory before ToArray copies the bytes.
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
                w.Write("{\"name\":\"x\",\"version\":\"" + version + "\"}");
            // The header follows the layout CrxFile.Create reads, with BinaryWriter writing the
            // version and both lengths as little-endian 32-bit integers.
            using (var bw = new BinaryWriter(File.Create(path)))
            {
                bw.Write(Encoding.ASCII.GetBytes("Cr24"));
                bw.Write(2u);
                bw.Write(pk.Length);
                // The signature length is 3, matching the three bytes written after the key;
                // Create skips them unread.
                bw.Write(3);
                bw.Write(pk);
                bw.Write(new byte[] { 9, 9, 9 });
                bw.Write(zip.ToArray());
            }
        }

        [Fact]
        public void IdAndVersionAreReadFromTheCrx()
        {
            // A 162-byte key holding the values 1 to 162; Create hashes it, so the expected id is
            // the 32-letter a-p form of the first 16 hash bytes.
            byte[] pk = Enumerable.Range(1, 162).Select(i => (byte)i).ToArray();
            // CrxFile.ExtFn is a fixed path beside the program, so the file is deleted in finally,
            // leaving the path clear for the next test.
            WriteCrx(CrxFile.ExtFn, pk, "1.2.3");
            try
            {
                var crx = CrxFile.Create();
                Assert.Equal("gmamnbkpnmopddmcggdjbipgakiejpfc", crx.Id);
                Assert.Equal("1.2.3", crx.Version);
            }
            finally { File.Delete(CrxFile.ExtFn); }
        }

        [Fact]
        public void AFileThatIsNotACrxIsRefused()
        {
            // The text starts with the letters PK but not with "Cr24", so Create refuses it at its
            // first check.
            File.WriteAllText(CrxFile.ExtFn, "PK this is no crx");
            try { Assert.Throws<InvalidDataException>(() => CrxFile.Create()); }
            finally { File.Delete(CrxFile.ExtFn); }
        }
    }

    public class FindNodeRespTests
    {
        [Fact]
        public void OwnIdIsLeftOutAndLoopbackBecomesThePartnersAddress()
        {
            DhtAddress mine = DhtAddress.Parse("1111"), other = DhtAddress.Parse("2222"), far = DhtAddress.Parse("3333");
            var partner = new Contact(new IPEndPoint(IPAddress.Parse("10.0.0.7"), 7000), DhtAddress.Parse("4444"));
            var packet = new FindNodeRespPacket(new[]
            {
                new Contact(new IPEndPoint(IPAddress.Loopback, 5721), mine),
                new Contact(new IPEndPoint(IPAddress.Loopback, 5722), other),
                new Contact(new IPEndPoint(IPAddress.Parse("10.0.0.9"), 5723), far),
            });

            var filtered = packet.GetFilteredContacts(mine, partner);

            Assert.Equal(new[] { other, far }, filtered.Select(c => c.NodeId));
            Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.7"), 5722), filtered[0].IpEnd);
            Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.9"), 5723), filtered[1].IpEnd);
        }
    }

    public class MyUrlTests
    {
        [Fact]
        public void KeysIgnoreWwwSchemaAndQuery()
        {
            // With https, www and the query ?x=1 set aside, the thread key equals that of
            // example.com/page1, while another path gives another key.
            var url = new MyUrl("https://www.example.com/page1?x=1");
            Assert.Equal(new MyUrl("example.com/page1").ThreadKey, url.ThreadKey);
            Assert.NotEqual(new MyUrl("example.com/page2").ThreadKey, url.ThreadKey);
            Assert.Equal(new MyUrl("example.com").DomainKey, url.DomainKey);
            // Parent steps up the domain one label at a time, ending at com.
            Assert.Equal("example.com", url.Parent.StrDomain);
            Assert.Equal("com", url.Parent.Parent.StrDomain);
        }

        [Fact]
        public void UrlsThatAreNotCommentableAreRefused()
        {
            // Localhost, an IP address, a bare top-level domain and an unsupported scheme are
            // refused with UrlException, while text that is no URL at all fails with
            // ArgumentException.
            Assert.Throws<MyUrl.UrlException>(() => new MyUrl("localhost/page"));
            Assert.Throws<MyUrl.UrlException>(() => new MyUrl("http://10.1.2.3/page"));
            Assert.Throws<MyUrl.UrlException>(() => new MyUrl("com/page"));
            Assert.Throws<MyUrl.UrlException>(() => new MyUrl("gopher://example.com/page"));
            Assert.Throws<ArgumentException>(() => new MyUrl("not a url at all"));
        }
    }

    public class DhtAddressTests
    {
        /// <summary>
        /// Builds a 20-byte, 160-bit address that is zero except for one byte.
        /// </summary>
        private static DhtAddress WithByte(int index, byte value)
        {
            var bytes = new byte[20];
            bytes[index] = value;
            return DhtAddress.Create(bytes);
        }

        [Fact]
        public void XorDistancesCompareAsUnsignedWords()
        {
            // far sets the top bit of byte 7 and near the low bit of byte 0; measured from zero,
            // far must compare as farther, so byte 7 weighs more and its 0x80 bit counts as
            // magnitude, not sign.
            DhtAddress far = WithByte(7, 0x80), near = WithByte(0, 1);
            Assert.Equal(1, DhtAddress.zero.CompareDists(far, near));
            Assert.Equal(-1, DhtAddress.zero.CompareDists(near, far));
            Assert.Equal(0, DhtAddress.zero.CompareDists(far, far));
        }

        [Fact]
        public void TheBucketIsTheHighestDifferingBit()
        {
            // GetDist gives the index of the highest differing bit: Parse("8000") sets the highest
            // of the 160 bits, giving 159, and the top bit of byte 7 is bit 7*8+7 = 63.
            Assert.Equal(159, DhtAddress.GetDist(DhtAddress.Parse("8000"), DhtAddress.zero));
            Assert.Equal(63, DhtAddress.GetDist(WithByte(7, 0x80), DhtAddress.zero));
            var mine = DhtAddress.GetRandom();
            // GetRandom with an index makes an address whose highest differing bit from mine is
            // exactly 150.
            Assert.Equal(150, DhtAddress.GetDist(mine, DhtAddress.GetRandom(mine, 150)));
        }
    }

    public class CertificateTests
    {
        /// <summary>
        /// One 1024-bit key pair is shared by these tests; its public half is the subject key of
        /// every issued certificate.
        /// </summary>
        private static readonly RSACryptoServiceProvider keys = new RSACryptoServiceProvider(1024);
        private static readonly RsaPkHolder pk = new RsaPkHolder(keys.ExportParameters(false));
        private static readonly DhtAddress nick = DataItem.HashNickname("bob");

        /// <summary>
        /// Issues a certificate for the hashed nickname bob, signed through the callback with the
        /// given key, using spans of 3 days and 1 day and the given start.
        /// </summary>
        private static Certificate Issue(DateTime validFrom, RSACryptoServiceProvider signer = null)
        {
            signer = signer ?? keys;
            return new Certificate(nick, pk, hash => signer.SignHash(hash, CommonCrypto.HashOID), TimeSpan.FromDays(3), TimeSpan.FromDays(1), validFrom);
        }

        [Fact]
        public void ACertificateExpiresAndIsRenewedInItsLastThird()
        {
            var fresh = Issue(DateTime.UtcNow);
            Assert.True(fresh.TestValidity().IsValid);
            // No CA key is known in this process, so nothing counts as the CA.
            Assert.DoesNotContain("[CA]", fresh.ToString());
            Assert.False(fresh.IsExpirating());
            // Started 2.5 days ago, half a day of its 3 is left, inside the last third, so it
            // counts as expiring.
            Assert.True(Issue(DateTime.UtcNow.AddDays(-2.5)).IsExpirating());
            // A start 4 days ago, past its 3-day span, or an hour in the future makes the
            // constructor throw.
            Assert.Throws<ArgumentException>(() => Issue(DateTime.UtcNow.AddDays(-4)));
            Assert.Throws<ArgumentException>(() => Issue(DateTime.UtcNow.AddHours(1)));
        }

        [Fact]
        public void ACertificateSignedByAnotherKeyIsNotValid()
        {
            // Signed with a fresh key while naming the shared public key, the signature does not
            // verify, so the certificate is neither self-signed nor valid.
            var forged = Issue(DateTime.UtcNow, new RSACryptoServiceProvider(1024));
            Assert.False(forged.IsSelfSigned());
            Assert.False(forged.TestValidity().IsValid);
        }
    }

    public class IdentityCardTests
    {
        [Fact]
        public void OnlyTheRightNicknameAndPasswordOpenTheCard()
        {
            var me = MyIdentity.CreateRandom("bob", "pw");
            // A 256-byte modulus means the random identity gets a 2048-bit RSA key.
            Assert.Equal(256, ((RSAParameters)me.Cert.SubjectPk).Modulus.Length);
            var idc = new IdentityCard(me, DhtAddress.GetRandom());
            // The card opens with the nickname in another case and reports the stored one; a wrong
            // password throws IdentityCardException, and another nickname throws
            // ArgumentException.
            Assert.Equal("bob", new MyIdentity("Bob", idc, "pw").Nickname);
            Assert.Throws<IdentityCardException>(() => new MyIdentity("bob", idc, "wrong"));
            Assert.Throws<ArgumentException>(() => new MyIdentity("alice", idc, "pw"));
        }
    }

    public class LookupPacketTests
    {
        [Fact]
        public void MaxCountIsCappedAndMustBePositive()
        {
            var key = DhtAddress.Parse("1234");
            // A request for 250 items is cut to maxItemsPerRequest, and a count of zero is
            // refused.
            Assert.Equal(LookupPacket<Comment>.maxItemsPerRequest, new LookupPacket<Comment>(key, 250).MaxCount);
            Assert.Throws<ArgumentException>(() => new LookupPacket<Comment>(key, 0));
        }
    }

    public class BucketTests
    {
        [Fact]
        public void AFullBucketKeepsNewContactsInItsCacheUntilOneDies()
        {
            // k+1 contacts with distinct ids and ports, one more than a bucket holds.
            int k = Consts.k;
            var contacts = Enumerable.Range(1, k + 1)
                .Select(i => new Contact(new IPEndPoint(IPAddress.Loopback, 7000 + i), DhtAddress.Parse(i.ToString("X4")))).ToArray();
            var bucket = new Bucket(null, 0);
            foreach (var c in contacts.Take(k)) Assert.True(bucket.AddContact(c));

            // Once k contacts fill the bucket, the extra one is refused, stays out of the bucket
            // and goes to the replacement cache.
            Assert.False(bucket.AddContact(contacts[k]));
            Assert.DoesNotContain(contacts[k], bucket.AsEnumerable());
            Assert.Equal(new[] { contacts[k] }, bucket.GetReplacementCache());

            // Adding a contact already present returns false but moves it to the end of the
            // bucket.
            Assert.False(bucket.AddContact(contacts[0]));
            Assert.Same(contacts[0], bucket.AsEnumerable().Last());

            // Removing a contact pulls the cached one into the bucket at the end, so the count
            // stays k and the cache empties.
            bucket.RemoveContact(contacts[1]);
            Assert.Same(contacts[k], bucket.AsEnumerable().Last());
            Assert.Equal(k, bucket.Count);
            Assert.Empty(bucket.GetReplacementCache());
        }
    }
}
