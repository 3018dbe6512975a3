/*
 * Runs one FIND_VALUE request against a single partner node. Start sends a FindValuePacket
 * carrying the key and the lookup packet through layer 0 and routes the answer to Response.
 * Response sorts the reply into three cases. A value whose key matches goes to OnResponseValue,
 * whose return decides whether the session stays open. A contact list is filtered, passed to
 * OnResponseContacts and the session closes. Any other packet raises OnFailed. Subscribers should
 * attach before Start.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Distropine.Layer0;
using Distropine.Layer2;

namespace Distropine.Layer1
{
    public class FIND_VALUE_context : RPC_context
    {
        /// <summary>
        /// The value handler returns the session reaction itself, so it can keep the session open
        /// while more values arrive; thisIsLast marks the final one.
        /// </summary>
        public delegate SessionAnswerReaction delFindValueResponse(IDataItemEnvelope<DataItem> value, bool thisIsLast);

        public event Action<IEnumerable<Contact>> OnResponseContacts;
        public event Action OnFailed;
        public event delFindValueResponse OnResponseValue;

        LookupPacket lookupPacket;

        /// <summary>
        /// Creates instance of the context for the supplied id and lookup packet.
        /// </summary>
        public FIND_VALUE_context(Layer layer1, Contact partner, DhtAddress id, LookupPacket lookupPacket)
            : base(layer1, partner, id)
        {
            // Rejects a missing lookup packet at construction, so Start never sends a request
            // without one.
            if (lookupPacket == null) throw new ArgumentNullException();
            log.SetPrefix(layer1.myContact, string.Format("{0}/FIND_VALUE({1})", sessionId, id));
            this.lookupPacket = lookupPacket;
        }

        /// <summary>
        /// Sends packet and awaits response.
        /// </summary>
        public override void Start()
        {
            log.Info("Sending request to {0} -> {1}", partner, lookupPacket);

            // OnFailed is read as a delegate value when Send_Receive is called below, so a failure
            // handler attached after Start is not called on transport failure.
            var request = new FindValuePacket(id, lookupPacket);

            // Sends request and awaits response in Response.
            layer1.layer0.Send_Receive(sessionId: sessionId, sendWhat: request,
                OnAnswerReceived: Response,
                OnAnswerFailed: OnFailed);
        }

        /// <summary>
        /// Parses the response, which could be a value or a list of contacts.
        /// </summary>
        private SessionAnswerReaction Response(Packet respPacket)
        {
            if (respPacket is FindValueRespValPacket)
            {
                // VALUE!!! 
                var valPacket = (FindValueRespValPacket)respPacket;
                log.Info("Response received -> value [{0}].", valPacket.value);

                // An item stored under a different key than the one requested is dropped and the
                // session ends without raising any event.
                if (valPacket.value.Content.Key != this.id)
                {
                    log.Warning("Not expected dataitem outer key. Closing session.");
                    return SessionAnswerReaction.Close;
                }
                else
                {
                    // The handler's reaction is returned unchanged to layer 0.
                    return OnResponseValue(valPacket.value, thisIsLast: valPacket.thisIsLast);
                }
            }
            else if (respPacket is FindNodeRespPacket)
            {
                // CONTACTS!!!
                var ctcPacket = (FindNodeRespPacket)respPacket;
                // The filter is given our own node id and the partner; the filtered list is what
                // subscribers receive.
                var ctcs = ctcPacket.GetFilteredContacts(layer1.myContact.NodeId, partner); // myself has been removed
                log.Info("Response received. Contacts: {0}.", ctcs.ToListString());

                if (OnResponseContacts != null) OnResponseContacts(ctcs);
                // A contact list always ends this session.
                return SessionAnswerReaction.Close;
            }
            else
            {
                // UNEXPECTED
                log.Info("Response received. Failed, bad packet type [{0}]. Calling OnFailed - L2 action expected.", respPacket);
                // Any packet type other than the two above counts as a failure.
                if (OnFailed != null) OnFailed();

                return SessionAnswerReaction.Close;
            }
        }
    }
}
