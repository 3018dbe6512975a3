/*
 * Lists the data item types, split into those carried signed and those carried unsigned, and
 * derives the envelope types from the same two lists. Adding an item type to a list therefore also
 * adds its envelope.
 */
using System.Collections.Generic;
using System.Linq;

namespace Distropine
{
	public static class DataItemKnownTypes
	{
		public static IEnumerable<System.Type> GetKnownSignableDis()
		{
			return new System.Type[]{
				typeof(Comment), typeof(MOTD), typeof(IdentityCard)
			};
		}

		public static IEnumerable<System.Type> GetKnownUnsignableDis()
		{
			return new System.Type[] { typeof(DirectoryRef) };
		}

		public static IEnumerable<System.Type> GetKnownDataItems()
		{
			List<System.Type> lst = new List<System.Type>();
			lst.AddRange(GetKnownSignableDis());
			lst.AddRange(GetKnownUnsignableDis());
			return lst;
		}

		public static IEnumerable<System.Type> GetKnownEnvelopes()
		{
			List<System.Type> lst = new List<System.Type>();
			// Each signable type closes SignedEnvelope<>, giving for example
			// SignedEnvelope<Comment>; each unsignable type closes UnsignedEnvelope<>.
			lst.AddRange(Utility.GetGenericCombinations(typeof(SignedEnvelope<>), GetKnownSignableDis().ToArray()));
			lst.AddRange(Utility.GetGenericCombinations(typeof(UnsignedEnvelope<>), GetKnownUnsignableDis().ToArray()));
			return lst;
		}
	}
}
