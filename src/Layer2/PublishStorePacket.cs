using System;
using Distropine.Layer1;
using System.Runtime.Serialization;

namespace Distropine.Layer2
{
    /// <summary>
    /// Arrival of <code>PublishStorePacket</code> to a node represents "news" about the creation of a DataItem.
    /// 
    /// Any normal node that receives it stores the DataItem (in PublishStorePacket's Respond() method).
    /// </summary>
    [DataContract]
    public class PublishStorePacket : StorePacket
    {
        [DataMember]
        private readonly IDataItemEnvelope<SignableDataItem> value;
        protected override IDataItemEnvelope<DataItem> Value
        {
            get { return value; }
        }

        #region Constructor
        public PublishStorePacket(IDataItemEnvelope<SignableDataItem> value)
        {
            this.value = value;
        }
        #endregion

        #region Responding
        public override void Respond(Layer layer, Contact sender)
        {
            #region Checking whether to serve
            if (layer == null || sender == null) throw new ArgumentNullException();
            var log = new MyLogger(2m, layer.myContact, string.Format("{0}/Respond([{1}])", GetType().Name, Value));

            // The store is accepted only from the peer named as the item's creator.
            if (Value.Content.CreatorPeer != sender.NodeId)
            {
                log.Warning("Error when serving publish store: Inconsistent sender nodeID in L0 packet vs. creator nodeID in DataItem. Ignoring publish store.");
                return;
            }
            // Stale publications are dropped to limit replay of old items.
            if (!Utility.IsRecentTime(Value.Content.PublishDate))
            {
                log.Warning("Error when serving publish store: Publication date of data item is not from recent time. Ignoring publish store.");
                return;
            }
            #endregion

            var cmtenv = Value as IDataItemEnvelope<Comment>;

            if (cmtenv == null)
            {
                // Nothing on top of dataitem's own storing procedure.
                log.Info("Calling dataitem's store procedure against local LHT.");
                value.StoreMyself(layer.lht);
            }
            else
            {
                RespondComment(layer, cmtenv, log);
            }
        }

        /// <summary>
        /// In case of comments, we need the following additional handling:
        /// If this node is sufficiently close to comment's key(-URL), we need to additionally take care of
        /// updating the index-reference to the url of the commented thread.
        /// </summary>
        private void RespondComment(Layer layer, IDataItemEnvelope<Comment> cmtenv, MyLogger log)
        {
            if (cmtenv == null || layer == null) throw new ArgumentNullException();

            var cmt = cmtenv.Content;
            var cmtKey = cmt.Key;

            var layer1 = layer.layer1;
            var buckets = layer1.buckets;

            // Only nodes within SRD of the comment key maintain the thread's index reference.
            bool sendAlphaRef = buckets.IsNodeInKeyDiameter(cmtKey, default(DhtAddress), Consts.SRD);
            if (sendAlphaRef)
            {
                // It's not a scalable solution to check whether there is a newer comment. However, for purposes of simulation and small
                // networks it's not important.
                var previousHeadCmtEnv = layer.lht.Select1<Comment>(cmtKey, 0, LHT.SelectSortOption.revsorted);
                // The previous head is read before storing; otherwise the new comment would
                // compare against itself. A new ValidTo must exceed the old one by at least
                // BaseExpirationReserve to count as newer, which limits index churn.
                bool thereIsNewerCmt = previousHeadCmtEnv == null || cmtenv.Content.ValidTo >= previousHeadCmtEnv.Content.ValidTo + Consts.BaseExpirationReserve;

                log.Info("Calling comment's store procedure against local LHT.");
                cmtenv.StoreMyself(layer.lht);

                if (thereIsNewerCmt)
                {
                    // The thread ref points at this node and carries the comment's ValidTo, so it
                    // lasts as long as the newest comment.
                    var dirref = new DirectoryRef(cmt.URL.AsThread, cmt.ValidTo, layer.myContact.NodeId);
                    var dirref_usenv = new UnsignedEnvelope<DirectoryRef>(dirref);

                    var dirrefNotifyStore = new NotifyStorePacket(dirref_usenv);

                    log.Info("This node is in alpha-area of the comment's key AND this thread needs to have updated its index-reference. Sending ThreadRef: [{0}].",
                        dirrefNotifyStore);
                    var isc = new Distropine.Layer1.IterativeStoreContext(layer.layer1, true, dirrefNotifyStore);
                    isc.Start();
                }
            }
            else
            {
                log.Info("Calling comment's store procedure against local LHT.");
                cmtenv.StoreMyself(layer.lht);
            }
        }
        #endregion

        #region TestValidity
        public override Validity TestValidity()
        {
            return base.TestValidity();
        }
        #endregion

        public override string ToString()
        {
            return string.Format("{0} [{1}]", GetType().Name, Value);
        }
    }
}
