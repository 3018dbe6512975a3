/*
 * Abstract base for items stored in the DHT. The constructor records the creating peer and the UTC
 * publish time, and both are serialized through DataContract. Subclasses supply the key, the inner
 * key, validity, expiry, version and replicability. The Key and InnerKey getters compute those
 * values lazily and cache them. Static helpers validate and hash nicknames.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Distropine
{
	#region Reflection
	/// <summary>
	/// DataContractSerializer calls the named static method, GetKnownTypes, to learn which derived
	/// types it may meet when it deserializes a DataItem.
	/// </summary>
	[KnownType("GetKnownTypes")]
	[DataContract]
	public abstract class DataItem : IValidable
	{
		[DataMember]
		private readonly DhtAddress creatorPeer;
		[DataMember]
		private readonly DateTime publishDate;

		public abstract Validity TestValidity();
		public abstract DateTime ValidTo { get; }
		public abstract long Version { get; }
		public abstract bool IsReplicable { get; }

		protected abstract DhtAddress GetKey();
		protected abstract long GetInnerKey();

		public static IEnumerable<Type> GetKnownTypes()
		{
			return DataItemKnownTypes.GetKnownDataItems();
		}
		
		/// <summary>
		/// Accepts 2 to MaxNickLength characters. After lowercasing, each character must be a-z,
		/// 0-9 or one of the characters in the literal set. Example: "Ab_1" becomes "ab_1", which
		/// passes; "a" and null fail the length test.
		/// </summary>
		public static bool IsValidNickname(string nickname)
		{
			if (nickname == null || nickname.Length < 2 || nickname.Length > Consts.MaxNickLength)
				return false;

			nickname = nickname.ToLower();
			for (int i = 0; i < nickname.Length; ++i)
			{
				char ch = nickname[i];
				if (!((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || "_. |".IndexOf(ch) >= 0))
					return false;
			}

			return true;
		}
		/// <summary>
		/// Lowercases before hashing, so "Bob" and "bob" map to the same DhtAddress. A null
		/// nickname fails at ToLower.
		/// </summary>
		public static DhtAddress HashNickname(string nickname)
		{
			string nnFormatted = "distropine://users/" + nickname.ToLower();
			return CommonCrypto.HashString(nnFormatted);
		}
		#endregion

		/// <summary>
		/// These caches are not part of the serialized form; they only hold values already computed
		/// by GetKey and GetInnerKey.
		/// </summary>
		[NonSerialized][IgnoreDataMember]
		private DhtAddress key_ = DhtAddress.zero;
		[NonSerialized][IgnoreDataMember]
		private long innerKey_ = 0;

		public DataItem(DhtAddress creatorPeer)
		{
			this.creatorPeer = creatorPeer;
			this.publishDate = DateTime.UtcNow;
		}

		public DhtAddress CreatorPeer { get { return creatorPeer; } }
		public DateTime PublishDate { get { return publishDate; } }

		/// <summary>
		/// Computed on first access and cached in key_. The field's initial value means "not
		/// computed yet", so GetKey runs again whenever it returns that same value.
		/// </summary>
		public DhtAddress Key { get { return (key_ != DhtAddress.zero) ? key_ : (key_ = GetKey()); } private set { } }
		/// <summary>
		/// Same lazy caching as Key, with 0 meaning "not computed yet". An inner key that really is
		/// 0 is recomputed on every access.
		/// </summary>
		public long InnerKey { get { return (innerKey_ != 0) ? innerKey_ : (innerKey_ = GetInnerKey()); } private set { } }
	}
}
