/*
 * Keeps this node's share of distributed hash table data items in a local object database and
 * periodically stores them again to other nodes. Items arrive through Add, are wrapped in
 * LhtEnvelope objects that carry an expiry and a last-refresh date, and are read back through the
 * Select methods. A background thread started by Bootstrap takes keys from a replication queue
 * ordered by due time. It sends again the items that have not been refreshed for a replication
 * interval, deletes expired items, and drops foreign items once this node is out of the key's
 * range. The database is guarded by a reader-writer lock and the queue by its own monitor; where
 * both are held, the database lock is taken first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Db4objects.Db4o;
using Distropine.Layer1;
using System.Threading;
using System.Xml.Linq;
using System.Collections;

namespace Distropine.Layer2
{
    //Local Hash Table
    public class LHT 
    {
        /// <summary>
        /// Callers read and write this database only while holding dblock.
        /// </summary>
        private IObjectContainer db;
        private Layer1.Layer layer1;
        private string instanceName;
        private MyLogger log;
        private Random rand;
        /// <summary>
        /// Recursion is allowed, so a thread that already holds the lock may enter it again.
        /// ReplicateKey holds the upgradeable read lock while it takes the write lock to delete
        /// expired envelopes.
        /// </summary>
        private ReaderWriterLockSlim dblock;

        /// <summary>
        /// Keys to replicate, indexed by the UTC time each is due, so Keys[0] is always the next
        /// one. SortedList rejects duplicate times, which is why every insertion first searches for
        /// a free timestamp.
        /// </summary>
        private SortedList<DateTime, DhtAddress> replicationQueue;
        Thread replicationThread;
        bool doReplicate;

        public LHT(Layer1.Layer layer1, string instanceName)
        {
            if (layer1 == null || instanceName == null)
                throw new ArgumentNullException();

            replicationQueue = new SortedList<DateTime, DhtAddress>();
            // The thread is only created here; nothing is replicated until Bootstrap starts it.
            this.replicationThread = new Thread(ReplicationLoop);
            this.doReplicate = true;

            this.rand = new Random();

            this.log = new MyLogger(2, layer1.myContact, this.GetType());
            this.instanceName = instanceName;
            this.layer1 = layer1;

            this.dblock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

            this.db = DatabaseAccess.PrepareDb(instanceName);
        }

        /// <summary>
        /// Call once after construction. It seeds the queue from the stored envelopes before
        /// starting the thread, so the loop's first pass already sees them. A second call would
        /// throw, because a Thread can be started only once.
        /// </summary>
        public void Bootstrap()
        {
            this.FillReplicationQueue();
            this.replicationThread.Start();
        }

        /// <summary>
        /// When called from Bootstrap this runs before the replication thread exists, so it adds to
        /// the queue without taking the queue's monitor.
        /// </summary>
        private void FillReplicationQueue()
        {
            log.Info("FillReplicationQueue: Bootstrapping LHT. Checking all dataitems and enqueueing them into replication queue.");
            DateTime dtnow = DateTime.UtcNow;
            dblock.EnterWriteLock();
            try
            {
                IList<LhtEnvelope> lhtenvs = db.Query<LhtEnvelope>();
                foreach (LhtEnvelope lhtenv in lhtenvs)
                {
                    // Expired envelopes are deleted rather than scheduled, and so are envelopes
                    // that fail their own validity test.
                    if (lhtenv.ValidTo < dtnow)
                    {
                        log.Info("FillReplicationQueue: Delteing expired LhtEnvelope object: [{0}].", lhtenv);
                        DatabaseAccess.Delete(db, lhtenv);
                        continue;
                    }

                    Validity v = lhtenv.TestValidity();
                    if (!v.IsValid)
                    {
                        log.Warning("FillReplicationQueue: Deleting invalid LhtEnvelope object found in db: [{0}]. Reason of invalidity: [{1}].", lhtenv, v.Msg);
                        DatabaseAccess.Delete(db, lhtenv);
                        continue;
                    }

                    DateTime repdate;
                    do
                    {
                        // Each surviving key gets a uniformly random due time within one interval
                        // from now, which spreads out the first round; with an interval of 3600 s
                        // and NextDouble 0.25, the key is due in 900 s. A new time is drawn while
                        // the current one is taken, since SortedList.Add would throw on a
                        // duplicate.
                        repdate = dtnow + TimeSpan.FromSeconds(rand.NextDouble() * Consts.ReplicationInterval);
                    } while (this.replicationQueue.ContainsKey(repdate));

                    replicationQueue.Add(repdate, lhtenv.ContentDi.Content.Key);
                }
            }
            catch (Exception texc)
            {
                // A failure ends the fill early and is only logged; keys queued before it stay
                // queued.
                log.ErrorException("Error when filling replication queue at LHT.", texc);
            }
            finally { dblock.ExitWriteLock(); }
        }

        /// <summary>
        /// Each pass reads the earliest due time under the queue monitor. It then either sleeps or
        /// replicates that key with the monitor released, so Add and Enqueue are not blocked during
        /// network work.
        /// </summary>
        private void ReplicationLoop()
        {
            bool needToSleep;
            int sleepSeconds;
            DhtAddress keyToRepl;
            while (this.doReplicate)
            {
                try
                {
                    needToSleep = true;
                    // int.MaxValue marks an empty queue; Math.Min below turns it into a sleep of
                    // one replication interval.
                    sleepSeconds = int.MaxValue;
                    keyToRepl = default(DhtAddress);
                    DateTime dtnow = DateTime.UtcNow;
                    lock (this.replicationQueue)
                    {
                        if (replicationQueue.Count > 0)
                        {
                            DateTime repdate = replicationQueue.Keys[0];
                            // Seconds until the head is due, truncated toward zero; a due time in
                            // the past gives a negative value.
                            sleepSeconds = ((int)(repdate - dtnow).TotalSeconds);
                            // A key due within two seconds counts as due now, e.g. a repdate 1.7 s
                            // ahead gives sleepSeconds 1 and is taken. The entry is removed here
                            // and put back afterwards by Enqueue with a new time.
                            if (sleepSeconds <= 2)
                            {
                                keyToRepl = replicationQueue[repdate];
                                log.Info("Replication: Replicating key ({0}).", keyToRepl);
                                needToSleep = false;
                                this.replicationQueue.Remove(repdate);
                            }
                        }
                    }
                    if (needToSleep)
                    {
                        // Sleeps until the head is due, but never longer than one interval; for
                        // example, a head due in 40 s gives a 40000 ms sleep.
                        Thread.Sleep(1000 * Math.Min(sleepSeconds, Consts.ReplicationInterval));
                    }
                    else
                    {
                        // Defaults to true. If ReplicateKey throws, the finally block still
                        // re-enqueues the key and the outer catch logs the error, so a key is
                        // dropped only when ReplicateKey returns false.
                        bool reEnqueue = true;
                        try
                        {
                            reEnqueue = this.ReplicateKey(keyToRepl, dtnow);
                        }
                        finally
                        {
                            if (reEnqueue) this.Enqueue(keyToRepl);
                        }
                    }
                }
                catch (Exception ce)
                {
                    log.WarningException("Error in replication loop. Error will be ignored.", ce);
                }
            }
        }

        /// <summary>
        /// Handles one due key and returns whether any live envelope remains, which tells the loop
        /// whether to reschedule the key. The upgradeable read lock lets this thread read first and
        /// then take the write lock for the deletes.
        /// </summary>
        private bool ReplicateKey(DhtAddress key, DateTime now)
        {
            dblock.EnterUpgradeableReadLock();
            try
            {
                // Materialized once, so the queries below filter the same snapshot. Expired
                // envelopes are included so that they can be deleted.
                var lhtenvs = this.SelectByKey(key, true).ToArray();
                var lhtenvsExpired = (from l in lhtenvs
                                      where l.ValidTo <= now
                                      select l);
                var lhtenvsNotExpired = (from l in lhtenvs
                                         where l.ValidTo > now
                                         select l);
                // An item is sent again only if it is replicable and its last store refresh is at
                // least one interval old. With a 3600 s interval, an item refreshed 3000 s ago by
                // a repeated Add is skipped.
                var lhtenvsToReplicate = (from lhtenv in lhtenvsNotExpired
                                          where lhtenv.ContentDi.Content.IsReplicable && (now - lhtenv.LastStoreRefresh).TotalSeconds >= Consts.ReplicationInterval
                                          select lhtenv);

                // True if some live envelope was refreshed, for example by a repeated Add, within
                // the last interval.
                var anyRecentlyRefreshed = (from lhtenv in lhtenvsNotExpired
                                                     where (now - lhtenv.LastStoreRefresh).TotalSeconds <= Consts.ReplicationInterval
                                                     select lhtenv).Any();

                dblock.EnterWriteLock();
                try
                {
                    foreach (var lhtenv in lhtenvsExpired)
                        DatabaseAccess.Delete(db, lhtenv);
                }
                finally { dblock.ExitWriteLock(); }

                if (lhtenvsNotExpired.Any())
                {
                    if (lhtenvsToReplicate.Any())
                    {
                        ReplicateStorePacket[] replpackets = (lhtenvsToReplicate
                            .Select(lhtenv => lhtenv.ContentDi)
                            .Select(signenv => new ReplicateStorePacket(signenv))).ToArray();

                        IterativeStoreContext isc = new IterativeStoreContext(layer1, false, replpackets);
                        DhtAddress myDhtAddress = this.layer1.myContact.NodeId;
                        // The range check after the store is skipped when any item was refreshed
                        // recently, or when every item being sent was created by this node.
                        // Otherwise, once the iterative store finishes, DeleteIfNotInRange
                        // receives the contacts it found.
                        if (!anyRecentlyRefreshed && !lhtenvsToReplicate.All(de => de.ContentDi.Content.CreatorPeer == myDhtAddress))
                            isc.OnFinished += cts => this.DeleteIfNotInRange(cts, key);
                        isc.Start();
                    }
                    return true; //reenqueue
                }
                else
                {
                    return false; //do not reenqueue - this key is no longer contained in db
                }

            }
            finally { dblock.ExitUpgradeableReadLock(); }
        }

        /// <summary>
        /// Takes the contacts found by an iterative store. If this node is not in range of the key
        /// among them, it deletes the key's envelopes created by other peers, including expired
        /// ones, and keeps its own.
        /// </summary>
        private void DeleteIfNotInRange(Contact[] nearNodes, DhtAddress key)
        {
            DhtAddress myDhtAddress = this.layer1.myContact.NodeId;
            if (!DhtAddress.IsNodeInRange(myDhtAddress, key,
                from c in nearNodes
                select c.NodeId, 0))
            {
                log.Info("This node is not in the K-range of key ({0}). Deleting all it's (not locally created) dataitems.", key);
                dblock.EnterWriteLock();
                try
                {
                    //delete all dataitems, that are not locally created
                    var dataitems = from lhtenv in SelectByKey(key, true)
                                    select new { lhtenv, di = lhtenv.ContentDi.Content } into a
                                    where a.di.CreatorPeer != myDhtAddress
                                    select a.lhtenv;
                    foreach (LhtEnvelope lhtenv in dataitems)
                        DatabaseAccess.Delete(this.db, lhtenv);
                }
                finally { dblock.ExitWriteLock(); }
            }
        }

        /// <summary>
        /// For each stored key whose range includes the new contact, and for which
        /// layer1.buckets.IsNodeClosest holds for this node's id and the contact's id, every live
        /// envelope of the key is sent straight to the contact. All of it, including the STORE
        /// calls, runs under the read lock.
        /// </summary>
        public void ReplicateToNewContact(Contact c)
        {
            if (c == null) throw new ArgumentNullException();

            this.dblock.EnterReadLock();
            try
            {
                // One entry per distinct key among the stored DataItem objects.
                DhtAddress[] keysInDb = this.Keys();

                foreach (var key in keysInDb)
                {
                    //will replicate keys, that have new contact within their range
                    //(no matter whether the key concerns personal or public dataitems)
                    if (layer1.buckets.IsNodeInKeyDiameter(key, c.NodeId))
                    {
                        if (layer1.buckets.IsNodeClosest(key, layer1.myContact.NodeId, c.NodeId))
                        {
                            log.Info("ReplicateToNewContact: Contact [{0}] is close to key ({1}). The key's dataitems from LHT will be replicated because this node is the nearest.", c, key);
                            var signenvs = this.SelectByKey(key, false).Select(lhtenv => lhtenv.ContentDi);

                            foreach (IDataItemEnvelope<DataItem> signenv in signenvs)
                            {
                                this.layer1.STORE(c, new ReplicateStorePacket(signenv));
                            }
                        }
                    }
                }
            }
            finally { this.dblock.ExitReadLock(); }
        }

        /// <summary>
        /// Schedules the key between 0.8 and about 1.13 intervals from now; NextDouble 0.6, for
        /// example, gives 0.8 + 0.2 = 1.0 interval. The jitter keeps keys from falling due
        /// together. On a collision the time is pushed back by up to 10 s until a free slot is
        /// found.
        /// </summary>
        private void Enqueue(DhtAddress entry)
        {
            lock (replicationQueue)
            {
                DateTime date = DateTime.UtcNow + TimeSpan.FromSeconds((0.8 + rand.NextDouble() / 3.0) * Consts.ReplicationInterval);
                while (this.replicationQueue.ContainsKey(date))
                    date = date.AddSeconds(10 * rand.NextDouble());
                this.replicationQueue.Add(date, entry);
            }
        }

        /// <summary>
        /// Stores the envelope unless a live envelope with the same key, type and inner key already
        /// has the same or a higher version. Returns true when the envelope is stored, and false
        /// when only the existing envelope's refresh date was updated. T must be a concrete
        /// subtype, because the envelope is stored as LhtEnvelope&lt;T&gt; and looked up by that
        /// type.
        /// </summary>
        public bool Add<T>(IDataItemEnvelope<T> signenv) where T : DataItem
        {
            if (signenv == null) throw new ArgumentNullException();
            if (typeof(T) == typeof(DataItem)) throw new InvalidOperationException("Type param must not be DataItem.");

            this.dblock.EnterWriteLock();
            try
            {
                var now = DateTime.UtcNow;

                var oldversions = from lhtenv in SelectByKey<T>(signenv.Content.Key)
                                  where lhtenv.InnerKey == signenv.Content.InnerKey
                                  where lhtenv.ValidTo > now
                                  select lhtenv;

                var oldversion = (from lhtenv in oldversions
                                  orderby lhtenv.Version descending
                                  select lhtenv).FirstOrDefault();

                // If version 3 is stored, an incoming version 3 or 2 only refreshes it, while an
                // incoming version 4 is stored and version 3 is then deleted.
                if (oldversion != null && oldversion.Version >= signenv.Content.Version)
                {
                    //there is such a data item of the same or a newer version

                    log.Info("Add: LHT already contains dataItem [{0}] - only refreshing last store refresh date.", signenv);
                    //we only update the LastStoreRefresh date
                    oldversion.LastStoreRefresh = now;
                    DatabaseAccess.Store(this.db, oldversion);
                    return false; //data item was not added, refreshed only
                }

                //there is no such older data item - or it is obsolete
                log.Info("Add: Adding data envelope: [{0}].", signenv);
                var newEnvelope = new LhtEnvelope<T>(signenv);
                DatabaseAccess.Store(this.db, newEnvelope);

                // Only an item with no live earlier version is enqueued here. A replaced version
                // keeps whatever schedule its key already had.
                if (oldversion != null)
                {
                    //an old version will be deleted
                    log.Info("Add: Deleting older version: [{0}].", oldversion);
                    DatabaseAccess.Delete(this.db, oldversion);
                }
                else
                {
                    //is new - so enqueue it into replication
                    Enqueue(signenv.Content.Key);
                }

                return true; //data item was added!
            }
            finally { this.dblock.ExitWriteLock(); }
        }
        
        /// <summary>
        /// Copies the contents under the read lock and releases the lock before sorting by ToString
        /// text and calling lister, so the callback runs without holding dblock.
        /// </summary>
        public void Listing(Action<DataItem> lister)
        {
            List<DataItem> dataitems = null;
            this.dblock.EnterReadLock();
            try
            {
                dataitems = (from lhtenv in this.db.Query<LhtEnvelope>()
                             select lhtenv.ContentDi.Content).ToList();
            }
            finally { this.dblock.ExitReadLock(); }

            dataitems.Sort((d1, d2) => string.Compare(d1.ToString(), d2.ToString()));
            foreach (var di in dataitems)
            {
                lister(di);
            }
        }

        /// <summary>
        /// Prints the queue in due-time order. The monitor keeps the loop from changing the queue
        /// during the enumeration.
        /// </summary>
        public void ListingQueue()
        {
            lock (this.replicationQueue)
            {
                foreach (var kvp in this.replicationQueue)
                {
                    System.Console.WriteLine("Key = {0}, Next replication = {1}", kvp.Value, kvp.Key);
                }
            }
        }

        /// <summary>
        /// Empties the queue and deletes every stored envelope. The replication thread keeps
        /// running and simply finds an empty queue.
        /// </summary>
        public void Drop()
        {
            dblock.EnterWriteLock();
            try
            {
                log.Info("Dropping LHT");
                lock (this.replicationQueue)
                    this.replicationQueue.Clear();
                var lhtenvs = db.Query<LhtEnvelope>();
                foreach (var lhtenv in lhtenvs)
                    DatabaseAccess.Delete(db, lhtenv);
            }
            finally { dblock.ExitWriteLock(); }
        }

        /// <summary>
        /// <para>Selects IDataItemEnvelope objekts, whose data item has the specified key and type.</para>
        /// <para>Must do first grouping according to shortkey first!!!! - at least
        ///  the first [magnitude] bits of key must be the same as the entries' shorkey; the full key is compared after it</para>
        /// </summary>
        /// <typeparam name="T">type of dataitem - must not be DataItem type</typeparam>
        /// <param name="key">key of dataitems</param>
        /// <returns>data items with specified key and type</returns>
        private IEnumerable<LhtEnvelope<T>> SelectByKey<T>(DhtAddress key, long innerKey = 0) where T : DataItem
        {
            // Returns only live envelopes of exactly type T; an innerKey of 0 means no inner-key
            // filter. The query is lazy, so the caller must still hold dblock when it enumerates
            // the result.
            if (typeof(T) == typeof(DataItem)) throw new InvalidOperationException("Type param must not be DataItem.");
            DateTime now = DateTime.UtcNow;

            // The stored envelope Key holds only this first component, so it only narrows the
            // search; the item's full key decides.
            var shortkey = key[0];

            var selected = from lhtenv in this.db.Query<LhtEnvelope<T>>()
                        where lhtenv.Key == shortkey
                        where lhtenv.Content.Content.Key == key
                        where lhtenv.ValidTo > now
                        select lhtenv;

            if (innerKey != 0)
                selected = from lhtenv in selected
                        where lhtenv.InnerKey == innerKey
                        select lhtenv;

            return selected;
        }

        /// <summary>
        /// Untyped counterpart over all envelopes. With alsoExpired set to true, envelopes past
        /// ValidTo are returned too, which is what ReplicateKey and DeleteIfNotInRange need in
        /// order to delete them. This query is lazy as well.
        /// </summary>
        private IEnumerable<LhtEnvelope> SelectByKey(DhtAddress key, bool alsoExpired = false)
        {
            var shortkey = key[0];

            var selected = from lhtenv in this.db.Query<LhtEnvelope>()
                        where lhtenv.Key == shortkey
                        where lhtenv.ContentDi.Content.Key == key
                        select lhtenv;

            DateTime now = DateTime.UtcNow;
            if (!alsoExpired)
                selected = from lhtenv in selected
                        where lhtenv.ValidTo > now
                        select lhtenv;


            return selected;
        }

        /// <summary>
        /// Order used by Select1: sorted puts the latest PublishDate first, and revsorted puts the
        /// earliest first.
        /// </summary>
        public enum SelectSortOption
        {
            unsorted = 0,
            sorted = 1,
            revsorted = 2
        }

        /// <summary>
        /// selects the first data item by key (and type & innerkey) in the requested order
        /// </summary>
        /// <param name="innerKey">0 - ignore innerkey</param>
        /// <returns>null - nothing found</returns>
        public IDataItemEnvelope<T> Select1<T>(DhtAddress key, long innerKey = 0, SelectSortOption selectSortOption = SelectSortOption.unsorted) where T : DataItem
        {
            // FirstOrDefault runs the lazy query before the read lock is released.
            this.dblock.EnterReadLock();
            try
            {
                var selected = this.SelectByKey<T>(key, innerKey);

                IEnumerable<LhtEnvelope<T>> ordered = null;
                switch (selectSortOption)
                {
                    case SelectSortOption.unsorted:
                        ordered = selected;
                        break;
                    case SelectSortOption.sorted:
                        ordered = selected.OrderByDescending(lhtenv => lhtenv.PublishDate);
                        break;
                    case SelectSortOption.revsorted:
                        ordered = selected.OrderBy(lhtenv => lhtenv.PublishDate);
                        break;
                    default:
                        break;
                }

                var envelopes = from lhtenv in ordered
                            select lhtenv.Content;

                var matching = from signenv in envelopes
                            where signenv.Content.Key == key
                            select signenv;

                return matching.FirstOrDefault();
            }
            finally { this.dblock.ExitReadLock(); }
        }

        /// <summary>
        /// Returns all live envelopes of type T under the key, filtered by inner key when it is
        /// nonzero, in database order. The array is built while the lock is held.
        /// </summary>
        public IDataItemEnvelope<T>[] Select<T>(DhtAddress key, long innerkey = 0) where T : DataItem
        {
            this.dblock.EnterReadLock();
            try
            {
                return this.SelectByKey<T>(key, innerkey).Select(lhtenv => lhtenv.Content).Where(signenv => signenv.Content.Key == key).ToArray();
            }
            finally { this.dblock.ExitReadLock(); }
        }

        /// <summary>
        /// Returns at most maxCount envelopes published strictly before dateMaxTreshold, newest
        /// first. A default threshold becomes DateTime.MaxValue, so only the count limits the
        /// result; maxCount 5 with 12 matches gives the 5 latest.
        /// </summary>
        public IDataItemEnvelope<T>[] Select<T>(DhtAddress key, int maxCount, long innerkey = 0, DateTime dateMaxTreshold = default(DateTime)) where T : DataItem
        {
            if (dateMaxTreshold == default(DateTime))
                dateMaxTreshold = DateTime.MaxValue;

            this.dblock.EnterReadLock();
            try
            {
                return this.SelectByKey<T>(key, innerkey)
                    .Where(lhtenv => lhtenv.PublishDate < dateMaxTreshold)
                    .OrderByDescending(lhtenv => lhtenv.PublishDate)
                    .Take(maxCount)
                    .Select(lhtenv => lhtenv.Content)
                    .ToArray();
            }
            finally { this.dblock.ExitReadLock(); }

        }

        /// <summary>
        /// Reads the stored DataItem objects directly, expired or not. Callers hold dblock.
        /// </summary>
        private DhtAddress[] Keys()
        {
            return this.db.Query<DataItem>().Select(di => di.Key).Distinct().ToArray();
        }

    }
}
