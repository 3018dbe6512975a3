using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;

using Db4objects.Db4o;

namespace Distropine.Config
{
    /// <summary>
    /// Root xml element, which is a class, simultaneously...
    /// </summary>
    [XmlRoot("distropine", Namespace = null)]
    public class ConfigRoot
    {
        /// <summary>
        /// Functional mode: intranet/internet, NAT/no-NAT and so on.
        /// </summary>
        [XmlElement("functional_mode")]
        public FunctionalModeHolder FmHolder { get; set; }

        /// <summary>
        /// A public parameterless constructor is required by XmlSerializer.
        /// </summary>
        public ConfigRoot() { }

        /// <summary>
        /// Whether the console application is available.
        /// </summary>
        [XmlElement("console_available")]
        public bool ConsoleAvailable { get; set; }

        /// <summary>
        /// Public key of certificate authority.
        /// </summary>
        [XmlElement("ca_public_key")]
        public RSAParameters CaPk { get; set; }

        /// <summary>
        /// List of addresses of nodes for bootstrapping.
        /// </summary>
        [XmlElement("bootstrap_nodes")]
        public BootstrapNode[] BootstrapNodes { get; set; }

        /// <summary>
        /// Parameter for Kademlia protocol.
        /// </summary>
        [XmlElement("kademlia_k")]
        public int Kademlia_K { get; set; }

        #region Inner types

        /// <summary>
        /// Chosen functional mode: intranet/Internet, aimed to NAT traversal... we will see.
        /// </summary>
        [Serializable]
        public class FunctionalModeHolder
        {
            #region Properties

            /// <summary>
            /// Chosen functional intranet/Internet, aimed to NAT traversal... we will see.
            /// </summary>
            [XmlElement(Type = typeof(InternetFm)), XmlElement(Type = typeof(IntranetFm))]
            public FunctionalModeType value { get; set; }

            #endregion // Properties

            /// <summary>
            /// Needed by XmlSerializer to create the holder before setting value.
            /// </summary>
            public FunctionalModeHolder() { }
        }

        /// <summary>
        /// One of addresses of nodes which will be used for bootstrap phase.
        /// </summary>
        [XmlType("bootstrap_node")]
        public class BootstrapNode
        {
            #region Properties

            /// <summary>
            /// Address of node which will be used in bootstrap phase.
            /// Administrator can rather feed the application with a valid DNS record
            /// than with a direct IP address. It is proposed to use DDNS service of ods.org or dyndns.com
            /// together with TCPa (TCP address) command which updates the DNS record...
            /// Anyway - we will have here e.g. a DNS name while in another XMLs
            /// we will have its translated IP address. Both values are valid.
            /// </summary>
            [XmlAttribute]
            public string address { get; set; }

            #endregion // Properties

            /// <summary>
            /// Needed by XmlSerializer for deserialization.
            /// </summary>
            public BootstrapNode() { }

            /// <summary>
            /// Helps initialize empty XML config with default value.
            /// </summary>
            public static BootstrapNode Default
            {
                get
                {
                    // A new instance on each call, so callers may change it without affecting
                    // later defaults.
                    return new BootstrapNode()
                    {
                        address = "localhost"
                    };
                }
            }
        }

        #endregion // Inner types

        /// <summary>
        /// Helps initialize an empty config with default values. 
        /// </summary>
        public static ConfigRoot Default
        {
            get
            {
                // The default mode is IntranetFm, so the console flag below comes out true in the
                // default config.
                FunctionalModeType chosenFm = FunctionalModeType.Default;

                // more parameters self-tuned to most simple scenario
                bool consoleAvailable = chosenFm is IntranetFm;
                // An empty key, with no modulus or exponent, stands for no authority key; Loader
                // then leaves its CA key unset.
                RSAParameters capk = new RSAParameters();

                // Kademlia_K of 7 passes the loader's minimum of 2; one bootstrap entry pointing
                // at localhost keeps the list non-empty.
                return new ConfigRoot()
                {
                    FmHolder = new ConfigRoot.FunctionalModeHolder()
                    {
                        value = chosenFm
                    },
                    Kademlia_K = 7,
                    /// Auto-detectable...
                    ConsoleAvailable = consoleAvailable,
                    CaPk = capk,
                    BootstrapNodes = new ConfigRoot.BootstrapNode[]
                    { 
                        ConfigRoot.BootstrapNode.Default
                    }
                };
            }
        }
    }

    /// <summary>
    /// This class symbolizes all Functional Modes - e.g. Intranet, Internet, etc.
    /// </summary>
    [XmlInclude(typeof(InternetFm))]
    [XmlInclude(typeof(IntranetFm))]
    public class FunctionalModeType
    {
        /// <summary>
        /// Needed by XmlSerializer; the concrete modes are listed with XmlInclude so they
        /// round-trip under their own element names.
        /// </summary>
        public FunctionalModeType() { }

