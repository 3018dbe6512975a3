using System;
using System.Collections.Generic;
using System.Linq;
using Distropine.Layer0;
using Distropine.Layer2;
using System.Threading;
using System.Net;

namespace Distropine.Layer1
{
    public class Layer
    {
        private MyLogger log;
        private DateTime last_bstrap = DateTime.MinValue; //time last bootstrap has been performed at
        #region Class internal implementation

        public Layer(MyContact myContact)
        {
            if (myContact == null)
                throw new ArgumentNullException();
            log = new MyLogger(1m, myContact);
            log.Info("Ctor");
            this.myContact = myContact;
            buckets = new Buckets(this);
            buckets.OnNewContactInBucket += c => OnNewContactInBucket(c);
            layer0 = new Layer0.Layer(myContact);
            layer0.OnNewSession += WhenNewSession;
            layer0.OnContacted += buckets.ThisIsAlive;
            layer0.OnSthFailed += buckets.ThisIsDead;
            log.Info("Ctor: Done");
        }

      /// <summary>
      /// Packets that are RequestPacket dispatch themselves through Respond; any other packet type
      /// is logged and dropped.
      /// </summary>
      private void WhenNewSession(SessionId sessionId, Packet receivedPacket)
      {
        RequestPacket requestPacket = receivedPacket as RequestPacket;
        if (requestPacket != null) //jeżeli przeszło
        {
          requestPacket.Respond(this, sessionId);
          return;
        }
        else
        {
          log.Warning("{0}: Unexpected packet type [{1}]. Ignoring.", sessionId, receivedPacket);
        }
      }

        /// <summary>
        /// Every handler closes its session in finally, so the session ends even when building or
        /// sending the response throws.
        /// </summary>
        public void WhenNewSession(SessionId sessionId, FindNodePacket receivedPacket)
        {
            if (receivedPacket == null)
                throw new ArgumentNullException();
            try
            {
                log.Info("{0}/FIND_NODE({1}): Request received, getting contact list.", sessionId, receivedPacket.NodeId);
                // The second argument is passed as 0 here; what that means is decided inside
                // GetNearIds.
                Contact[] contacts = buckets.GetNearIds(receivedPacket.NodeId, 0).ToArray();
                log.Info("{0}/FIND_NODE({1}): Contact list generated, responding. Contacts: {2}", sessionId, receivedPacket.NodeId, contacts.ToListString());
                FindNodeRespPacket sendNow = new FindNodeRespPacket(contacts);
                layer0.Send(sessionId, sendNow);
            }
            finally
            {
                layer0.CloseSession(sessionId);
            }
        }

        public void WhenNewSession(SessionId sessionId, PingPacket receivedPacket)
        {
            if (receivedPacket == null)
                throw new ArgumentNullException();
            try
            {
                // The PONG carries the address the peer was seen from, which lets the peer learn
                // its own external address.
                Contact partner = layer0.SessionInfo(sessionId);
                log.Info("{0}/PING: Request received, responding with PONG.", sessionId);
                PongPacket sendNow = new PongPacket(partner.IpEnd.Address);
                layer0.Send(sessionId, sendNow);
            }
            finally
            {
                layer0.CloseSession(sessionId);
            }
        }


        public void WhenNewSession(SessionId sessionId, FindValuePacket receivedPacket)
        {
            if (receivedPacket == null)
                throw new ArgumentNullException();
            try
            {
                log.Info("{0}/FIND_VALUE({1}): FIND_VALUE request received, calling event OnLookupReq - L2 action expected.", sessionId, receivedPacket.Key);
                // Invoking the event with no subscriber throws NullReferenceException; the finally
                // still closes the session.
                var found = OnLookupReq(receivedPacket.UpperData);
                if (found != null)
                {
                    log.Info("{0}/FIND_VALUE({1}): DataItem object returned from L2.", sessionId, receivedPacket.Key);
                    // Each item is sent as its own packet; the flag is true only on the last one
                    // so the receiver knows the list ended.
                    for (int i = 0; i < found.Length; ++i)
                    {
                        var sendNow = new FindValueRespValPacket(found[i], i == found.Length - 1);
                        layer0.Send(sessionId, sendNow);
                    }
                    return;
                }
                //There is no value. The after-block "finally" is ahead.

                WhenNewSession(sessionId, new FindNodePacket(receivedPacket.Key));
            }
            finally
            {
                layer0.CloseSession(sessionId);
            }
        }

