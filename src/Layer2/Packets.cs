using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using Distropine.Layer1;

namespace Distropine.Layer2
{
	#region RegisterUser

	
	[DataContract]
	public class RegistrationRequestPacket : MsgRequestPacket
	{
		[DataMember] private readonly Certificate cert;

		public RegistrationRequestPacket(Certificate c)
		{
			if(c==null) throw new ArgumentNullException();
			cert=c;
		}
		/// <summary>
		/// The constructor already rejects null, so this check matters for instances built by
		/// deserialization, which skips the constructor.
		/// </summary>
		public override Validity TestValidity()
		{
			return Validity.MissingData(cert==null);
		}
		public override MsgResponsePacket Respond(Layer2.Layer layer, Contact sender)
		{
			return layer.caService.ResolveRegistration(cert);
		}
	}


	/// <summary>
	/// Abstract base class for any request received from a client.
	/// </summary>
	[DataContract, KnownType(typeof(RegistrationRequestPacket))]
	public abstract class MsgRequestPacket : IValidable
	{
		public abstract Validity TestValidity();
		public abstract MsgResponsePacket Respond(Layer layer, Contact sender);
	}

	
	[DataContract]
	public class RegistrationResp : MsgResponsePacket
	{
		public enum ResponseType { generated_new, nickname_occupied, error }
		[DataMember]
		public Certificate cert { get; private set; }
		[DataMember]
		public ResponseType type { get; private set; }

		public RegistrationResp(Certificate cert, ResponseType type)
		{
			this.cert=cert;
			this.type=type;
		}
		public override Validity TestValidity()
		{
			return Validity.Okey;
		}
		public override string ToString()
		{
			return string.Format("{0} type=\"{1}\", cert=[{2}]", GetType().Name, type, cert);
		}
	}


	/// <summary>
	/// Abstract base class for any response packet sent back to a client.
	/// </summary>
	[DataContract, KnownType(typeof(RegistrationResp))]
	public abstract class MsgResponsePacket : IValidable
	{
		public abstract Validity TestValidity();
	}
	#endregion RegisterUser



	#region LookupPacket

	/// <summary>
	/// The known types are every LookupPacket&lt;T&gt; built from the known data item types, plus
	/// LookupCommentsCondition, so the serializer can resolve the concrete request type.
	/// </summary>
	[DataContract, KnownType("GetKnownTypes")]
	public abstract class LookupPacket : IValidable
	{
		public abstract Validity TestValidity();

		/// <summary>
		/// Returns the matching items, or null if nothing was found.
		/// </summary>
		public abstract IDataItemEnvelope<DataItem>[] Respond(Layer2.Layer layer2);

		public static IEnumerable<Type> GetKnownTypes() {
			Type[] knownItemsType=DataItemKnownTypes.GetKnownDataItems().ToArray();
			var combinations=Utility.GetGenericCombinations(typeof(LookupPacket<>), knownItemsType);
			var comb=new List<Type>(combinations);
			comb.Add(typeof(LookupCommentsCondition));
			return comb;
		}
	}

	/// <summary>
	/// For given DhtAddress (key) asks for all DataItems with that DhtAddress.
	/// </summary>
	/// <typeparam name="T">A data item type, must be inherited from DataItem, for a list of known item types check DataItemKnownTypes.</typeparam>
	[DataContract]
	public class LookupPacket<T> : LookupPacket where T : DataItem
	{
		[DataMember]
		protected readonly DhtAddress key;
		[DataMember]
		protected readonly int maxCount;
		/// <summary>
		/// The upper limit for maxCount; the constructor lowers larger values to it, and
		/// TestValidity rejects them on packets that were received.
		/// </summary>
		public const int maxItemsPerRequest=100;

		public DhtAddress Key
		{
			get { return key; }
		}
		public int MaxCount
		{
			get { return maxCount; }
		}

		/// <summary>
		/// Constructor. Creates request for given key.
		/// </summary>
		public LookupPacket(DhtAddress key, int maxCount=1)
		{
			// A value of 0 or less throws, while a value above the limit is lowered, so 250
			// becomes 100.
			if(maxCount<1) throw new ArgumentException();
			if(maxCount>maxItemsPerRequest) maxCount=maxItemsPerRequest;
			this.maxCount=maxCount;
			this.key=key;
		}


