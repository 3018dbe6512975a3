/*
 * Turns the outcome of a registration attempt into read-only public fields. These record whether a
 * CA answered, whether it issued a new certificate, and a failure message. They also hold one
 * Record per contacted CA. A Record whose Validity is null reads as still waiting; otherwise its
 * error flag and message come from that Validity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Distropine.Layer2;

namespace Distropine.Layer3
{
    public class JsonRegisterResponse
    {
        public readonly bool caResponded;
        public readonly bool regSuccess;
        public readonly string regFailedMsg;
        public readonly Record[] log;

        public JsonRegisterResponse(bool caResponded, RegistrationResp caResp, IEnumerable<Tuple<Contact, Validity?>> attemptsLog)
        {
            if (attemptsLog == null) throw new ArgumentNullException();

            this.caResponded = caResponded;

            // Only generated_new counts as success; a null response gives false with regFailedMsg
            // left null.
            this.regSuccess = caResp != null && caResp.type == RegistrationResp.ResponseType.generated_new;

            this.regFailedMsg = null;
            if (caResp != null)
            {
                switch (caResp.type)
                {
                    case Distropine.Layer2.RegistrationResp.ResponseType.generated_new:
                        break;
                    case Distropine.Layer2.RegistrationResp.ResponseType.nickname_occupied:
                        this.regFailedMsg = "This nickname is already occupied.";
                        break;
                    // Response types other than the two named ones share the generic message.
                    default:
                        this.regFailedMsg = "Unexpected error.";
                        break;
                }
            }

            // One Record is built per attempt, in the attempts' order, from the contact's IP
            // endpoint.
            this.log = attemptsLog.Select(attempt => new Record(attempt.Item1.IpEnd, attempt.Item2)).ToArray();
        }

        public override string ToString()
        {
            var sb = new StringBuilder(GetType().Name);
            sb.Append(" ");

            // Success or failure details are printed only when a CA responded; otherwise just the
            // log follows.
            if (caResponded)
            {
                sb.Append("caResponded ");
                if (regSuccess) sb.Append("regSuccess ");
                else
                {
                    sb.AppendFormat("regFailedMsg=\"{0}\" ", regFailedMsg);
                }
            }

            sb.AppendFormat("log={0}.", log.ToListString());

            return sb.ToString();
        }

        public class Record
        {
            public readonly bool isError;
            public readonly string caAddress;
            public readonly string msg;

            public Record(EndPoint caEndPoint, Validity? caContactingState)
            {
                this.caAddress = caEndPoint.ToString();

                this.isError = false;
                this.msg = "Waiting for response...";
                // For example, an invalid Validity whose message is "timeout" yields isError true
                // and msg "timeout".
                if (caContactingState != null)
                {
                    this.isError = !caContactingState.Value.IsValid;
                    this.msg = caContactingState.Value.Msg;
                }
            }

            public override string ToString()
            {
                // This yields text such as ERR:(endpoint): "message" for failed records and LOG:
                // otherwise.
                return string.Format("{0}({1}): \"{2}\"", isError ? "ERR:" : "LOG:", caAddress, msg);
            }
        }
    }
}