        public void WhenNewSession(SessionId sessionId, StorePacket receivedPacket)
        {
            if (receivedPacket == null)
                throw new ArgumentNullException();
            try
            {
                log.Info("{0}/STORE: Request received. Calling event OnStoreReq - L2 action expected.", sessionId);
                OnStoreReq(receivedPacket.value, layer0.SessionInfo(sessionId));
            }
            finally
            {
                layer0.CloseSession(sessionId);
            }
        }

        public void WhenNewSession(SessionId sessionId, MsgReqPacket receivedPacket)
        {
            if (receivedPacket == null)
                throw new ArgumentNullException();
            try
            {
                log.Info("{0}/REG: Request received. Calling event OnRegReq - L2 action expected.", sessionId, receivedPacket.value);
                // A null response from the handler means nothing is sent back; the session is
                // still closed.
                var response = OnMsgReq(receivedPacket.value, layer0.SessionInfo(sessionId));
                if (response != null)
                {
                    var sendNow = new MsgRespPacket(response);
                    layer0.Send(sessionId, sendNow);
                }
            }
            finally
            {
                layer0.CloseSession(sessionId);
            }
        }

        #endregion Class implementation

        #region Interface towards workers - events

        public event Func<Layer2.LookupPacket, IDataItemEnvelope<DataItem>[]> OnLookupReq;
        public event Func<Layer2.MsgRequestPacket, Contact, Layer2.MsgResponsePacket> OnMsgReq;
        public event Action<Layer2.StorePacket, Contact> OnStoreReq;
        public event Action<Contact> OnNewContactInBucket;
        #endregion

        ///<summary>
        /// The moment when is called:
        /// - performed on the start-up, so are all other nodes.
        /// </summary>
        public void Bootstrap()
        {
            // Calls within 60 seconds of the previous bootstrap are ignored. Starting from
            // MinValue, the first call always passes.
            if ((DateTime.UtcNow - last_bstrap).TotalSeconds >= Consts.BtwBstrapAttempts)
            {
                //1. Start up layer0's listener.
                if(last_bstrap == DateTime.MinValue)
                    layer0.Bootstrap();
                log.Info("Starting Bootstrap.");
                // The timestamp is set before the pings and lookup, so a failing bootstrap still
                // blocks retries for 60 seconds.
                last_bstrap = DateTime.UtcNow;
                //2. Ping the bootstrap candidates.
                PingBstrapCandidates();
                //3. When done, continue with phase 2
                var lookuper = new LookupNodeContext(myContact.NodeId, this);
                lookuper.OnFinished += BootstrapPhase2;
                lookuper.Start();
            }
            else
            {
                log.Info("Bootstrap() invoked, but last bootstrap attempt is too recent. Returning.");
            }
        }

        private void PingBstrapCandidates()
        {
            log.Info("PingBstrapCandidates: Starting...");
            //1. Try a bunch of contacts given by the user bootstrap file (bstrap.xml):
            // Contacts from the configuration come first; the fallbacks below are used only when
            // it lists none.
            var contacts = Program.cfg.BstrapContacts;
            //2. If the user has not provided any - try predefined ones (own external address or loopback)
            if (contacts.Length == 0)
                switch (layer0.AddressMode)
                {
                    case Layer0.Layer.AddressModeType.nat_upnp:
                        contacts = new Contact[] { 
                            new Contact(new IPEndPoint(UPnP.ExternalIp, Consts.default_port), new DhtAddress(), new DhtAddress())
                        };
                        break;
                    case Layer0.Layer.AddressModeType.nonat:
                        contacts = new Contact[] { 
                            new Contact(new IPEndPoint(IPAddress.Loopback, Consts.default_port), new DhtAddress(), new DhtAddress())
                        };
                        break;
                }
            //3. If we don't have anything - return.
            if (contacts.Length == 0)
                return;
            //4. Send PINGs to them
            List<EventWaitHandle> waitHandles = new List<EventWaitHandle>();
            foreach (var c in contacts)
            {
                PING_context pinger = new PING_context(this, c);
                //4.1. User code block executed when a contact has finally responded:
                var mre = new AutoResetEvent(false);
                waitHandles.Add(mre);
                pinger.OnResponse += ip =>
                {
                    mre.Set();
                };
                //4.2. User code block executed when a contact has finally failed:
                pinger.OnFailed += () =>
                {
                    mre.Set();
                };
                pinger.Start();
            }
            //5. Wait for all PINGs to be handled
            WaitHandle.WaitAll(waitHandles.ToArray());
            log.Info("PingBstrapCandidates: Finished");
        }

