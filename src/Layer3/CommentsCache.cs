/*
 * Holds comments per thread for HTTP requests and starts background lookups to fill them. The
 * indexer finds or creates a thread's entry and subscribes to its refresh event. WhenRefreshNeeded
 * then runs a comment lookup whose results are added to that entry. A timer calls CleanUp
 * periodically to shrink the cache. Every access to the dictionary happens under the base class's
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Distropine.Layer2;

namespace Distropine.Layer3
{
    /// <summary>
    /// Server-side cache used for requests incoming from HTTP to be served.
    /// </summary>
    public class CommentsCache : Cache
    {
        /// <summary>
        /// Keyed by the thread key of a URL, so different URLs with the same thread key share one
        /// entry.
        /// </summary>
        Dictionary<DhtAddress, CommentsCacheValue> data = new Dictionary<DhtAddress, CommentsCacheValue>();

        public CommentsCacheValue this[MyUrl url] {
            get
            {
                lock (locker)
                {
                    // Domain URLs have no entry of their own and are rejected.
                    if (url.IsDomainId)
                        throw new ArgumentException();
                    var dataKey = url.ThreadKey;
                    CommentsCacheValue val;
                    // On first access an empty entry is created, and its refresh requests are
                    // routed to WhenRefreshNeeded.
                    if (!data.TryGetValue(dataKey, out val))
                    {
                        data.Add(dataKey, val = new CommentsCacheValue(url));
                        val.OnRefreshNeeded += WhenRefreshNeeded;
                    }
                    return val;
                }
            }
        }


        public int TotalCmtCount { get {
            lock (locker)
            {
                return data.Values.Sum(cacheValue => cacheValue.Count);
            }
        } }


        System.Threading.Timer cleanUpTimer;
        public CommentsCache(Layer layer3)
            : base(layer3)
        {
            // The first clean-up runs after one interval, then again after each interval.
            cleanUpTimer = new Timer((o) => CleanUp(), null, Consts.TimeBetweenCacheCleanups, Consts.TimeBetweenCacheCleanups);
        }


        public override void CleanUp()
        {
            lock (locker)
            {
                var setToClear = new List<DhtAddress>();

                // Remove empty data.
                var nullIndexes = from pair in data where pair.Value.Count == 0 select pair.Key;
                // Keys are copied to a list first, because removing from the dictionary while the
                // query is enumerating it would throw.
                setToClear.AddRange(nullIndexes);
                foreach (var key in setToClear)
                    data.Remove(key);
                setToClear.Clear();

                int cmtsLimit = Consts.CommentsInCacheLimit;

                // Nothing more is removed unless the total count reaches the limit.
                int cmtsBefore = TotalCmtCount;
                if (cmtsBefore >= cmtsLimit)
                {
                    log.Info("Clean-up: Number of comments in cache (={0}) exceeded {1}. Invoking clean-up procedure...", cmtsBefore, cmtsLimit);

                    // Remove gradually: First sort it by LastAccessed
                    setToClear.AddRange(from pair in data orderby pair.Value.LastAccessed select pair.Key);

                    // Remove first third of entries.
                    int clearedCount = 0;
                    // A third of the entries, rounded down but at least one, is dropped whole: 10
                    // entries lose 3, and 2 entries lose 1.
                    int clearLimit = data.Count / 3;
                    if (clearLimit == 0) clearLimit = 1;
                    // The list is sorted by LastAccessed, so the least recently accessed entries
                    // go first.
                    for (; clearedCount < setToClear.Count && clearedCount < clearLimit; clearedCount++)
                    {
                        var key = setToClear[clearedCount];
                        data.Remove(key);
                    }

                    // Clear the rest until there are few enough comments in the cache
                    while (clearedCount < setToClear.Count && TotalCmtCount > cmtsLimit)
                    {
                        // Entries after that are trimmed by their own CleanUp instead of being
                        // removed, oldest first, until the total is at or below the limit.
                        var key = setToClear[clearedCount];
                        var val = data[key];
                        val.CleanUp();
                        clearedCount++;
                    }

                    int cmtsAfter = TotalCmtCount;
                    log.Info("Clean-up: Comments in cache reduced from {0} to {1}.", cmtsBefore, cmtsAfter);
                }
            }
        }



        // Gets called in a new thread.
        void WhenRefreshNeeded(CommentsCacheValue sender, DateTime olderCmtsThan, Action CallWhenFinished)
        {
            try {
                var url = sender.Url;
                var cmtLookup = new LookupCommentsContext(new LookupCommentsCondition(url, olderCmtsThan, Consts.CmtsPerPageGui), layer3.layer2);
                // Convert each received Comment to JsonComment before adding it to the specific cacheValue.
                cmtLookup.OnDataItem += cmt => sender.Add(new JsonComment(cmt));
                cmtLookup.OnFinished += (context) =>  // Start to interpret the gathered answers into a proper page
                {
                    // A lookup that returns less than a full page means there are no older
                    // comments, so the entry gets a terminator.
                    if ( context.ReturnedItems.Length < Consts.CmtsPerPageGui )
                    {
                        // There are no older comments.
                        sender.AddTerminator();
                    }
                };
                // This handler is added after the terminator handler, so a page is closed before
                // the caller is told it is finished.
                cmtLookup.OnFinished += a => CallWhenFinished();
                cmtLookup.Start();
            } catch {
                // If the lookup fails before it starts, the caller is still released, and the
                // exception then goes on.
                CallWhenFinished();
                throw;
            }
        }
    }
}