        public static FunctionalModeType Default
        {
            get
            {
                // A new IntranetFm on every call.
                return new IntranetFm();
            }
        }
    }

    /// <summary>
    /// This Functional Mode predicts common LAN-based scenarios.
    /// </summary>
    [XmlType("intranet")]
    public class IntranetFm : FunctionalModeType
    {
        public IntranetFm() { }

        public override string ToString()
        {
            return "FunctionalMode: INTRANET";
        }
    }

    /// <summary>
    /// This Functional Mode is suitable for those who want to establish
    /// Distropine node in public Internet. They have the option again either
    /// to utilize UPnP NAT manager or traverse NAT by their own or have a node
    /// connected to an explicit public interface.
    /// </summary>
    [XmlType("internet")]
    public class InternetFm : FunctionalModeType
    {
        #region Properties

        /// <summary>
        /// Which address mode (NAT/no NAT/etc.) will be applied in Internet functoinal mode.
        /// </summary>
        [XmlElement("address_mode")]
        public AddressModeHolder AmHolder { get; set; }

        #endregion // Properties

        public InternetFm() { }

        public override string ToString()
        {
            // AmHolder is null when the element is missing from the file.
            return string.Format("FunctionalMode: INTERNET, [{0}]", AmHolder == null ? null : AmHolder.value);
        }

        #region Inner types

        /// <summary>
        /// Wraps the choice so the XML element name picks the concrete address mode.
        /// </summary>
        public class AddressModeHolder
        {
            #region Properties

            /// <summary>
            /// Which address mode (NAT/no NAT/etc.) will be applied in Internet functoinal mode.
            /// </summary>
            [XmlElement(typeof(LocalPublicInterface)), XmlElement(typeof(AutoAddressMode)), XmlElement(typeof(NatAddressMode))]
            public AddressModeType value { get; set; }

            #endregion // Properties

            public AddressModeHolder() { }
        }

        /// <summary>
        /// Each subtype must be listed here and on the holder's value, or XmlSerializer cannot
        /// write or read it.
        /// </summary>
        [XmlInclude(typeof(LocalPublicInterface)), XmlInclude(typeof(AutoAddressMode)), XmlInclude(typeof(NatAddressMode))]
        public abstract class AddressModeType
        {
            public AddressModeType() { }

            /// <summary>
            /// Configuration has no answer on what is the default Address mode for Internet. The Distropine application
            /// will perform auto-detection and choose from NAT-traversal using several methods or no-NAT connected directly
            /// to the public interface.
            /// </summary>
            public static AddressModeType Default
            {
                get
                {
                    // AutoAddressMode is chosen when nothing is configured.
                    return new AutoAddressMode();
                }
            }
        }

        [XmlType("nat")]
        public class NatAddressMode : AddressModeType
        {
            public NatAddressMode() { }

            public override string ToString()
            {
                return "AddressMode=[NAT]";
            }
        }

        /// <summary>
        /// Distropine application will perform auto-detection
        /// and choose from NAT-traversal using several methods or no-NAT connected directly
        /// to the public interface.
        /// </summary>
        [XmlType("auto")]
        public class AutoAddressMode : AddressModeType
        {
            public AutoAddressMode() { }

            public override string ToString()
            {
                return "AddressMode=[AUTO]";
            }
        }

        /// <summary>
        /// Using this type of address mode, you can distribute to another operating system
        /// and therefore use [NAT] on gateway level.
        /// You probably want to have another local ethernet device which will be then connected
        /// to the Distropine system and the main ethernet intervace will be connected to the public
        /// Internet.
        /// </summary>
        [XmlType("local_public_iface")]
        public class LocalPublicInterface : AddressModeType
        {
            #region Properties

            /// <summary>
            /// Address of the local interface we are going to connect to. e.g. 192.168.0.1.
            /// </summary>
            [XmlAttribute]
            public string address { get; set; }

            /// <summary>
            /// Id of the local interface we are going to connect to. 
            /// It is the [long] value which is usually presented in Windows UAC wizard or ifcfg -a Linux command
            /// output as its id. This is a universal id of each network adapter and is not variable ineffect to its address...
            /// </summary>
            [XmlAttribute]
            public string id { get; set; }

            #endregion // Properties

            public LocalPublicInterface() { }

            public override string ToString()
            {
                return string.Format("AddressMode=[LocalPublicInterface, id:[{0}],address:[{1}]]", id, address);
            }
        }

        #endregion // Inner types
    }
}
