using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Distropine.Layer1;

namespace Distropine.Layer2
{
    /// <summary>
    /// Finds CA contacts by reading MOTD items from the DHT and resolving each MOTD creator's node
    /// ID to a contact. OnFinished fires exactly once, after every exact-node lookup has reported
    /// back.
    /// </summary>
    internal class FindCaContext
    {
        MyLogger log;
        Layer layer2;
        List<Contact> foundContacts;

        public event Action<FindCaContext> OnFinished;
        private void CallFinished()
        {
            log.Info("Calling OnFinished.");
            try
            {
                if (OnFinished != null) OnFinished(this);
            }
            catch (Exception ex)
            {
                log.ErrorException("Error in OnFinished. Ignoring.", ex);
            }
        }

        public event Action<Contact> OnFoundContact;

        public List<Contact> FoundContacts
        {
            // Returns a copy taken under the lock, so callers can enumerate while lookup callbacks
            // are still adding.
            get { lock (foundContacts) return foundContacts.ToList(); }
        }

        public FindCaContext(Layer layer2)
        {
            this.layer2 = layer2;
            log = new MyLogger(2m, layer2.myContact, GetType());

            foundContacts = new List<Contact>();
        }

        /// <summary>
        /// Performs DHT lookup for MOTD dataitems.
        /// 
        /// Afterwards, in WhenMotdsFound(), extracts addresses of CAs that made the motd's creation.
        /// For each one of them, new LookupNodeContext is started to find the contact itself.
        /// </summary>
        public void Start()
        {
            log.Info("Starting LookupMotdContext to find all MOTD dataitems on DHT.");
            var lmc = new LookupMotdContext(layer2);
            lmc.OnFinished += WhenMotdsFound;
            lmc.Start();
        }

        private void WhenMotdsFound(LookupContext<MOTD> senderContext)
        {
            try
            {
                log.Info("LookupMotdContext op. has finished. Found this set of MOTDs: {0}.", senderContext.ReturnedItems.ToListString());

                // One node ID per MOTD, so a CA with several MOTDs is resolved more than once and
                // can appear repeatedly in foundContacts.
                var creatorsNodeIds = senderContext.ReturnedItems.Select(motd => motd.Content.CreatorPeer).ToArray();
                if (creatorsNodeIds.Length > 0)
                {
                    var waithands = new List<EventWaitHandle>();

                    foreach (var dhtAddress in creatorsNodeIds)
                    {
                        log.Info(
                            "Starting LookupNodeContext to find contact of CA peer given by MOTD [NodeID=({0})].",
                            dhtAddress);

                        // Sadly, in many cases Distropine won't know the actual Address of a CA.
                        // Let's see if it CA resides in local k-bucket. If it's there, use that,
                        // otherwise do lookup.
                        Contact contact = layer2.layer1.buckets.GetNearIds(dhtAddress, 0).Where(c => c.NodeId == dhtAddress).FirstOrDefault();
                        if (contact != null)
                        {
                            log.Info("The contact was found in local K-buckets. Calling OnFoundContact.");
                            lock (foundContacts)
                            {
                                foundContacts.Add(contact);
                            }
                            if (OnFoundContact != null) OnFoundContact(contact);
                            continue;
                        }

                        var lndc = new Layer1.LookupExactNodeContext(dhtAddress, layer2.layer1);

                        // One wait handle per started lookup. It is set after WhenCaContactFound
                        // returns, so the wait below covers contact collection as well.
                        var mre = new AutoResetEvent(false);
                        waithands.Add(mre);

                        // If WhenCaContactFound throws, Set is never reached and the wait below blocks.
                        lndc.OnFinished += (senderLndc) =>
                        {
                            WhenCaContactFound(senderLndc);
                            mre.Set();
                        };

                        lndc.Start();
                    }

                    // Blocks the MOTD callback thread until every remote lookup is done, one handle
                    // after another.
                    foreach (var waithand in waithands) waithand.WaitOne();
                }
            }
            finally
            {
                log.Info("All LookupNodeContext ops. have finished. Calling OnFinished. {0} CA contacts has been found during execution.", foundContacts.Count);
                MyAction.WrapEventCall(CallFinished);
            }
        }

        private void WhenCaContactFound(Layer1.LookupContext senderContext)
        {
            var senderLndc = senderContext as Layer1.LookupExactNodeContext;
            // Only LookupExactNodeContext is expected here; any other sender type is treated as an
            // argument error.
            if (senderLndc == null) throw new ArgumentNullException();

            var foundCaContact = senderLndc.FoundContact;
            if (foundCaContact == null)
            {
                log.Info("LookupNodeContext alg. has finished, but contact for nodeID=({0}) was not found.",
                        senderLndc.FindId);
            }
            else
            {
                log.Info("LookupNodeContext alg. has finished for nodeID=({0}). Found contact=[{1}].",
                        senderLndc.FindId, foundCaContact);

                lock (foundContacts)
                {
                    foundContacts.Add(foundCaContact);
                }
                MyAction.WrapEventCall(OnFoundContact, foundCaContact);
            }
        }
    }
}
