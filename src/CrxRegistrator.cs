using System.IO;
using Newtonsoft.Json.Linq;

namespace Distropine
{
    /// <summary>
    /// Registers the browser extension package with Chrome as an external extension.
    /// </summary>
    public class CrxRegistrator
    {
        /// <summary>
        /// Chrome's folder of external extensions on Linux.
        /// </summary>
        public const string ExternalExtensionsDir = "/usr/share/google-chrome/extensions";

        private readonly string extFn;
        private readonly string id;
        private readonly string version;

        public CrxRegistrator(string extFn, string id, string version)
        {
            this.extFn = extFn;
            this.id = id;
            this.version = version;
        }

        /// <summary>
        /// Writes &lt;id&gt;.json, naming the package's full path and version, into Chrome's
        /// external-extensions folder.
        /// </summary>
        public void RegisterUsingJson()
        {
            Directory.CreateDirectory(ExternalExtensionsDir);
            var json = new JObject { { "external_crx", Path.GetFullPath(extFn) }, { "external_version", version } };
            File.WriteAllText(Path.Combine(ExternalExtensionsDir, id + ".json"), json.ToString());
        }
    }
}
