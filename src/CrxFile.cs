using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Distropine
{
    /// <summary>
    /// The browser extension package, CRX version 2: "Cr24", version, public key length,
    /// signature length, public key, signature, then a zip holding manifest.json.
    /// </summary>
    public class CrxFile
    {
        public static string ExtFn { get { return Path.Combine(Program.ExecutingPath, "ChromeExtension.crx"); } }

        /// <summary>
        /// Chrome's extension id: the first 16 bytes of the public key's SHA-256, each hex digit
        /// 0-f written as a-p.
        /// </summary>
        public string Id { get; private set; }
        public string Version { get; private set; }

        public static CrxFile Create()
        {
            using (var reader = new BinaryReader(File.OpenRead(ExtFn)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "Cr24" || reader.ReadUInt32() != 2)
                    throw new InvalidDataException("Not a CRX file of version 2.");
                int pkLength = reader.ReadInt32();
                int signLength = reader.ReadInt32();
                byte[] pk = reader.ReadBytes(pkLength);
                reader.ReadBytes(signLength);

                var crx = new CrxFile();
                using (var sha = SHA256.Create())
                    crx.Id = new string(sha.ComputeHash(pk).Take(16)
                        .SelectMany(b => new[] { b >> 4, b & 0xF }).Select(d => (char)('a' + d)).ToArray());

                // Zip offsets count from the zip's own start, so the zip is read apart from the
                // header.
                var zipStream = new MemoryStream();
                reader.BaseStream.CopyTo(zipStream);
                using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Read))
                using (var manifest = new StreamReader(zip.GetEntry("manifest.json").Open()))
                    crx.Version = (string)JObject.Parse(manifest.ReadToEnd())["version"];
                return crx;
            }
        }
    }
}
