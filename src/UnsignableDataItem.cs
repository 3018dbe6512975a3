/*
 * Gives DataItem a base whose IsReplicable is always true; the creator peer goes to DataItem.
 */
using System.Runtime.Serialization;

using Distropine.Layer2;

namespace Distropine
{
	[DataContract]
	public abstract class UnsignableDataItem : DataItem
	{
		public UnsignableDataItem(DhtAddress creatorPeer) : base(creatorPeer)
		{ }
	
		public override bool IsReplicable
		{
			get { return true; }
		}

	}
}
