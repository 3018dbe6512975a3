/*
 * Starts a nickname registration and records its progress for later polling. CreateAndStart reads
 * credentials from a dynamic XML element, unescapes them and checks the nickname. It then builds a
 * RegisterContext, attaches four private handlers and starts it. The handlers log each
 * certificate-authority contact by node id, its failure or success, the authority's response and
 * completion. DoPolling turns that state into a JSON response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JScript = Microsoft.JScript;
using Distropine.Layer2;

namespace Distropine.Layer3
{
    /// <summary>
    /// Tracks one asynchronous nickname registration so that callers can poll its progress. The
    /// event handlers and DoPolling may run on different threads, so every field they share is read
    /// or written under locker.
    /// </summary>
    public class RegisterPendingRequest
    {
        readonly Layer layer;

        object locker;
        bool hasFinished;
        bool caResponded;
        RegistrationResp caResponse;
        /// <summary>
        /// Keyed by node id; the Validity is null while a contact attempt is pending, then holds
        /// its failure or success.
        /// </summary>
        readonly Dictionary<DhtAddress, Tuple<Contact, Validity?>> attemptsLog;

        public bool HasFinished { get { return hasFinished; } }

        public static RegisterPendingRequest CreateAndStart(Layer layer, dynamic credentialsXml)
        {
            // A null element or one with a different name is rejected before any child is read.
            if (credentialsXml == null || credentialsXml.Name != "credentials") { throw new BadXmlRequestException("Element credentials expected."); }
            string nickname = (string)credentialsXml.nickname;
            string password = (string)credentialsXml.pwd;

            try
            {
                // Decodes escaped characters; any failure in decoding is reported as a malformed
                // request rather than a user error.
                nickname = JScript.GlobalObject.unescape(nickname);
                password = JScript.GlobalObject.unescape(password);
            }
            catch (Exception ex) { throw new BadXmlRequestException("Cannot unescape.", ex); }

            // Only the nickname is checked here.
            if (!DataItem.IsValidNickname(nickname)) { throw new UserErrorException("Invalid nickname."); }

            RegisterContext registerContext = RegisterContext.CreateRegistration(layer.layer2, nickname, password);
            RegisterPendingRequest pendingRequest = new RegisterPendingRequest(layer);

            // Handlers are attached before Start, so events raised while starting are not missed.
            registerContext.OnContactingCa += pendingRequest.WhenContactingCa;
            registerContext.OnFailedContactCa += pendingRequest.WhenFailedContactCa;
            registerContext.OnCaResponds += pendingRequest.WhenCaResponds;
            registerContext.OnFinished += pendingRequest.WhenAsyncFinished;

            registerContext.Start();

            // Returns at once; progress is read through DoPolling.
            return pendingRequest;
        }

        private RegisterPendingRequest(Layer layer)
        {
            this.layer = layer;
            caResponded = false;
            caResponse = null;
            hasFinished = false;
            attemptsLog = new Dictionary<DhtAddress, Tuple<Contact, Validity?>>();
            locker = new object();
        }

        private void WhenAsyncFinished(RegisterContext sender)
        {
            lock (locker) { hasFinished = true; }
        }

        private void WhenContactingCa(Contact c)
        {
            lock (locker)
            {
                // Dictionary.Add throws ArgumentException if the same node id is reported as
                // contacted twice.
                attemptsLog.Add(c.NodeId, Tuple.Create(c, (Validity?)null));
            }
        }

        private void WhenFailedContactCa(Contact c, Validity v)
        {
            lock (locker)
            {
                // The indexer throws KeyNotFoundException unless WhenContactingCa already logged
                // this node, so the context must report contacting before reporting failure.
                var entry = attemptsLog[c.NodeId];
                attemptsLog[c.NodeId] = Tuple.Create(entry.Item1, (Validity?)v);
            }
        }

        private void WhenCaResponds(Contact c, RegistrationResp resp)
        {
            lock (locker)
            {
                // A later response would replace the stored one.
                caResponded = true;
                caResponse = resp;

                var entry = attemptsLog[c.NodeId];
                var v = Validity.Create(true, "Response from CA received.");
                attemptsLog[c.NodeId] = Tuple.Create(entry.Item1, (Validity?)v);
            }
        }

        public JsonResponse DoPolling()
        {
            lock (locker)
            {
                // Built while holding the lock so the flags and the attempt log come from one
                // consistent moment.
                JsonRegisterResponse registerResponse = new Layer3.JsonRegisterResponse(caResponded, caResponse, attemptsLog.Values);
                // isOk is always true here; inProgress is the inverse of hasFinished.
                return new JsonResponse(layer.layer2.identityWrapper.Identity, inProgress: !hasFinished, isOk: true, inner: registerResponse);
            }
        }
    }
}
