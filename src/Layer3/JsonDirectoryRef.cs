/*
 * Holds one directory entry, a domain or thread under a url, in a form Json.NET can serialize; the
 * lookup flags both start false.
 */
using Distropine.Layer0;
using Distropine.Layer1;
using Distropine.Layer2;
using Newtonsoft.Json;
using System;
using System.IO;

namespace Distropine.Layer3
{
    public class JsonDirectoryRef : JsonDataItem
    {
        /// <summary>
        /// Kept out of JSON; the string fields carry what is shown.
        /// </summary>
        [JsonIgnore]
        public readonly MyUrl childUrl;
        public readonly string linkurl;
        public readonly string showurl;
        public readonly string type;

        public JsonDirectoryRef[] children;
        public bool isLookuped;
        public bool isInProgress;

        public JsonDirectoryRef(MyUrl url)
        {
            // Domain ids become DOMAIN and show the domain string; all others become THREAD and
            // show the path.
            type = url.IsDomainId ? "DOMAIN" : "THREAD";
            childUrl = url;
            isInProgress = false;
            isLookuped = false;
            // A url at domain level 1 or below gets no link; for example level 1 leaves linkurl
            // null.
            linkurl = url.DomainLevel > 1 ? url.AsLink : null;
            showurl = url.IsDomainId ? url.StrDomain : url.Path;
        }

        public override string ToString()
        {
            // children is null until a lookup has filled it.
            return String.Format("{0} showUrl=\"{1}\", type=({2}) children:{3}", GetType().Name, showurl, type, children == null ? 0 : children.Length);
        }

    }
}
