/*
 * Caches the JSON comments of one URL keyed by publish date, plus an optional terminator date that
 * marks the cache as holding everything down to its oldest entry. Select returns the first
 * requested entries, reports whether the thread is exhausted, and fires OnRefreshNeeded
 * asynchronously when the last update is older than TimeBetweenCmtLkps. Raising
 * NrOfCommentsRequestedByClient past the cached count asks for comments older than OldestCmtDate.
 * State changes run under locker; isInProgress is set before a refresh and cleared by the
 * WhenRefreshDone callback handed to the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Distropine.Layer2;

namespace Distropine.Layer3
{
    public class CommentsCacheValue
    {
        private MyUrl url;

        private SortedDictionary<DateTime, JsonComment> items;
        private DateTime? terminator;

        private DateTime lastUpdated;
        private DateTime lastAccessed;

        private object locker;
        private bool isInProgress;
        private int nrOfCommentsRequestedByClient;

        public event Action<CommentsCacheValue, DateTime, Action> OnRefreshNeeded;

        public CommentsCacheValue(MyUrl url)
        {
            this.url = url;
            // Entries enumerate in DateTimeReversedComparer order; Select takes from the front of
            // that order and CleanUp keeps only the front.
            this.items = new SortedDictionary<DateTime, JsonComment>(new DateTimeReversedComparer());
            // MinValue makes the first Select find the data stale and start a refresh, provided a
            // handler is attached.
            this.lastUpdated = DateTime.MinValue;
            this.lastAccessed = DateTime.MinValue;
            this.terminator = null;
            this.locker = new object();
            this.isInProgress = false;
            this.nrOfCommentsRequestedByClient = Consts.CmtsPerPageGui;
        }

        public MyUrl Url
        {
            get { return url; }
        }
        public DateTime LastUpdated
        {
            get { return lastUpdated; }
        }
        public DateTime LastAccessed
        {
            get { return lastAccessed; }
        }
        public int Count
        {
            get { return items.Count; }
        }
        public DateTime OldestCmtDate
        {
            get
            {
                // On an empty cache the current time is returned, so a refresh asks for everything
                // older than now.
                return (items.Count == 0) ? DateTime.UtcNow :
                    items.Min(pair => pair.Value.publishDate_);
            }
        }
        public bool IsInProgress
        {
            get { return isInProgress; } // no lock is needed because the read is a single atomic operation
        }
        public int NrOfCommentsRequestedByClient
        {
            get { return nrOfCommentsRequestedByClient; }
            set
            {
                lock (locker)
                {
                    // The count may only grow; setting it to the same or a smaller value throws,
                    // for example setting 20 when it is already 20.
                    if (value <= nrOfCommentsRequestedByClient) throw new InvalidOperationException();

                    // When enough comments are cached, only the count changes; otherwise older
                    // comments are requested, unless a terminator says none exist.
                    if (value <= Count) nrOfCommentsRequestedByClient = value;
                    else
                    {
                        if (terminator == null)
                        {
                            isInProgress = true;
                            nrOfCommentsRequestedByClient = value;
                            MyAction.RunAsync(OnRefreshNeeded, this, OldestCmtDate, WhenRefreshDone);
                        }
                        else
                        {
                            nrOfCommentsRequestedByClient = value;
                        }
                    }
                }
            }
        }

        public bool Add(JsonComment jsondi)
        {
            lock (locker)
            {
                // A comment older than the terminator proves the cache was not complete, so the
                // terminator is dropped.
                if (terminator == null || jsondi.publishDate_ < terminator) terminator = null;

                this.lastAccessed = this.lastUpdated = DateTime.UtcNow;

                var key = jsondi.publishDate_;
                // The publish date is the key, so a second comment with an equal date is ignored
                // and false is returned.
                if (!items.ContainsKey(key))
                {
                    items.Add(key, jsondi);
                    return true;
                }
                return false;
            }
        }
        public Tuple<JsonComment[], bool> Select()
        {
            lock (locker)
            {
                lastAccessed = DateTime.UtcNow;
                var result = items.Select(pair => pair.Value).Take(nrOfCommentsRequestedByClient).ToArray();
                // For example, with a terminator set, 12 cached comments and 20 requested, the
                // thread is reported exhausted.
                var cmtsExhausted = terminator != null && nrOfCommentsRequestedByClient > items.Count;

                var retVal = Tuple.Create(result, cmtsExhausted);

                var now = DateTime.UtcNow;
                // Setting lastUpdated before the async start keeps later Selects inside the
                // interval from launching another refresh.
                if (now - lastUpdated > Consts.TimeBetweenCmtLkps && OnRefreshNeeded != null)
                {
                    isInProgress = true;
                    lastUpdated = now;
                    MyAction.RunAsync(OnRefreshNeeded, this, now, WhenRefreshDone);
                }

                return retVal;
            }

        }
        public void CleanUp()
        {
            lock (locker)
            {
                // Trimming to CmtsPerPageGui entries clears the terminator, because the oldest
                // retained date no longer marks the end of the thread.
                var pairsToDelete = items.Skip(Consts.CmtsPerPageGui).Select(pair => pair.Key).ToArray();
                foreach (var key in pairsToDelete) items.Remove(key);
                if (pairsToDelete.Length > 0) terminator = null;
            }
        }
        public void AddTerminator()
        {
            lock (locker)
            {
                // The terminator only ever moves to an older date.
                var oldest = OldestCmtDate;
                if (terminator == null) terminator = oldest;
                else if (oldest < terminator) terminator = oldest;
            }
        }

        private void WhenRefreshDone()
        {
            // This is the Action passed to OnRefreshNeeded handlers, so the handler decides when
            // the in-progress flag drops.
            isInProgress = false;
        }

        public override string ToString()
        {
            return string.Format("{0} url=\"{1}\" isInProgress=({2}) terminator=({3}) expectedNrCmts=({4})",
                GetType().Name, url, isInProgress, terminator, nrOfCommentsRequestedByClient);  
        }
    }
}
