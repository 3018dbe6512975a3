using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Distropine;
using Distropine.Layer1;
using Xunit;

namespace Distropine.Tests
{
    public class CrxTests
    {
        /// <summary>
        /// Builds a CRX version 2 file: "Cr24", version, key and signature lengths, key,
        /// signature, then a zip holding manifest.json.
        /// </summary>
        public static void WriteCrx(string path, byte[] pk, string version)
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
                w.Write("{\"name\":\"x\",\"version\":\"" + version + "\"}");
            using (var bw = new BinaryWriter(File.Create(path)))
            {
                bw.Write(Encoding.ASCII.GetBytes("Cr24"));
                bw.Write(2u);
                bw.Write(pk.Length);
                bw.Write(3);
                bw.Write(pk);
                bw.Write(new byte[] { 9, 9, 9 });
                bw.Write(zip.ToArray());
            }
        }

        [Fact]
        public void IdAndVersionAreReadFromTheCrx()
        {
            byte[] pk = Enumerable.Range(1, 162).Select(i => (byte)i).ToArray();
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
}
