/*
 * Caches directory references for one URL, keyed by their showurl, and tracks when the entries
 * were last updated and read. Add and Select take the same lock. Select returns a snapshot and,
 * when the data is older than Consts.TimeBetweenCmtLkps and a handler is attached, starts an
 * asynchronous refresh through OnRefreshNeeded. isInProgress stays true until WhenRefreshDone
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Distropine.Layer3
{
    public class DirRefsCacheValue
    {


        MyUrl url;

        Dictionary<string, JsonDirectoryRef> items;
        DateTime lastUpdated;
        DateTime lastAccessed;
        Object locker;

        bool isInProgress;
        bool isGuiRequested;

        public MyUrl Url { get { return url; } }
        public DateTime LastUpdated { get { return lastUpdated; } }
        public DateTime LastAccessed { get { return lastAccessed; } }
        public int Count { get { return items.Count; } }
        public bool IsInProgress { get { return isInProgress; } }
        /// <summary>
        /// True once Add has run or Select has started a refresh, since both move lastUpdated past
        /// MinValue.
        /// </summary>
        public bool IsLookuped { get { return lastUpdated > DateTime.MinValue; } }

        public event Action<DirRefsCacheValue, Action> OnRefreshNeeded;
        public bool IsGuiRequested { get { return isGuiRequested; } set { isGuiRequested = value; } }



        public DirRefsCacheValue(MyUrl url)
        {
            this.url = url;
            items = new Dictionary<string, JsonDirectoryRef>();
            lastAccessed = lastUpdated = DateTime.MinValue;
            locker = new Object();
            isGuiRequested = false;
        }


        public bool Add(JsonDirectoryRef jsondi)
        {
            lock (locker)
            {
                // Timestamps move even when the item is a duplicate and is not added.
                lastAccessed = lastUpdated = DateTime.UtcNow;
                var key  = jsondi.showurl;
                // The first reference stored for a showurl wins; later ones with the same key are
                // dropped and false is returned.
                if (!items.ContainsKey(key))
                {
                    items.Add(key, jsondi);
                    return true;
                }
                return false;
            }
        }

        public JsonDirectoryRef[] Select()
        {
            JsonDirectoryRef[] v;
            DateTime now;
            lock (locker) 
            {
                lastAccessed = DateTime.UtcNow;
                // The array is a copy, so callers can enumerate it outside the lock.
                v = items.Select(pair => pair.Value).ToArray();
                now = DateTime.UtcNow;
                // On the first Select, lastUpdated is MinValue, so a refresh starts as soon as a
                // handler exists. With no handler, lastUpdated is never moved here.
                if (now - lastUpdated > Consts.TimeBetweenCmtLkps && OnRefreshNeeded != null)
                {
                    isInProgress = true;
                    // lastUpdated is moved before the refresh finishes, so other Select calls
                    // inside the interval do not start a second refresh.
                    lastUpdated = now;
                    MyAction.RunAsync(OnRefreshNeeded, this, WhenRefreshDone);
                }
            }
            return v;
        }

        void WhenRefreshDone() 
        {
            isInProgress = false;
        }


        public override string ToString()
        {
            return string.Format("{0} url=\"{1}\" isInProgress=({2}) isGuiRequested=({3})", GetType().Name, url, isInProgress, isGuiRequested);
        }
    }
}
