/*
 * Sends one FIND_NODE request for id to a single partner through layer0's Send_Receive and turns
 * the outcome into events. A FindNodeRespPacket raises OnResponse with its filtered contacts; any
 * other reply, or the failure callback passed to Send_Receive, raises OnFailed.
 */
using System;
using System.Collections.Generic;

namespace Distropine.Layer1
{
    public class FIND_NODE_context : RPC_context
    {
        public event Action<IEnumerable<Contact>> OnResponse;
        public event Action OnFailed;

        public FIND_NODE_context(Layer layer1, Contact partner, DhtAddress id)
            : base(layer1, partner, id)
        {
            log.SetPrefix(layer1.myContact, string.Format("{0}/FIND_NODE({1})", sessionId, id));
        }

        public override void Start()
        {
            log.Info("Sending request to {0}", partner);
            var pack = new FindNodePacket(id);
            layer1.layer0.Send_Receive(sessionId, pack, Response, () => { if (OnFailed != null) OnFailed(); });
        }

        /// <summary>
        /// Returns Close for either packet type, so the session ends after the first reply. Every
        /// event is null-checked before it is raised, so the context runs even with no subscribers.
        /// </summary>
        Layer0.SessionAnswerReaction Response(Packet respPacket)
        {
            var findnoderesp = respPacket as FindNodeRespPacket;
            if (findnoderesp != null)
            {
                var contacts = findnoderesp.GetFilteredContacts(layer1.myContact.NodeId, partner);
                log.Info("Response received. Contacts: {0}.", contacts.ToListString());
                if (OnResponse != null) OnResponse(contacts);
            }
            else
            {
                log.Info("Response received. Failed, bad packet type [{0}]. Calling OnFailed - L2 action expected.", respPacket);
                if (OnFailed != null) OnFailed();
            }
            return Layer0.SessionAnswerReaction.Close;
        }

    }
}
