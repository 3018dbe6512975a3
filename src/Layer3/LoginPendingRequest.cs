/*
 * Parses a credentials element, unescapes the nickname and password, validates the nickname, and
 * starts an asynchronous LoginContext. The login's finish callback stores the result in the
 * pending request. Later DoPolling calls read that state under the same lock and map it to a JSON
 * response. Callers obtain instances only through CreateAndStart, so the callback is always
 * subscribed before the login starts.
 */
using System;
using Distropine.Layer3;
using Distropine.Layer2;

namespace Distropine.Layer3
{
    public class LoginPendingRequest
    {
        readonly private Layer layer;

        private bool hasFinished;

        public bool HasFinished { get { return hasFinished; } }

        public static LoginPendingRequest CreateAndStart(Layer layer, dynamic credentialsXml)
        {
            if (layer == null) throw new ArgumentNullException();
            if (credentialsXml == null || credentialsXml.Name != "credentials")
                throw new BadXmlRequestException("Element credentials expected.");

            string name;
            string pwd;
            name = (string)credentialsXml.nickname;
            pwd = (string)credentialsXml.pwd;

            try
            {
                // Both values are decoded with JScript's unescape. Any failure is rethrown as a
                // malformed-request error that wraps the original exception.
                name = Microsoft.JScript.GlobalObject.unescape(name);
                pwd = Microsoft.JScript.GlobalObject.unescape(pwd);
            }
            catch (Exception ex)
            {
                throw new BadXmlRequestException("Cannot unescape.", ex);
            }

            if (!DataItem.IsValidNickname(name))
                throw new UserErrorException("Invalid nickname.");

            var pendingRequest = new LoginPendingRequest(layer);
            var lc = new Layer2.LoginContext(layer.layer2, name, pwd);
            // Subscribing before Start means even a login that finishes immediately is recorded.
            lc.OnFinished += pendingRequest.WhenAsyncFinished;
            lc.Start();

            return pendingRequest;
        }

        private LoginPendingRequest(Layer layer)
        {
            this.layer = layer;

            this.hasFinished = false;

            locker = new object();
        }

        private object locker;

        private Layer2.LoginContext.LoginResult loginResult;

        /// <summary>
        /// Sets the result before the flag inside the lock, so a poller never sees hasFinished true
        /// with a stale result.
        /// </summary>
        private void WhenAsyncFinished(Layer2.LoginContext sender)
        {
            lock (locker)
            {
                this.loginResult = sender.result;

                this.hasFinished = true;
            }
        }

        public JsonResponse DoPolling()
        {
            lock (locker)
            {
                // Returns success with true while the login is still running, and success with
                // false once the result is OK.
                if (!hasFinished) return JsonResponse.Okey(layer.layer2.identityWrapper.Identity, true);
                else
                    switch (loginResult)
                    {
                        case Layer2.LoginContext.LoginResult.OK:
                            return JsonResponse.Okey(layer.layer2.identityWrapper.Identity, false);
                        case Layer2.LoginContext.LoginResult.BadPwd:
                            return JsonResponse.Error(layer.layer2.identityWrapper.Identity, "Bad password.");
                        case Layer2.LoginContext.LoginResult.NotFound:
                            return JsonResponse.Error(layer.layer2.identityWrapper.Identity, "Certificate for this nickname not found.");
                        // A result value with no case above throws instead of producing a
                        // response.
                        default:
                            throw new NotImplementedException();
                    }
            }
        }
    }
}
