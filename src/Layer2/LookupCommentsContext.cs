/*
 * Provides small LookupContext subclasses that differ only in the lookup packet they send and in
 * whether lvc accepts several items from one peer. Comment, MOTD and thread-reference lookups
 * accept many items per peer. Identity-card lookups, keyed by the given nickname hash with a count
 * of 1, take one item per peer.
 */
using Distropine.Layer1;

namespace Distropine.Layer2
{
    public class LookupCommentsContext : LookupContext<Comment>
    {
        public LookupCommentsContext(LookupCommentsCondition condition, Layer layer2)
            : base(condition, layer2)
        {
            this.lvc.AllowMultipleItemsPerPeer = true;
        }
    }

    public class LookupIdcContext : LookupContext<IdentityCard>
    {
        public LookupIdcContext(DhtAddress nickhash, Layer layer2)
            : base(new LookupPacket<IdentityCard>(nickhash, 1), layer2)
        {
            this.lvc.AllowMultipleItemsPerPeer = false;
        }
    }

    public class LookupMotdContext : LookupContext<MOTD>
    {
        public LookupMotdContext(Layer layer2)
            : base(new LookupPacket<MOTD>(MOTD.MotdKey, int.MaxValue), layer2)
        {
            this.lvc.AllowMultipleItemsPerPeer = true;
        }
    }

    public class LookupThreadRefContext : LookupContext<DirectoryRef>
    {
        public LookupThreadRefContext(MyUrl forurl, Layer layer2)
            : base(new LookupPacket<DirectoryRef>(forurl.DomainKey, int.MaxValue), layer2)
        {
            this.lvc.AllowMultipleItemsPerPeer = true;
        }
    }
}
