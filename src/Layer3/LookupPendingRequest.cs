using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using Distropine.Layer2;
using Microsoft.JScript;

namespace Distropine.Layer3
{
    /// <summary>
    /// Represents a lookup request from the GUI that is in the process of polling.
    /// MUST be thread-safe.
    /// 
    /// Lifetime:
    ///     Initially the GUI sends a URL to look up. This LookupPendingRequest is being stored by
    ///     Layer3 under that URL. The GUI then repeatedly asks for information for that URL and
    ///     each time receives the records found so far together with the information whether
    ///     the lookup is still in progress.
    /// </summary>
    public class LookupPendingRequest
    {
        #region Private members

        /// <summary>
        /// Contains a string representing the URL.
        /// Immutable.
        /// </summary>
        private readonly MyUrl url;

        /// <summary>
        /// Reference back to the layer3.
        /// Immutable. MUST be thread-safe.
        /// </summary>
        private readonly Layer layer;

        /// <summary>
        /// Protects the below variables from concurrent access.
        /// </summary>
        private Object locker;

        /// <summary>
        /// Contains the UTC when the last GUI chunk request for this lookup URL 
        /// was answered.
        /// Initialized to DateTime.MinValue.
        /// Protected by "locker".
        /// </summary>
        private DateTime lastPolled;
        public DateTime LastPolled
        {
            // Read without taking locker; the cleanup sort calls this while holding only the
            // dictionary lock.
            get { return this.lastPolled; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Standard.
        /// </summary>
        public LookupPendingRequest(Layer layer, MyUrl url)
        {
            this.layer = layer;
            this.url = url;

            this.locker = new Object();
            this.lastPolled = DateTime.MinValue;
        }

        #endregion

        #region Service provisioning

        /// <summary>
        /// Respond to the lookup request.
        /// </summary>
        /// <param name="lookupXmlReqChild">The child element of the lookup request, or null.</param>
        /// <returns>The response with the information found so far.</returns>
        public JsonResponse Start(dynamic lookupXmlReqChild)
        {
            lock (this.locker)
            {
                if (lookupXmlReqChild != null)
                {
                    string childName = (string)lookupXmlReqChild.Name;

                    switch (childName)
                    {
                        case "more":
                            ServeMore();
                            break;
                        case "expand_domain":
                            ServeExpandDomain(lookupXmlReqChild);
                            break;
                        default:
                            throw new BadXmlRequestException("Unknown lookup request XML subelement.");
                    }
                }

                // Stamped on every answer, including plain polls with no child element, so
                // eviction by LastPolled follows how recently the GUI asked, not when the lookup
                // began.
                this.lastPolled = DateTime.UtcNow;
                return WhenPolling();
            }
        }

        private void ServeMore()
        {
            CommentsCacheValue cval = this.layer.cmtCache[this.url];
            // Each "more" raises the requested count by one GUI page, so two requests ask for two
            // pages' worth of comments.
            cval.NrOfCommentsRequestedByClient = 
                cval.NrOfCommentsRequestedByClient + Consts.CmtsPerPageGui;            
        }

        /// <summary>
        /// Serves the given request by setting up the dirrecords as "IsGuiRequested".
        /// </summary>
        /// <param name="lookupXmlReqChild"></param>
        private void ServeExpandDomain(dynamic lookupXmlReqChild)
        {
            string encodedUrl = (string)lookupXmlReqChild.url;
            string decodedUrl;
            try
            {
                // A malformed escape from the client is reported as a bad request rather than
                // surfacing as an unrelated exception.
                decodedUrl = GlobalObject.unescape(encodedUrl);
            }
            catch (Exception ex)
            {
                throw new BadXmlRequestException("Invalid data from client. Cannot unescape.", ex);
            }

            // Only the URL string matters for the cache key, so a MyUrl built from the decoded
            // string alone finds the same entry as a fully built one.
            MyUrl myUrl = new MyUrl(null, decodedUrl, null, null);      // all items are null cos GetHashCode and CompareTo are not affected by them

            this.layer.dirrefsCache[myUrl].IsGuiRequested = true;
        }

        /// <summary>
        /// Common actions to be done when the lookup request is pending.
        /// </summary>   
        private JsonResponse WhenPolling()
        {
            CommentsCacheValue cval = this.layer.cmtCache[this.url];
            
            Tuple<JsonComment[], Boolean> returned = cval.Select();
            JsonComment[] jsonComments = returned.Item1;
            Boolean commentsTerminated = returned.Item2;

            JsonDirectoryRef rootJsonDir = new JsonDirectoryRef(this.url.AsDomain);
                        
            DirRefsCacheValue drefsCVal = this.layer.dirrefsCache[this.url];
            // Marking the root as requested on every poll keeps its subtree in the tree sent back
            // to the GUI.
            drefsCVal.IsGuiRequested = true;
            rootJsonDir.children = this.layer.dirrefsCache.GetTree(drefsCVal);
            // The tree only holds children, so the root's own lookup and progress flags are copied
            // separately.
            rootJsonDir.isLookuped = drefsCVal.IsLookuped;  // root must look its own lookup status
            rootJsonDir.isInProgress = drefsCVal.IsInProgress;

            JsonLookupResponse jsonLookup = new JsonLookupResponse(jsonComments, rootJsonDir, commentsTerminated);

            // always act sure about whether we are waiting for more comments
            Boolean isInProgress = cval.IsInProgress || this.layer.dirrefsCache[this.url].IsInProgress;

            JsonResponse jsonResp = new JsonResponse(
                this.layer.layer2.identityWrapper.Identity,
                isInProgress, 
                true, 
                jsonLookup);

            return jsonResp;
        }

        #endregion

        #region Object methods: ToString 

        /// <summary>
        /// Standard.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} URL=\"{1}\".", GetType().Name, url);
        }

        #endregion

        #region Cache cleanup

        /// <summary>
        /// Called when the lookup requests cache is full. Performs cleanup and lets new lookup 
        /// requests in.
        /// </summary>
        public static void CleanupLkpPendingReqs(Dictionary<string,LookupPendingRequest> lookupRequests)
        {
            // Callers that touch the same dictionary must also lock on it for this cleanup to be
            // exclusive.
            lock (lookupRequests)
            {
                int halfCount = lookupRequests.Count / 2;

                // With fewer than two entries halfCount is zero, so nothing would be removed; this
                // returns early for a count of zero or one.
                if (lookupRequests.Count - halfCount == 0)
                    return;

                // Oldest entries first: DateTime.MinValue sorts before any real poll time, so
                // requests never answered are dropped before polled ones. With 7 entries,
                // halfCount is 3 and 4 remain.
                String[] keys = lookupRequests
                    .OrderBy(pair => pair.Value.LastPolled)
                    .Take(halfCount)
                    .Select(pair => pair.Key)
                    .ToArray();

                // Keys are copied to an array first because removing from the dictionary while
                // enumerating it would invalidate the enumerator.
                foreach (String key in keys)
                    lookupRequests.Remove(key);
            }
        }
        
        #endregion
    }
}
