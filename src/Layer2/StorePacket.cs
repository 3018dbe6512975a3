/*
 * Defines the Layer2 store payloads: an abstract base that checks its wrapped data item envelope
 * and exposes its key, and a replication variant. The base's GetKnownTypes joins the envelope
 * types with the three store subtypes for DataContractSerializer. ReplicateStorePacket adds a
 * check that the item may be replicated, and when it responds it stores the item only if the
 * sender lies within the key's diameter in this node's buckets.
 */
using System;
using System.Runtime.Serialization;
using Distropine.Layer0;
using Distropine.Layer2;
using System.Collections.Generic;
using System.Linq;

namespace Distropine.Layer2
{
    [DataContract]
    [KnownType("GetKnownTypes")]
    public abstract class StorePacket
    {
        /// <summary>
        /// Reads through Value and then Content, so it throws when either is null; test validity
        /// before using it.
        /// </summary>
        public DhtAddress Key { get { return Value.Content.Key; } }

        protected abstract IDataItemEnvelope<DataItem> Value { get; }

        public virtual Validity TestValidity()
        {
            if (Value == null) return Validity.MissingData();
            return Value.TestValidity();
        }

        public abstract void Respond(Layer layer, Contact sender);

        public static IEnumerable<Type> GetKnownTypes()
        {
            // Envelope types come first, then the collection initializer appends the three store
            // subtypes.
            var list = new List<Type>(DataItemKnownTypes.GetKnownEnvelopes())
            {
                typeof (PublishStorePacket),
                typeof (NotifyStorePacket),
                typeof (ReplicateStorePacket)
            };
            return list;
        }
    }

    [DataContract]
    public class ReplicateStorePacket : StorePacket
    {
        [DataMember]
        private readonly IDataItemEnvelope<DataItem> value;

        protected override IDataItemEnvelope<DataItem> Value { get { return value; } }

        public ReplicateStorePacket(IDataItemEnvelope<DataItem> value)
        {
            this.value = value;
        }

        public override Validity TestValidity()
        {
            try
            {
                // The base check runs first, so Value is known to be non-null before Content is
                // read; any exception, such as a null Content, becomes an error Validity instead
                // of escaping.
                var val = base.TestValidity();
                if (!val.IsValid) return val;

                if (!Value.Content.IsReplicable)
                {
                    return Validity.Error("Replicated dataitem is not replicable.");
                }
                return Validity.Okey;
            }
            catch(Exception e)
            {
                return Validity.Error("Unexpected error when testing validity. Exception: [{0}].", e);
            }
        }
        

        public override void Respond(Layer layer, Contact sender)
        {
            if (layer == null || sender == null) throw new ArgumentNullException();

            var log = new MyLogger(2, layer.myContact,String.Format("{0}/Respond([{1}])",GetType().Name,Value));            
            DhtAddress key = this.Value.Content.Key;
            // Only a sender that the buckets place within the key's diameter may push a replica;
            // otherwise a warning is logged and nothing is stored.
            bool isSenderACloser = layer.layer1.buckets.IsNodeInKeyDiameter(key, sender.NodeId);
            if (isSenderACloser == false)
            {
                log.Warning("This replication store does not come from a node close enough to dataitem's key.");
                return;
            }
            // The envelope stores itself into the layer's lht.
            value.StoreMyself(layer.lht);
        }

        public override String ToString()
        {
            return String.Format("{0} [{1}]", GetType().Name, this.Value);
           
        }

    }

}
