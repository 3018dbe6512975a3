/*
 * Describes a replicable data item that links a parent URL's domain key to a child URL, with an
 * expiration time and this node's network id. The parent's domain key is the outer key. The inner
 * key comes from the first element of the child's domain or thread key. The item stays valid past
 * the child's expiration by a reserve that halves with each parent domain level. The constructor
 * throws if the new instance fails TestValidity.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

using Distropine.Layer2;


namespace Distropine
{	
	[DataContract]
	public sealed class DirectoryRef : UnsignableDataItem
	{
		[DataMember] private readonly MyUrl childUrl;
		[DataMember] private readonly DateTime childExpiration;
		[DataMember] private readonly DhtAddress networkId;

		public MyUrl ParentUrl
		{
			get { return childUrl.Parent; }
		}
		public MyUrl ChildUrl
		{
			get { return childUrl; }
		}
		protected override DhtAddress GetKey()
		{
			return childUrl.Parent.DomainKey;
		}

		/// <summary>
		/// Uses element 0 of DomainKey when the child URL is a domain id, otherwise element 0 of
		/// ThreadKey, returned as a long.
		/// </summary>
		protected override long GetInnerKey()
		{
			if(childUrl.IsDomainId) {
				return childUrl.DomainKey[0];
			}
			else {
				return childUrl.ThreadKey[0];
			}
		}
		public override DateTime ValidTo
		{
			get {
				// For example, a parent at level 2 adds a quarter of the base reserve to
				// childExpiration.
				int parentLevel=childUrl.Parent.DomainLevel;
				return childExpiration+ExpirationReserve(parentLevel);
			}
		}
		public override long Version
		{
			// A later childExpiration gives a larger Version.
			get { return childExpiration.Ticks; }
		}

		public override Validity TestValidity()
		{
			// The checks run in order and the first failure is returned; any exception is turned
			// into an error Validity instead of escaping.
			try {			
				Validity validUrl=childUrl.TestValidity();

				if(!validUrl.IsValid) {
					return Validity.Error("Inner URL of DirectoryRef is not valid. Reason: [{0}]", validUrl.Msg);
				}
				// An item created on a node with a different NetworkId fails here.
				if(networkId!=CommonCrypto.NetworkId) {
					return Validity.Error("Included NetworkID differs from this node's NetworkID.");
				}
				if(ValidTo<=DateTime.UtcNow) {
					return Validity.Error("This DirectoryRef has expired.");
				}
				return Validity.Okey;
			}
			catch (Exception ex) {
				return Validity.Error("Unexpected error when testing validity. Exception: [{0}].", ex);
			}
		}
		public override string ToString()
		{
			return string.Format("DirectoryRef key=({0}) child=\"{1}\", validTo=[{2}]", Key, childUrl, ValidTo);
		}

		/// <summary>
		/// DirectoryRef validity expilration shift, from original childExpiration time.
		/// </summary>
		public static TimeSpan ExpirationReserve(int domainLevel)
		{
			TimeSpan forTopLevel=Consts.BaseExpirationReserve;
			// Each level halves the reserve by a right shift: level 0 keeps the full base reserve,
			// level 1 half, level 3 an eighth.
			long result=forTopLevel.Ticks>>domainLevel;
			return TimeSpan.FromTicks(result);
		}

		/// <summary>
		/// Create a new DirectoryRef with url being the structured full URL of the asset which this leads to.
		/// </summary>
		public DirectoryRef(MyUrl url, DateTime commentValidTo, DhtAddress creatorPeer)
			: base(creatorPeer)
		{
			childUrl=url;
			childExpiration=commentValidTo;
			// The network id is stamped from this node. So the validity check below can only fail
			// on an invalid URL or on an expiration plus reserve that is already past.
			networkId=CommonCrypto.NetworkId;
			if(!TestValidity().IsValid) throw new ArgumentException("Not valid arguments.");
		}

	} // end class DirectoryRef
}// end namespace Distropine
