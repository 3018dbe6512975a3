/*
 * Serves parsed XML requests from a local HTTP server by dispatching on the name of the request's
 * child element, and answers each with a JsonResponse carrying layer2's current identity. Lookup,
 * login and register go through pending-request objects that one call creates and later calls
 * poll. Store publishes through layer2 and then updates the comment and dirrefs caches, while
 * send_state and retrieve_state keep per-client strings in memory. Client values are unescaped
 * with JScript's unescape, and an unescape failure becomes a BadXmlRequestException. Construction
 * wires everything together, and Bootstrap must then be called to start layer2 and the HTTP
 * server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CSharp;
using JScript = Microsoft.JScript;

namespace Distropine.Layer3
{
    /// <summary>
    /// Layer 3 of Distropine.
    /// </summary>
    public class Layer
    {
        /// <summary>
        /// Object that will log whatever is required from Layer3.
        /// </summary>
        MyLogger log;

        /// <summary>
        /// Layer 2 from the Distropine architecture.
        /// </summary>
        public Distropine.Layer2.Layer layer2 { get; private set; }
        /// <summary>
        /// Server to hold local http requests.
        /// </summary>
        public HttpServer httpServer { get; private set; }

        /// <summary>
        /// (COMMENTS) For each (subjected) dir, when queried to Layer 2, the comment are stored in this cache.
        /// </summary>
        public CommentsCache cmtCache { get; private set; }
        /// <summary>
        /// (DIRREFS) For each /parent/ dir, its childs are stored in this cache when queried to Layer 2.
        /// </summary>
        public DirRefsCache dirrefsCache { get; private set; }
        /// <summary>
        /// Saved clients states.
        /// The dictionary is between client IDs (unique indentifiers of browser probably when sessions are saved)
        /// and their saved states.
        /// </summary>
        Dictionary<string, ClientState> savedClientStates;

        /// <summary>
        /// Pending lookup requests, keyed by the thread URL they look up.
        /// </summary>
        Dictionary<string, LookupPendingRequest> lookupRequests;
        /// <summary>
        /// A login pending request (if any, there can also be no login request at all).
        /// </summary>
        LoginPendingRequest loginRequest;
        /// <summary>
        /// A registration pending request (if any, there can also be no register request at all).
        /// </summary>
        RegisterPendingRequest registerRequest;
        /// <summary>
        /// This locker ensures exlusive login/register access.
        /// </summary>
        object loginRegLocker;

        /// <summary>
        /// Layer 2 is built first because the logger and the HTTP server both take its myContact.
        /// The request handler is attached here, before Bootstrap starts the server.
        /// </summary>
        public Layer(Int32 httpPort, Int32 udpPort)
        {
            layer2 = new Layer2.Layer(udpPort);
            
            log = new MyLogger(3m, layer2.myContact, null);

            cmtCache = new CommentsCache(this);
            dirrefsCache = new DirRefsCache(this);

            savedClientStates = new Dictionary<string, ClientState>();

            lookupRequests = new Dictionary<string, LookupPendingRequest>();
            loginRequest = null;
            registerRequest = null;
            loginRegLocker = new object();

            this.httpServer = new HttpServer(httpPort, layer2.myContact);
            this.httpServer.OnRequest += new Func<dynamic, dynamic>(WhenRequest);
        }

        /// <summary>
        /// Sets up this Layer (starts Layer 2, ...).
        /// </summary>
        public void Bootstrap()
        {
            // Layer 2 is started before the HTTP server begins accepting requests that depend on
            // it.
            this.layer2.Bootstrap();
            this.httpServer.Start();
        }

        /// <summary>
        /// The element under the request root names the command, and that element is passed to the
        /// handler. An unknown name, a missing child or a null request throws instead of returning
        /// an error response.
        /// </summary>
        private JsonResponse WhenRequest(dynamic xmlRequest)
        {
            if (xmlRequest == null)
                throw new ArgumentNullException();

            dynamic req = xmlRequest.Child;
            if (req == null)
                throw new BadXmlRequestException("Missing request XML specification (under <request> element).");

            string command = req.Name;
            switch (command)
            {
                case "lookup":
                    return ServeLookupReq(req);
                case "logout":
                    return ServeLogoutReq();
                case "store":
                    return ServeStoreReq(req);
                case "send_state":
                    return SendStateReq(req);
                case "retrieve_state":
                    return RtrvStateReq(req);
                case "login":
                    return ServeLoginReq(req);
                case "register":
                    return ServeRegisterReq(req);
                default:
                    throw new BadXmlRequestException("Unknown command");
            }
        }

        /// <summary>
        /// An element with no child polls the open registration, and an element with a child starts
        /// a new one. Only one registration can run at a time.
        /// </summary>
        private JsonResponse ServeRegisterReq(dynamic regXmlReq)
        {
            RegisterPendingRequest pReqToPoll = null;

            lock (loginRegLocker)
            {
                // Check if this request already exists. If so, just poll it.
                if (regXmlReq.Child == null)
                {
                    if (registerRequest == null)
                        throw new BadXmlRequestException("There is no open Register pending request to pool.");
                }
                else
                {
                    // A finished request is replaced. A new request while one is still running
                    // gets an error response, not an exception.
                    if (registerRequest == null || registerRequest.HasFinished)
                        registerRequest = RegisterPendingRequest.CreateAndStart(this, regXmlReq.Child);
                    else // Gotta wait for current one to finish
                        return JsonResponse.Error(layer2.identityWrapper.Identity,
                            "Cannot serve new registration request, because there is another registration request still in progress.");
                }

                pReqToPoll = registerRequest;
            }

            // Polling happens outside the lock, so other login or register calls are not held up
            // while this one polls.
            return pReqToPoll.DoPolling();
        }

        /// <summary>
        /// This follows the same create-or-poll pattern as registration and shares loginRegLocker
        /// with it. Because of that, login and register checks never interleave.
        /// </summary>
        private JsonResponse ServeLoginReq(dynamic loginXmlReq)
        {
            LoginPendingRequest pReqToPoll = null;

            lock (loginRegLocker)
            {
                // Check if this request already exists. If so, just poll it.
                if (loginXmlReq.Child == null)
                {
                    if (loginRequest == null)
                        throw new BadXmlRequestException("There is no open Login pending request to pool.");
                }
                else
                {
                    if (loginRequest == null || loginRequest.HasFinished)
                        loginRequest = LoginPendingRequest.CreateAndStart(this, loginXmlReq.Child);
                    else // Gotta wait for current one to finish
                        return JsonResponse.Error(layer2.identityWrapper.Identity,
                             "Cannot serve new login request, because there is another login request still in progress.");
                }

                pReqToPoll = loginRequest;
            }

            return pReqToPoll.DoPolling();
        }

        /// <summary>
        /// The url attribute is unescaped and parsed, and pending lookups are keyed by the URL's
        /// AsThread string. Two lookups whose URLs share that form reuse one LookupPendingRequest.
        /// </summary>
        private JsonResponse ServeLookupReq(dynamic lookupXmlReq)
        {
            string unescapedStr = lookupXmlReq.url;

            try
            {
                unescapedStr = JScript.GlobalObject.unescape(unescapedStr);
            }
            catch (Exception ex)
            {
                throw new BadXmlRequestException("Invalid data from client. Cannot unescape.", ex);
            }

            LookupPendingRequest pReqToPoll;

            lock (lookupRequests)
            {
                try
                {
                    MyUrl url = new MyUrl(unescapedStr);
                    string key = url.AsThread.ToString();
                    if (!lookupRequests.TryGetValue(key, out pReqToPoll))
                    {
                        pReqToPoll = new LookupPendingRequest(this, url);
                        lookupRequests.Add(key, pReqToPoll);

                        // The limit is checked after adding, so cleanup runs once the dictionary
                        // holds one more entry than Consts.LkpPendingReqsLimit.
                        if (lookupRequests.Count > Consts.LkpPendingReqsLimit)
                            LookupPendingRequest.CleanupLkpPendingReqs(lookupRequests);
                    }
                }
                catch (Exception ex)
                {
                    // A URL that fails to parse yields an error response, unlike an unescape
                    // failure, which throws.
                    return JsonResponse.Error(layer2.identityWrapper.Identity, "{0}", ex.Message);
                }
            }

            // Start runs outside the lock with the element's child, so a slow lookup does not
            // block other lookups from being registered.
            return pReqToPoll.Start(lookupXmlReq.Child);
        }

        private JsonResponse ServeLogoutReq()
        {
            // After logout, the response reports whatever identity layer2 then holds.
            this.layer2.identityWrapper.LogoutUser();

            return JsonResponse.Okey(layer2.identityWrapper.Identity, false);
        }
        
        /// <summary>
        /// The element's inner value is the comment text and its url attribute the target. Both are
        /// unescaped before use.
        /// </summary>
        private JsonResponse ServeStoreReq(dynamic storeXmlReq)
        {
            string unescapedContent = storeXmlReq.InnerValue;
            string unescapedUrl = storeXmlReq.url;
            try
            {
                unescapedContent = JScript.GlobalObject.unescape(unescapedContent);
                unescapedUrl = JScript.GlobalObject.unescape(unescapedUrl);
            }
            catch (Exception ex)
            {
                throw new BadXmlRequestException("Invalid data from client. Cannot unescape.", ex);
            }

            try
            {
                MyUrl url = new MyUrl(unescapedUrl);
                // The record returned by Publish, not the raw text, is what gets cached for this
                // URL.
                Comment pubrecord = this.layer2.Publish(url, unescapedContent);
                this.cmtCache[url].Add(new JsonComment(pubrecord));

                //Save dirrefs
                MyUrl parent;
                // This walks up the hierarchy and adds each URL as a child reference in its
                // Parent's dirrefs entry, stopping once the current URL has DomainLevel 0. For a
                // URL at level 2, its parent gets a ref to it, then the grandparent gets a ref to
                // the parent.
                while (url.DomainLevel > 0)
                {
                    parent = url.Parent;
                    this.dirrefsCache[parent].Add(new JsonDirectoryRef(url));
                    url = parent;
                }
                

                return JsonResponse.Okey(layer2.identityWrapper.Identity, false);
            }
            catch (Exception ex)
            {
                // Any failure in parsing, publishing or caching becomes an error response. Cache
                // updates made before the failure stay in place.
                return JsonResponse.Error(layer2.identityWrapper.Identity, "{0}", ex.Message);
            }
        }

        /// <summary>
        /// The client id comes from the clientid attribute and the state from the inner value. Both
        /// are unescaped.
        /// </summary>
        private JsonResponse SendStateReq(dynamic sendStateXmlReq)
        {
            string escapedClientId = sendStateXmlReq.clientid;
            string escapedState = sendStateXmlReq.InnerValue;
            
            string clientId;
            string clientState;

            try
            {
                clientId = JScript.GlobalObject.unescape(escapedClientId);
                clientState = JScript.GlobalObject.unescape(escapedState);
            }
            catch (Exception ex)
            {
                throw new BadXmlRequestException("Invalid data from client. Cannot unescape.", ex);
            }

            lock (savedClientStates)
            {
                // The indexer overwrites, so the latest state sent for a client id replaces the
                // earlier one.
                savedClientStates[clientId] = new ClientState(clientState);
            }            

            return JsonResponse.Okey(layer2.identityWrapper.Identity, false);
        }

        /// <summary>
        /// This returns the state saved under the unescaped clientid.
        /// </summary>
        private JsonResponse RtrvStateReq(dynamic rtrvStateXmlReq)
        {
            string escapedClientId = rtrvStateXmlReq.clientid;

            string clientId;

            try
            {
                clientId = JScript.GlobalObject.unescape(escapedClientId);
            }
            catch (Exception ex)
            {
                throw new BadXmlRequestException("Invalid data from client. Cannot unescape.", ex);
            }

            ClientState stateToRetrieve = null;

            lock (savedClientStates)
            {
                // An unknown client id leaves stateToRetrieve null, which produces a null payload
                // instead of an error.
                if (savedClientStates.ContainsKey(clientId))
                    stateToRetrieve = savedClientStates[clientId];
            }

            string jsonRes = stateToRetrieve == null ? null : stateToRetrieve.JsonState;
            return new JsonResponse(layer2.identityWrapper.Identity, false, true, jsonRes);
        }
    }
}
