/*
 * Formats a sequence as bracketed items inside braces, e.g. {[1][2]}; an empty sequence gives {}
 * and null gives an empty string.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Distropine
{
	public static class Extensions
	{
		public static string ToListString<T>(this IEnumerable<T> lst)
		{
			if (lst == null) return "";

			StringBuilder sb = lst.Aggregate(new StringBuilder("{"), delegate(StringBuilder acc, T item){ return acc.AppendFormat("[{0}]", item); });
			sb.Append("}");
			return sb.ToString();
		}
	}
}
