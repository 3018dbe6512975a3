using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace Distropine
{
	[DataContract]
	public struct MyUrl : IValidable
	{
		#region Static structures, constant and regular expressions.
		private const string default_schema = "http";
		/// <summary>
		/// Schema may also be null, meaning unspecified; AsLink then falls back to http.
		/// </summary>
		private static HashSet<string> allowed_schemas = new HashSet<string>() { default_schema, "https", "ftp", "ftps", "snmp", "dns", "skype", "distropine" };
		public class UrlException : Exception
		{
			public UrlException() : base("This URL is not commentable.") { }
		}

		private static Regex domainRex = new Regex(@"([a-z0-9]([-a-z0-9]*[a-z0-9])?\.)*", RegexOptions.Singleline);
		private static Regex pathRex = new Regex(@"(\/\w+)*\/([-\w.]+[^#?\s]*)?", RegexOptions.Singleline);
		#endregion

		#region Who lives within this struct.
		[DataMember]
		private readonly string schema;
		[DataMember]
		private readonly string domain;
		[DataMember]
		private readonly string path;
		[DataMember]
		private readonly string query;
		#endregion

		public MyUrl(string strurl)
		{
			if (strurl == null)
				throw new ArgumentNullException();

			Uri uri;
			try
			{
				bool schemaPresent = Regex.IsMatch(strurl, @"^.+://");
				if (!schemaPresent)
					strurl = "http://" + strurl;
				uri = new Uri(strurl); // ex. if url schema is not valid
			}
			catch (Exception e)
			{
				// Any failure to build the Uri surfaces as ArgumentException.
				throw new ArgumentException("This is not URL.", e);
			}
			try
			{
				// Rejects IP-address and other non-DNS hosts.
				if (uri.HostNameType != UriHostNameType.Dns)
					throw new ArgumentException("URL does not contain DNS hostname.");
				if (uri.IsLoopback || uri.IsFile || uri.IsUnc || !uri.IsAbsoluteUri)
					throw new ArgumentException("URL is local, relative, file or UNC.");

				this.schema = uri.Scheme.ToLowerInvariant().Trim();
				this.domain = uri.Host.ToLowerInvariant().Trim();
				// Uri reports "/" as the path of a bare host, so URLs built from a string always
				// carry a path and never become domain identifiers. Query is an empty string, not
				// null, when absent.
				this.path = uri.AbsolutePath.Trim();
				this.query = uri.Query.Trim();

				Validity validity = TestValidity();
				if (!validity.IsValid)
					throw new ArgumentException(validity.Msg);
			}
			catch
			{
				throw new MyUrl.UrlException();
			}
		}
		/// <summary>
		/// Empty schema, path or query becomes null. Validation failures throw ArgumentException
		/// here, not UrlException. An empty domain is accepted and stands for the root that Parent
		/// reaches last.
		/// </summary>
		public MyUrl(string schema, string domain, string path, string query = null)
		{
			if (domain == null)
				throw new ArgumentNullException();

			this.schema = (schema == "") ? null : schema;
			this.domain = domain;
			this.path = (path == "") ? null : path;
			this.query = (query == "") ? null : query;

			Validity validity = TestValidity();
			if (!validity.IsValid)
				throw new ArgumentException(validity.Msg);
		}

		public Validity TestValidity()
		{
			if (schema != null)
			{
				if (!allowed_schemas.Contains(schema))
					return Validity.Error("Not allowed URL schema.");
			}
			if (domain == null)
				return Validity.Error("Missing domain data.");

			var url = ToString();
			// Length is measured on ToString output, so schema and query count toward the limit.
			if (url.Length > Consts.MaxUrlLength)
				return Validity.Error("URL too long.");
			if (domain != domain.ToLowerInvariant().Trim())
				return Validity.Error("Domain must be lowercase.");
			bool valid = domainRex.IsMatch(domain);
			if (!valid)
				return Validity.Error("Invalid domain name.");
			if (path != null)
			{
				valid = pathRex.IsMatch(path);
				if (!valid)
					return Validity.Error("Invalid path.");
			}
			// Example: domain "com" (level 1) with path "/x" is rejected, while "com" alone is a
			// valid domain identifier.
			if (DomainLevel < 2 && path != null)
				return Validity.Error("URLs where domain has level 0 or 1 are not allowed to contain path.");
			// A query without a path would turn a domain identifier into something that is neither
			// a domain nor a thread.
			if (path == null && query != null)
				return Validity.Error("Query found in domainID URL.");

			return Validity.Okey;
		}

		public string Schema { get { return schema; } }
		/// <summary Name="StrDomain">
		/// String value of the domain.
		/// </summary>
		/// <seealso cref="DomainKey"/>
		public string StrDomain { get { return domain; } }
		public string Path { get { return path; } }
		public string Query { get { return query; } }

		public bool IsDomainId { get { return path == null; } }
		public int DomainLevel { get { string d = StrDomainNormal; return (string.IsNullOrEmpty(d)) ? 0 : d.Count(ch => ch == '.') + 1; } }
		public MyUrl Parent
		{
			get
			{
				if (path != null)
				{
					return new MyUrl(null, StrDomainNormal, null);
				}
				else
				{
					var strOldD = StrDomainNormal;
					if (strOldD == "")
						throw new InvalidOperationException("Parent domain does not exist.");
					int firstDot = strOldD.IndexOf('.');
					if (firstDot == -1)
						return new MyUrl(null, "", null);

					var strNewD = strOldD.Substring(firstDot + 1);
					return new MyUrl(null, strNewD, null);
				}
			}
		}
		public MyUrl AsDomain { get { return new MyUrl(null, domain, null, null); } }
		public MyUrl AsThread
		{
			get
			{
				if (path == null)
					throw new InvalidOperationException("This is a domain identifier which does not contain path.");
				return new MyUrl(null, domain, path, null);
			}
		}
		public string AsLink
		{
			get
			{
				var strSchema = schema ?? MyUrl.default_schema;
				var strPath = path ?? "/";
				return new MyUrl(strSchema, domain, strPath, query).ToString();
			}
		}

		private string StrDomainNormal { get { if (domain.StartsWith("www.")) { var new_domain = domain.Substring(4); return new_domain; } else return domain; } }

		/// <summary>
		/// Get key in DHT for this domain.
		/// </summary>
		public DhtAddress DomainKey { get { return CommonCrypto.HashString(this.StrDomainNormal); } }
		public DhtAddress ThreadKey
		{
			get
			{
				if (path == null)
					throw new InvalidOperationException("This is a domain identifier which does not contain path.");
				return CommonCrypto.HashString(this.StrDomainNormal + path);
			}
		}

		/// <summary>
		/// Get string representation of this struct. 
		/// </summary>
		/// <remarks>
		/// Returned string is a valid textual representation of url.
		/// </remarks>
		public override string ToString()
		{
			// The schema separator is written only when a schema is set; parts that are null are
			// skipped.
			StringBuilder sb = new StringBuilder();

			if (schema != null)
				sb.AppendFormat("{0}://", schema);
			sb.Append(domain);
			if (path != null)
				sb.Append(path);
			if (query != null)
				sb.Append(query);

			return sb.ToString();
		}

		// Operators and object equality.
		public static bool operator ==(MyUrl op1, MyUrl op2)
		{
			// Compares only the normalized domain and the path, matching Equals and GetHashCode,
			// so URLs that differ in schema or query are equal.
			return op1.StrDomainNormal == op2.StrDomainNormal
				&& op1.path == op2.path;
		}
		public static bool operator !=(MyUrl op1, MyUrl op2)
		{
			return op1.StrDomainNormal != op2.StrDomainNormal
				|| op1.path != op2.path;
		}
		public override bool Equals(object obj)
		{
			if (!(obj is MyUrl))
				return false;

			var url = (MyUrl)obj;
			return this.StrDomainNormal == url.StrDomainNormal && this.path == url.path;
		}
		public override int GetHashCode()
		{
			// XOR of the domain and path hashes; a null path contributes 0, so a domain identifier
			// hashes like its domain string.
			return this.StrDomainNormal.GetHashCode() ^ ((this.path == null) ? 0 : path.GetHashCode());
		}
	}
}
