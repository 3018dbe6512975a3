/*
 * Defines the data-contract payloads carried inside signed packets: requests (ping, find node,
 * find value, store, message) and the responses to them. Each payload reports its own validity
 * through TestValidity, which mostly checks that its wrapped value is present and then defers to
 * that value's own check. Request types implement Respond by passing themselves and their session
 * id to the given layer's WhenNewSession, so that layer decides how to answer. Response types only
 * carry data back to the side that is waiting.
 */
using System;
using System.Runtime.Serialization;
using Distropine.Layer0;
using Distropine.Layer2;
using System.Linq;
using System.Net;
using Distropine;

namespace Distropine.Layer1
{
    /// <summary>
    /// The KnownType list lets DataContractSerializer read and write each concrete payload where
    /// only the abstract Packet type is declared; a subtype missing from this list cannot be
    /// deserialized.
    /// </summary>
    [DataContract]
    [KnownType(typeof(FindValuePacket))]
    [KnownType(typeof(FindValueRespPacket))]
    [KnownType(typeof(FindValueRespValPacket))]
    [KnownType(typeof(RequestPacket))]
    [KnownType(typeof(PingPacket))]
    [KnownType(typeof(PongPacket))]
    [KnownType(typeof(FindNodePacket))]
    [KnownType(typeof(FindNodeRespPacket))]
    [KnownType(typeof(StorePacket))]
    [KnownType(typeof(MsgReqPacket))]
    [KnownType(typeof(MsgRespPacket))]

    public abstract class Packet : IValidable
    {
        /// <summary>
        /// Runs on payloads that arrived over the network, so bad data has to be reported through
        /// the returned Validity rather than assumed away by constructor checks.
        /// </summary>
        public abstract Validity TestValidity();
    }

    [DataContract]
    public abstract class RequestPacket : Packet
    {
        public abstract void Respond(Layer layer1, SessionId sessionId);
    }

    [DataContract]
    public abstract class ResponsePacket : Packet
    {
    }




    #region Other
    #region Msg

    /// <summary>
    /// Layer0's CheckPacket accepts this type, like PingPacket, even when the target node id is
    /// DhtAddress.zero instead of this node's id.
    /// </summary>
    [DataContract]
    public class MsgReqPacket : RequestPacket
    {
        [DataMember]
        public readonly MsgRequestPacket value;

        /// <summary>
        /// No null check here; a null value is caught later, when TestValidity returns missing
        /// data.
        /// </summary>
        public MsgReqPacket(MsgRequestPacket value)
        {
            this.value = value;
        }

        public override Validity TestValidity()
        {
            if (this.value == null) return Validity.MissingData();
            return this.value.TestValidity();
        }

        public override string ToString()
        {
            // In these texts (?) marks a request and (!) a response; the message content is left
            // out.
            return "MSG(?)";
        }

        public override void Respond(Layer layer1, SessionId sessionId)
        {
            if (layer1 == null) throw new ArgumentNullException();
            layer1.WhenNewSession(sessionId, this);
        }
    }

    [DataContract]
    public class MsgRespPacket : ResponsePacket
    {
        [DataMember]
        public readonly MsgResponsePacket value;

        public MsgRespPacket(MsgResponsePacket value)
        {
            this.value = value;
        }

        public override Validity TestValidity()
        {
            if (this.value == null) return Validity.MissingData();
            return this.value.TestValidity();
        }

        public override string ToString()
        {
            return "MSG(!)";
        }
    }

    #endregion

    
    #region PingPong, for testing and UI debugging

    /// <summary>
    /// Like MsgReqPacket, accepted by Layer0 with a zero target node id; it carries no data, so it
    /// is always valid.
    /// </summary>
    [DataContract]
    public class PingPacket : RequestPacket
    {
        public override string ToString()
        {
            return "PING(?)";
        }
        public override Validity TestValidity()
        {
            return Validity.Okey;
        }

        public override void Respond(Layer layer1, SessionId sessionId)
        {
            if (layer1 == null) throw new ArgumentNullException();
            layer1.WhenNewSession(sessionId, this);
        }
    }

    [DataContract]
    public class PongPacket : ResponsePacket
    {
        [DataMember]
        public readonly string yourAddress;

        /// <summary>
        /// The parameterless constructor leaves the address empty rather than null.
        /// </summary>
        public PongPacket()
        {
            yourAddress = "";
        }

        public PongPacket(IPAddress hisAddress)
        {
            // The address travels as the text from IPAddress.ToString; a null argument throws
            // NullReferenceException.
            this.yourAddress = hisAddress.ToString();
        }

        public override Validity TestValidity()
        {
            return Validity.Okey;
        }

        public override string ToString()
        {
            return String.Format("PONG(!) YourAddress={0}", yourAddress);
        }
    }
    #endregion
    #endregion
    #region Dht

        #region FindValue
    [DataContract]
    public class FindValuePacket : RequestPacket
    {
        [DataMember]
        DhtAddress key;
        [DataMember]
        LookupPacket upperData;
        public DhtAddress Key { get { return key; } }
        public LookupPacket UpperData { get { return upperData; } }

