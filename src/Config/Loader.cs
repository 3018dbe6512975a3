/*
 * Loads the XML settings from config/config.xml into a ConfigRoot with XmlSerializer and exposes
 * the checked values as properties. The constructor calls Reload, which either deserializes the
 * file or, when it is absent, takes ConfigRoot.Default and writes it to disk through Rewrite. In
 * both cases ValidateAndRefresh then copies values from the config tree into the properties, and
 * an invalid result is thrown as an exception. Assigning CaPk stores the key in the config tree
 * and rewrites the whole file before the field changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;

using Distropine.Config;

namespace Distropine.Config
{
    public class Loader
    {
        public enum AddressModeType
        {
            nat, nonat
        }

        /// <summary>
        /// Relative path, so it resolves against the process's current directory; Rewrite creates
        /// the config directory when it is missing.
        /// </summary>
        public const string ConfigFn = "config/config.xml";

        /// <summary>
        /// Single tree shared by Reload, Rewrite, ValidateAndRefresh and ChangeCaPk; whatever it
        /// holds is what Rewrite saves.
        /// </summary>
        private ConfigRoot config;
        private MyLogger log;
        private XmlSerializer serial;
        private RsaPkHolder capk;

        public RsaPkHolder CaPk
        {
            get
            {
                return capk;
            }
            // ChangeCaPk runs first, so a null holder or one without a key throws before capk
            // changes.
            set
            {
                ChangeCaPk(value);
                capk = value;
            }
        }

        public Contact[] BstrapContacts { get; private set; }

        public int k { get; private set; }

        public bool ConsoleAvailable { get; private set; }

        public FunctionalModeType FunctionalMode { get; private set; }

        public AddressModeType AddressMode = AddressModeType.nonat;

        public Loader()
        {
            log = new MyLogger(3, null, typeof(Loader).FullName);
            // Built once for ConfigRoot and reused by Reload and Rewrite, so it has to exist
            // before Reload is called.
            serial = new XmlSerializer(typeof(ConfigRoot));

            // The constructor therefore throws when the file cannot be read or the configuration
            // fails validation.
            Reload();
        }

        public void Reload()
        {
            log.Info("Reloading XML config file. Opening file...");

            FileInfo info = new FileInfo(ConfigFn);
            Stream fs;

            // With no file, the defaults are written out so the next run reads them from disk;
            // errors from Rewrite propagate.
            if (!info.Exists)
            {
                log.Warning("Config file does not exist. Will be used default configuration.");
                config = ConfigRoot.Default;
                Rewrite();
            }
            else
            {
                fs = null;
                try
                {
                    fs = info.Open(FileMode.Open, FileAccess.Read);
                    config = (ConfigRoot)serial.Deserialize(fs);
                }
                catch (Exception e)
                {
                    // Wraps any IO or XML error; the finally block still closes the stream.
                    throw new Exception("Error when opening config file or serializing config. object. See inner exception.", e);
                }
                finally
                {
                    if (fs != null) fs.Close();
                }
            }

            // Runs after both branches, so the default configuration is validated too.
            Validity validity = ValidateAndRefresh();
            if (!validity.IsValid)
            {
                throw new Exception("Error when validating configuration.", validity.AsException());
            }
        }

        private void Rewrite()
        {
            log.Info("Going to store current configuration into config file.");
            FileInfo info = new FileInfo(ConfigFn);
            Stream fs = null;


            using (MemoryStream ms = new MemoryStream())
            {
                /// Firstly we serialize into memory, in order fo IO errors to not occur.
                /// In that case, the physical-stored config. file will be kept as it was.
                try
                {
                    // Serializing into memory first means a serialization error leaves any
                    // existing file untouched.
                    serial.Serialize(ms, config);
                }
                catch (Exception e)
                {
                    throw new Exception("Error when deserializing current configuration.", e);
                }

                try
                {
                    /// Now copy memory stream into physical file.
                    if (!info.Directory.Exists) info.Directory.Create();
                    // FileMode.Create truncates an existing file, and it is opened only after
                    // serialization has succeeded.
                    fs = info.Open(FileMode.Create, FileAccess.Write);
                    ms.Position = 0;
                    ms.WriteTo(fs);
                    fs.Flush();
                }
                catch (Exception e)
                {
                    throw new Exception("Error when deserializing current configuration and storing it into config file.", e);
                }
                finally
                {
                    if (fs != null) fs.Close();
                }
            }
        }

        /// <summary>
        /// Fills the XML loader's class' fields.
        /// </summary>
        private Validity ValidateAndRefresh()
        {
            // Errors come back as a Validity instead of being thrown. Properties are set in order,
            // so an early failure leaves later ones unchanged: with Kademlia_K = 1 the method
            // returns before ConsoleAvailable is read.
            try
            {
                log.Info("K = {0}", k);

                if (config.Kademlia_K < 2)
                {
                    return Validity.Error("Kademlia_K parameter is less than 2.");
                }
                else k = config.Kademlia_K;

                log.Info("ConsoleAvailable = {0}", ConsoleAvailable);
                ConsoleAvailable = config.ConsoleAvailable;

                // An empty RSAParameters, as in the defaults, gives a null capk; the field is set
                // directly, so the file is not rewritten.
                if (!CommonCrypto.ContainsPK(config.CaPk))
                {
                    log.Info("CA's public key = [NULL]");
                    capk = null;
                }
                else
                {
                    log.Info("CA's public key = [{0}]", config.CaPk);
                    // Goes through the setter, so loading a file that contains a key also rewrites
                    // that file.
                    CaPk = new RsaPkHolder(config.CaPk);
                }

                log.Info("Bstrap contacts = {0}", config.BootstrapNodes.ToListString());
                // A missing or empty list gives an empty array, not null.
                if (config.BootstrapNodes == null || config.BootstrapNodes.Length == 0)
                {
                    BstrapContacts = new Contact[0];
                }
                else
                {
                    var dnsAddresses = config.BootstrapNodes.Select(bn => bn.address).ToArray();
                    // Bootstrap entries may be DNS names; each name that fails to resolve is
                    // logged through the callback together with that name.
                    BstrapContacts = Utility.DnsToContacts(dnsAddresses, (string dns, Exception e) => log.WarningException("Error when serving list of bootstrap nodes. Could not translate DNS address [{0}].", e, dns));
                }
                log.Info("Bstrap contacts translated = {0}", BstrapContacts.ToListString());

                log.Info("FunctionalMode = [{0}]", config.FmHolder.value);
                var fm = config.FmHolder.value;
                // Null when the functional_mode element holds neither an intranet nor an internet
                // child.
                if (fm == null)
                {
                    return Validity.Error("Missing definition of functional mode type.");
                }
                else FunctionalMode = fm;

                return Validity.Okey;
            }
            catch (Exception e)
            {
                // Any exception, for example from a missing functional_mode element, becomes an
                // error result that Reload then throws.
                return Validity.Error("Unexpected error when validating cfg. Error:\n{0}", e);
            }
        }

        private void ChangeCaPk(RsaPkHolder pkholder)
        {
            // Both checks run before config is touched.
            if (pkholder == null) throw new ArgumentNullException();
            if (!pkholder.ContainsPk()) throw new ArgumentException("Does not contain PK.");

            /// We wish to store it actual into file. So in case of success,
            /// Change config's PK and store it as its XML representation into file.
            /// This promotes keeping up-to-date PK in file, without exception handling
            /// etc. PK should not be changed very often, depending on situation.

            config.CaPk = pkholder;
            // Saves the whole configuration, not only the key.
            Rewrite();
        }
    }
}
