using System;
using System.Runtime.Serialization;
using Distropine.Layer0;
using Distropine.Layer1;

namespace Distropine.Layer2
{
    /// <summary>
    /// A store packet containing a DirectoryRef for notifition purposes. Response to the packet is not going to be sent.
    /// </summary> 
    [DataContract]
    public class NotifyStorePacket : StorePacket
    {
        [DataMember]
        readonly IDataItemEnvelope<DirectoryRef> threadRef;

        protected override IDataItemEnvelope<DataItem> Value
        {
            get { return threadRef; }
        }


        public NotifyStorePacket(IDataItemEnvelope<DirectoryRef> threadRef)
        {
            this.threadRef = threadRef;
        }

        /// <summary>
        /// For this packet we do not respond. If the directory reference is not stored yet, it is stored
        /// and the parent directory may get notified as well.
        /// </summary>
        public override void Respond(Layer layer, Contact sender)
        {
            // Only a directory reference not yet stored triggers a store and upward notification,
            // so repeated notifications end here and do not spread again.
            if (layer == null || sender == null)
                throw new ArgumentNullException();
            var dirRef = threadRef.Content;
            IDataItemEnvelope<DirectoryRef> found = layer.lht.Select1<DirectoryRef>(dirRef.Key, dirRef.InnerKey);
            if (found == null)
            {
                var log = new MyLogger(2, layer.myContact, String.Format("{0}/Respond([{1}])", GetType().Name, Value));

                // This notification is new! => Also notify about a potential domain/directory
                try {
                    // A failure notifying the parent is logged and swallowed, so the local
                    // reference is still stored.
                    ConsiderUpperDirNotification(layer, dirRef.ParentUrl, dirRef.ValidTo);
                } catch(Exception ex){
                    log.WarningException("Error when considering/performing upper dir notification. Current directory referention: [{0}].", ex, dirRef);
                }

                log.Info("Storing DirectoryRef...");
                threadRef.StoreMyself(layer.lht);
            }
        }

        private void ConsiderUpperDirNotification(Layer layer, MyUrl myDirectoryUrl, DateTime newestChildExpiration)
        {
            // Level 0 has no parent directory, so the upward chain stops there.
            bool hasUpper = myDirectoryUrl.DomainLevel > 0;
            if (!hasUpper)
                return; // There is nothing to notify about => return

            LHT lht = layer.lht;
            var renewedDirRef = lht.Select1<DirectoryRef>(myDirectoryUrl.DomainKey, 0L, LHT.SelectSortOption.revsorted);
            int upperLevel = myDirectoryUrl.Parent.DomainLevel;

            // The parent is renotified only when nothing is stored for it, or this child outlives
            // the stored reference by at least the reserve for the parent's level. Small
            // extensions are absorbed, which keeps notifications from flooding up the tree.
            bool notifyNeeded = (renewedDirRef == null || newestChildExpiration >= renewedDirRef.Content.ValidTo + DirectoryRef.ExpirationReserve(upperLevel));

            if (notifyNeeded)
            {
                // An unsigned reference for this directory, expiring with the newest child, is
                // sent iteratively to the nodes closest to its key.
                var fakeExpiredDirRef = new DirectoryRef(myDirectoryUrl, newestChildExpiration, layer.myContact.NodeId);
                var fakeUnsigned = new UnsignedEnvelope<DirectoryRef>(fakeExpiredDirRef);
                var fakeNotifyPacket = new NotifyStorePacket(fakeUnsigned);
                var iterativeStore = new IterativeStoreContext(layer.layer1, storeLocally: true, storePackets: new StorePacket[] { fakeNotifyPacket });
                iterativeStore.Start();
            }
        }

        public override string ToString()
        {
            return String.Format("{0} [{1}]", GetType().Name, threadRef);
        }
    }
}
