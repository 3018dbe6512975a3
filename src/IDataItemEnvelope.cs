/*
 * A validable wrapper that exposes a data item and can store itself into an LHT.
 */
using Distropine.Layer2;

namespace Distropine {
    public interface IDataItemEnvelope<out T> : IValidable where T : DataItem {
        T Content { get; }
        void StoreMyself(LHT lht);
    }
}
