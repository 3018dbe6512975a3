/*
 * Sends one message request to a partner contact over layer 0 and reports the outcome through
 * events. OnResponse receives the reply's value. OnFailed fires when the send fails or the reply
 * has an unexpected packet type. Handlers should be attached before Start, or an early outcome can
 * be missed.
 */
using System;
using Distropine.Layer0;
using Distropine.Layer2;

namespace Distropine.Layer1 {
    public class MSG_context : RPC_context {
        public event Action<MsgResponsePacket> OnResponse;
        public event Action OnFailed;
        private readonly MsgRequestPacket requestdata;

        /// <summary>
        /// The base context is given a zero DHT address because a message request targets a contact
        /// rather than a key.
        /// </summary>
        public MSG_context(Layer layer1, Contact partner, Distropine.Layer2.MsgRequestPacket requestdata) : base(layer1, partner, DhtAddress.zero) {
            if (requestdata == null) throw new ArgumentNullException();
            log.SetPrefix(layer1.myContact, string.Format("{0}/MSG({1})", sessionId, id));
            this.requestdata = requestdata;
        }
        public override void Start() {
            log.Info("Sending request to [{0}].", partner);

            var request = new MsgReqPacket(requestdata);
            layer1.layer0.Send_Receive(sessionId, request, Response, () => { if (OnFailed != null) OnFailed(); });
        }

        /// <summary>
        /// Both branches return Close, so the session ends after the first answer, whatever its
        /// type.
        /// </summary>
        private SessionAnswerReaction Response(Packet respPacket) {
            var resp = respPacket as MsgRespPacket;
            if (resp != null) {
                log.Info("Response received. Calling WhenResponse - L2 action expected.");
                if (OnResponse != null) OnResponse(resp.value);
                return SessionAnswerReaction.Close;
            } else {
                log.Info("Response received. Failed, bad packet type [{0}]. Calling OnFailed - L2 action expected.", respPacket);

                if (OnFailed != null) OnFailed();
                return SessionAnswerReaction.Close;
            }
        }
    }
}
