using System;
using System.Linq;
using Distropine.Layer2;

namespace Distropine.Layer1
{
    using Distropine.Layer0;

    /// <summary>
    /// Lookup context for FIND_VALUE.
    /// </summary>
    /// <remarks>
    /// Calls a OnDataItem event with all received DataItems and finishes as soon as
    /// an OnDataItem call has accepted a received value.
    /// </remarks>
    public class LookupValueContext : LookupContext
    {
        /// <summary>
        /// Handlers return true to accept a received value; one accepted value ends the lookup.
        /// </summary>
        public event Func<IDataItemEnvelope<DataItem>, Contact, bool> OnDataItem;
        readonly LookupPacket upperData;

        public LookupValueContext(DhtAddress findId, Layer layer1, LookupPacket upperData)
            : base(findId, layer1)
        {
            if (upperData == null)
                throw new ArgumentNullException();
            this.upperData = upperData; 
        }


        /// <summary>
        /// Each queried contact gets its own iteration context, so answers arriving after the
        /// iteration number moved on can be recognised and dropped.
        /// </summary>
        protected override void CallFind(ShortListItem item)
        {
            var itContext = new ValueLookupIterationContext(item, iterationNr, this);
            var session = new FIND_VALUE_context(layer1, item.contact, findId, upperData);
            session.OnResponseContacts += itContext.FindProcAnswer;
            session.OnResponseValue += itContext.FindProcValue;
            session.OnFailed += itContext.FindProcFail;

            session.Start();
        }


        protected override void DecideNextIteration()
        {
            // One accepted value is enough to stop; with none, another iteration is started over
            // the closer contacts.
            if (valuedAnswers < Consts.AllItemsAssurance)
            {
                log.Info("LookupValCtext: {0} value-answers received during iteration (needed {1}) => Iteration()", valuedAnswers, Consts.AllItemsAssurance);
                Iteration();
            }
            else
            {
                log.Info("LookupValCtext: {0} value-answers receive dduring iteration (needed {1}) => OnFinished()", valuedAnswers, Consts.AllItemsAssurance);
                CallFinished();
            }
        }

        int valuedAnswers = 0; //Number of times OnDataItem() returned true.
        public bool AllowMultipleItemsPerPeer = true;
        /// <summary>
        /// Drops items whose key differs from the looked-up address, and treats a throwing handler
        /// as a rejection so one faulty subscriber cannot abort the lookup.
        /// </summary>
        bool CallDataItem(IDataItemEnvelope<DataItem> env, Contact contact)
        {
            lock (this)
            {
                if (env.Content.Key != findId) { log.Warning("Received DataItem [{0}] has unexpected key.", env); return false; }

                if (OnDataItem != null)
                    try { return OnDataItem(env, contact); }
                    catch (Exception ex) { log.WarningException("Error in OnDataItem event handler. Error will be ignored.", ex); return false; }
                else return false;
            }
        }



        #region ValueLookupIterationContext
        class ValueLookupIterationContext : LookupIterationContext
        {
            readonly LookupValueContext lc;
            bool anyAccepted; // this peer has sent an item that OnDataItem accepted

            public ValueLookupIterationContext(ShortListItem item, int iterationNr, LookupValueContext lc)
                : base(item, iterationNr, lc)
            {
                this.lc = lc;
            }

            public SessionAnswerReaction FindProcValue(IDataItemEnvelope<DataItem> value, bool thisIsLast)
            {
                lock (lc) // Inner actions have to be atomic
                {
                    // The answer belongs to an older iteration (or the lookup has already
                    // finished), so it is discarded and the session closed.
                    if (lc.iterationNr != iterationNr)
                    {
                        log.Info("LookupValItCtext/FindProcValue: itNr={0}, [{1}], [{2}]. Current itNr={3} => Discarding!",
                            iterationNr, item, value, lc.iterationNr);
                        return SessionAnswerReaction.Close;
                    }
                    log.Info("LookupValItCtext/FindProcValue: itNr={0}, thisIsLast={3}, [{1}], [{2}]. OnDataItem()",
                        iterationNr, item, value, thisIsLast);

                    bool reactionOK = lc.CallDataItem(value, item.contact);
                    anyAccepted |= reactionOK;

                    // A peer's answer is counted only once: on its last item, as soon as an item
                    // is rejected, or on its first item when only one item per peer is allowed.
                    // It counts as valued when any of its items was accepted. Items before that
                    // keep the session open without touching the counters.
                    if (thisIsLast || !reactionOK || !lc.AllowMultipleItemsPerPeer)
                    {
                        lc.actualAnswer++;
                        if (anyAccepted) lc.valuedAnswers++;
                        item.state = ShortListItem.State.AnsweredValue;

                        log.Info("LookupValItCtext/FindProcValue: reactionOK={0} returned from OnDataItem() => ShortlistItem.state<-AnsweredValue, actualAnswer<-{1}, valuedAnswers<-{2}. return Close",
                            reactionOK, lc.actualAnswer, lc.valuedAnswers);
                        if (lc.valuedAnswers >= Consts.AllItemsAssurance)
                        {
                            // Bumping the iteration number makes every answer still in flight from
                            // this iteration get discarded.
                            lc.iterationNr += 1;
                            lc.CallFinished();
                        }
                        else
                        {
                            // If it's the last answer in iteration, end the iteration.
                            if (lc.actualAnswer == lc.answersToCome)
                                lc.EndIteration();
                        }
                        return SessionAnswerReaction.Close;
                    }
                    else
                    {
                        log.Info("LookupValItCtext/FindProcValue: reactionOK={0} returned from OnDataItem() => ShortlistItem.state<-AnsweredValue, leaving old values actualAnswer={1}, valuedAnswers={2}. return ExpectMore",
                            reactionOK, lc.actualAnswer, lc.valuedAnswers);
                        item.state = ShortListItem.State.AnsweredValue;
                        // With AllowMultipleItemsPerPeer false, only the first item from each peer
                        // is handed to OnDataItem.
                        return (lc.AllowMultipleItemsPerPeer) ? SessionAnswerReaction.ExpectMore : SessionAnswerReaction.Close;
                    }
                }
            }
        }
        #endregion
    }
}
