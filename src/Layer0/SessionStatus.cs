using System.Diagnostics.Contracts;
using Distropine.Layer1;

namespace Distropine.Layer0 {
    public enum SessionStatus {
        ReadyToSend,   //message can be sent
        WaitForAnswer, //message was sent, we expect an answer
        Closed //no data can be sent or recvd
    }
    /// <summary>
    /// Returned by a response handler to tell the session whether to close, drop the packet, or
    /// keep waiting for more.
    /// </summary>
    public enum SessionAnswerReaction {
        Close,
        Ignore,
        ExpectMore,
    }
}