        ///<summary>
        /// Next phase of bootstraping, now FIND_NODE(myContact.NodeId) has been done.
        /// Fill UNFILLED bucket starting at 159.
        ///</summary>
        ///<param name="sender">context of LookupNode that approved its completion calling BootstrapPhase2(), which it calls when OnFinished.</param>
        private void BootstrapPhase2(LookupContext sender)
        {
            log.Info("Bootstrap: Lookup done. Returned contacts: {0}.", sender.ReturnedContacts.ToListString());
            log.Info("Starting snap-shooting phase...");
            // Bucket 159 is the first one filled; the walk then moves downward.
            BootstrapPhase3(159); //bucket id, here hardcoded, but it would be K-collisions-dependent - using var.
        }

        ///<summary>
        /// Bootstrap Phase 3: Fill out not known values, performing a lookup for a random address from the given bucket
        /// and continuing with the next lower bucket when the lookup has finished.
        /// Stops when the bucket and the one above it are both empty.
        ///</summary>
        private void BootstrapPhase3(int bucketNr)
        {
            log.Info("Bootstraping bucket {0}", bucketNr);
            // The indexer result is compared with 0, so it serves as the bucket's item count.
            bool emptyCurrBucket = ((this.buckets[bucketNr] == 0));
            // Bucket 159 has no bucket above it, so its "next" counts as non-empty and the walk
            // always continues from there.
            bool emptyNextBucket = bucketNr < 159 ? ((this.buckets[bucketNr + 1] == 0)) : false;

            // The walk stops below bucket 145 at most, so buckets 159 down to 145 are covered: 15
            // lookups.
            if (bucketNr < Consts.BstrapShootingLowBucket)
                return;
            if (emptyCurrBucket && emptyNextBucket)
                return;

            // A random address within bucket bucketNr's distance from our own id, so the lookup
            // finds peers for that bucket.
            var lookupAddress = DhtAddress.GetRandom(myContact.NodeId, bucketNr);

            var lookuper = new LookupNodeContext(lookupAddress, this);
            // Each lookup starts the next lower bucket only once it has finished, so the lookups
            // run one after another.
            lookuper.OnFinished += senderContext => BootstrapPhase3(bucketNr - 1);
            lookuper.Start();
        }

        /// <summary>
        /// Asynchronously send a STORE.
        /// The typical process is: save a DataItem to a local base
        /// and send STORE about this item. The dht SHOULD propagate it.
        /// </summary>
        public void STORE(Contact partner, Layer2.StorePacket storeWhat)
        {
            if (partner == null || storeWhat == null)
                throw new ArgumentNullException();
            // The STORE is sent without waiting for a reply, and the session is closed right after
            // sending.
            var sid = layer0.CreateNewSession(partner);
            log.Info("{0}/STORE(): Sending request to {1}. Value=[{2}]", sid, partner, storeWhat);
            var stp = new StorePacket(storeWhat);
            layer0.Send(sid, stp);
            layer0.CloseSession(sid);
        }

        public Buckets buckets { get; private set; }
        public Layer0.Layer layer0 { get; private set; }
        public MyContact myContact { get; private set; }

    }
}