		public override Validity TestValidity()
		{
			if(maxCount<1 || maxCount>maxItemsPerRequest)
				return Validity.Error("Invalid {0}. Reason: [MaxCount value out of range].", GetType().Name);
			return Validity.Okey;
		}//end TestValidity

		public override IDataItemEnvelope<DataItem>[] Respond(Layer layer2)
		{
			if(layer2==null) throw new ArgumentNullException();

			// pre debugovanie a logovanie:
			var log=new MyLogger(2, layer2.myContact, string.Format("Lookup{0}({1})\\Respond", typeof(T).Name, key));
			log.Info("Responding.");
			IDataItemEnvelope<T>[] resultList;

			// A single item is fetched with Select1 without sorting; this returns null or one
			// envelope.
			if(maxCount==1) {
				var lhtRes=layer2.lht.Select1<T>(key, selectSortOption: LHT.SelectSortOption.unsorted);
				resultList= lhtRes==null ? null : new IDataItemEnvelope<T>[]{lhtRes};
			}
			else {
				resultList=layer2.lht.Select<T>(key, maxCount);
			}
			

			if(resultList==null || resultList.Length==0) {
				log.Info("No matching items found in LHT, returning null.");
				return null;
			}
			else {
				log.Info("Returning {0} dataitems: {1}.", resultList.Length, resultList.ToListString());
				return resultList;
			}
		}//end Respond
		public override string ToString()
		{
			return string.Format("LookupPacket<{0}>(?) key=({1}), maxCount=({2})", typeof(T).Name, key, maxCount);
		}
	}//end class LookupPacket<T>



	/// <summary>
	/// Asks for comments with the given thread key, limited to those not newer than dateMaxTreshold.
	/// </summary>
	[DataContract]
	public class LookupCommentsCondition : LookupPacket<Comment>
	{
		[DataMember]
		public DateTime dateMaxTreshold { get; private set; }
		/// <summary>
		/// Constructor. Creates request for given key.
		/// </summary>
		public LookupCommentsCondition(MyUrl url, DateTime dateMaxTreshold=default(DateTime), int maxCount=maxItemsPerRequest)
			: base(url.ThreadKey, maxCount)
		{
			// The default date means no limit, which is stored as DateTime.MaxValue so every
			// comment passes the date filter.
			this.dateMaxTreshold=dateMaxTreshold==default(DateTime) ? DateTime.MaxValue : dateMaxTreshold;
		}
		public LookupCommentsCondition(DhtAddress key, DateTime dateMaxTreshold=default(DateTime), int maxCount=maxItemsPerRequest)
			: base(key, maxCount)
		{
			this.dateMaxTreshold=dateMaxTreshold==default(DateTime) ? DateTime.MaxValue : dateMaxTreshold;
		}

		
		public override IDataItemEnvelope<DataItem>[] Respond(Layer layer2)
		{
			if(layer2==null) throw new ArgumentNullException();
			// pre debugovanie a logovanie
			MyLogger log=new MyLogger(2, layer2.myContact, string.Format("{0}({1})/Respond", this.GetType().Name, key));
			log.Info("Responding.");

			var resultList=layer2.lht.Select<Comment>(key, maxCount, 0, dateMaxTreshold);


			// zvysok bude rovnakej formy ako hore
			if(resultList.Length==0) {
				log.Info("No matching dataitem found for this url, returning null.");
				return null;
			}
			else {
				log.Info("Returning result set of {0} dataitems: {1}.", resultList.Length, resultList.ToListString());
				return resultList;
			}
		}//end Respond
		public override string ToString()
		{
			return string.Format("LookupCommentsCondition(?) key=({0}), maxCount=({1}), olderThan=\"{2}\"", key, maxCount, dateMaxTreshold);
		}
	}//end class LookupCommentsCondition

	#endregion LookupPacket
	//end namespace Distropine.Layer2
}