        public FindValuePacket(DhtAddress key, LookupPacket upperData)
        {
            // The constructor refuses a null upperData, but DataContractSerializer does not run
            // constructors when it deserializes, so TestValidity checks it again.
            if (upperData == null) throw new ArgumentNullException();
            this.upperData = upperData;
            this.key = key;
        }

        /// <summary>
        /// Only upperData is checked; the key is taken as it arrived.
        /// </summary>
        public override Validity TestValidity()
        {
            if (upperData == null) return Validity.MissingData();
            return upperData.TestValidity();
        }

        public override string ToString()
        {
            return String.Format("FIND_VALUE(?) key=({0}), value=({1})", key, upperData);
        }

        public override void Respond(Layer layer1, SessionId sessionId)
        {
            if (layer1 == null) throw new ArgumentNullException();
            layer1.WhenNewSession(sessionId, this);
        }
    }

    [DataContract]
    public abstract class FindValueRespPacket : ResponsePacket
    {
        
    }

    /// <summary>
    /// The serializer gets extra types from the static method named here, so whichever concrete
    /// envelope type value holds can be read back.
    /// </summary>
    [DataContract]
    [KnownType("GetKnownTypes")]
    public class FindValueRespValPacket : FindValueRespPacket
    {
        [DataMember]
        public readonly IDataItemEnvelope<DataItem> value;
        [DataMember]
        public readonly bool thisIsLast;

        public FindValueRespValPacket(IDataItemEnvelope<DataItem> value, bool thisIsLast)
        {
            this.value = value;
            this.thisIsLast = thisIsLast;
        }

        public static System.Collections.Generic.IEnumerable<Type> GetKnownTypes()
        {
            return DataItemKnownTypes.GetKnownEnvelopes();
        }

        public override Validity TestValidity()
        {
            if (value == null) return Validity.MissingData();
            return value.TestValidity();
        }

        public override string ToString()
        {
            return String.Format("FIND_VALUE(!) value=({0}), thisIsLast=({1})", value, thisIsLast);
        }
    }
    #endregion

    #region FindNode
    [DataContract]
    public class FindNodePacket : RequestPacket
    {
        [DataMember]
        DhtAddress nodeId;
        public DhtAddress NodeId { get { return nodeId; } }

        public FindNodePacket(DhtAddress nodeId)
        {
            this.nodeId = nodeId;
        }

        /// <summary>
        /// The node id is not checked; the packet is valid once it has deserialized.
        /// </summary>
        public override Validity TestValidity()
        {
            return Validity.Okey;
        }

        public override string ToString()
        {
            return String.Format("FIND_NODE(?) nodeId=({0})", nodeId);
        }

        public override void Respond(Layer layer1, SessionId sessionId)
        {
            if (layer1 == null) throw new ArgumentNullException();
            layer1.WhenNewSession(sessionId, this);
        }
    }

    /// <summary>
    /// Contacts answered to FIND_NODE, and to FIND_VALUE when no value is held.
    /// </summary>
    [DataContract]
    public class FindNodeRespPacket : FindValueRespPacket
    {
        [DataMember]
        readonly Contact[] contacts;

        public FindNodeRespPacket(Contact[] contacts)
        {
            this.contacts = contacts;
        }

        /// <summary>
        /// Leaves out our own node id; a loopback address reported by the partner becomes the
        /// partner's address.
        /// </summary>
        public Contact[] GetFilteredContacts(DhtAddress myNodeId, Contact partner)
        {
            // For example, three contacts where one has myNodeId give two, each passed through
            // Contact.TranslateAddress with the partner. A null contacts array makes Where throw
            // ArgumentNullException, so call this only after TestValidity passes.
            return contacts.Where(c => c.NodeId != myNodeId).Select(c => Contact.TranslateAddress(c, partner)).ToArray();
        }

        public override Validity TestValidity()
        {
            // Only the null state of the array is inspected; the individual contacts are not
            // checked.
            return Validity.MissingData(contacts == null);
        }

        public override string ToString()
        {
            return String.Format("FIND_NODE(!) contacts={0}", contacts.ToListString());
        }
    }
    #endregion

    #region Store
    [DataContract]
    public class StorePacket : RequestPacket
    {
        /// <summary>
        /// Wraps a Layer2 StorePacket, whose own KnownType method covers its subtypes and
        /// envelopes.
        /// </summary>
        [DataMember]
        public readonly Layer2.StorePacket value;

        public StorePacket(Layer2.StorePacket value)
        {
            this.value = value;
        }

        public override Validity TestValidity()
        {
            if (value == null) return Validity.MissingData();
            return value.TestValidity();
        }

        public override string ToString()
        {
            return String.Format("STORE(?) value=[{0}]", value);
        }

        public override void Respond(Layer layer1, SessionId sessionId)
        {
            if (layer1 == null) throw new ArgumentNullException();
            layer1.WhenNewSession(sessionId, this);
        }
    }
    #endregion
    #endregion
}
