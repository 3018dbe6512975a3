/*
 * Gathers the data items stored under one packet key, first from the local layer's own answer to
 * the packet and then from a distributed lookup run by a LookupValueContext. For each inner key it
 * keeps only the highest version seen, and it raises OnDataItem whenever an item is added or
 * replaced. OnFinished is relayed when the distributed lookup finishes. The stored items are
 * guarded by a lock on the dictionary, so responses from either source can arrive concurrently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Distropine.Layer3;
using Distropine.Layer1;

namespace Distropine.Layer2
{
    public abstract class LookupContext<T> where T: DataItem
    {
        public event Action<T> OnDataItem;

        public event Action<LookupContext<T>> OnFinished;

        protected readonly MyLogger log;

        protected readonly Layer layer2;

        protected readonly LookupValueContext lvc;

        protected readonly LookupPacket<T> packet;

        /// <summary>
        /// Keyed by the item's InnerKey; each entry holds the newest version received so far for
        /// that inner key.
        /// </summary>
        protected readonly Dictionary<long, IDataItemEnvelope<T>> returnedItems_;

        /// <summary>
        /// Any exception a subscriber throws is logged and swallowed, so one faulty handler cannot
        /// stop the lookup from processing later responses.
        /// </summary>
        protected void CallDataItem(T di)
        {
            log.Info("Calling OnDataItem.");
            try
            {
                var handler = this.OnDataItem;
                if (handler != null) handler(di);
            }
            catch (Exception exc_call)
            {
                this.log.ErrorException("Error in handler of OnDataItem. Ignoring.", exc_call);
            }
        }

        private void CallFinished()
        {
            log.Info("Calling OnFinished.");
            try
            {
                var handler = this.OnFinished;
                if (handler != null) handler(this);
            }
            catch (Exception exc_call)
            {
                this.log.ErrorException("Error in handler of OnFinished. Ignoring.", exc_call);
            }
        }

        /// <summary>
        /// Copies the values under the lock, then sorts the copy outside it by PublishDate, oldest
        /// first, so callers get a stable snapshot.
        /// </summary>
        public IDataItemEnvelope<T>[] ReturnedItems 
        { 
            get
            {
                List<IDataItemEnvelope<T>> retDi;
                lock (returnedItems_)
                {
                    retDi = returnedItems_.Values.ToList();
                }
                retDi.Sort((c1, c2) => DateTime.Compare(c1.Content.PublishDate, c2.Content.PublishDate));
                return retDi.ToArray();
            }
        }

        public LookupContext(LookupPacket<T> packet, Layer layer2)
        {
            if (layer2 == null || packet == null) throw new ArgumentNullException();

            this.layer2 = layer2;

            this.packet = packet;

            this.log = new MyLogger(2, layer2.myContact, String.Format("{0}([{1}])", GetType().Name, packet));

            returnedItems_ = new Dictionary<long, IDataItemEnvelope<T>>();

            // The lookup's items go through the same Response filter as local items, and its
            // completion is what triggers OnFinished.
            lvc = new LookupValueContext(packet.Key, layer2.layer1, upperData: packet);
            lvc.OnDataItem += Response;
            lvc.OnFinished += (senderContext) => CallFinished();
        }

        public void Start()
        {
            log.Info("Starting. Looking-up in LHT...");
            // Local results are fed in before the distributed lookup starts, with this node's own
            // contact as the sender, because Response rejects a null contact.
            IDataItemEnvelope<DataItem>[] response = packet.Respond(layer2);
            if (response != null)
            {
                foreach (var env in response)
                {
                    Response(env, layer2.myContact);
                }
            }

            log.Info("Looking-up in DHT...");
            lvc.Start();
        }

        protected virtual bool Response(IDataItemEnvelope<DataItem> signenv, Contact contact)
        {
            if (contact == null) throw new ArgumentNullException();
            // Returns false for items of another content type or another key; these are logged and
            // dropped.
            var env = signenv as IDataItemEnvelope<T>;
            if (env == null || signenv.Content.Key != packet.Key)
            {
                log.Warning("Response([{0}]): This dataitem is not expected. Ignoring.", signenv);
                return false;
            }

            bool callOnDataItem = false;
            lock (returnedItems_)
            {
                IDataItemEnvelope<T> value;
                    // A stored entry is replaced only by a strictly higher version. With stored
                    // version 3, an incoming version 4 replaces it, while an incoming version 3 or
                    // 2 is ignored.
                    if (returnedItems_.TryGetValue(env.Content.InnerKey, out value) && env.Content.Version > value.Content.Version)
                    {
                        log.Info("Response([{0}]): This dataItem is already present in returned-items collection in lower version. Replacing by newer one.", env);
                        returnedItems_[env.Content.InnerKey] = env;
                        callOnDataItem = true;
                    }
                // Runs only when the inner key was absent, so a brand-new item is inserted. A
                // replaced key is already present and skips this step.
                if (!returnedItems_.TryGetValue(env.Content.InnerKey, out value))
                {
                    log.Info("Response([{0}]): Adding dataitem to returned-items collection. Calling OnDataItem().", env);
                    returnedItems_.Add(env.Content.InnerKey, env);
                    callOnDataItem = true;
                }
            }

            // The handler is called after the lock is released, so subscriber code never runs
            // while the dictionary is locked.
            if (callOnDataItem) CallDataItem(env.Content);

            return true;
        }
    }
}
