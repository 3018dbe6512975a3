/*
 * Caches directory-reference lists per domain and assembles them into a nested tree for the GUI.
 * The indexer creates an entry on first use and hooks up its refresh event. When the refresh event
 * fires, a layer-2 lookup starts; each DirectoryRef it returns is added to the entry, and the
 * finish callback is passed on. GetTree walks entries recursively under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Distropine.Layer3
{
	public class DirRefsCache : Cache
	{
		private Dictionary<DhtAddress, DirRefsCacheValue> data;
		public DirRefsCacheValue this[MyUrl url]
		{
			get
			{
				lock (locker)
				{
					DhtAddress key = url.DomainKey;
					DirRefsCacheValue res;
					if (!data.TryGetValue(key, out res))
					{
						data.Add(key, res = new DirRefsCacheValue(url));
						res.OnRefreshNeeded += WhenRefreshNeeded;
					}

					return res;
				}
			}
		}

		public DirRefsCache(Layer layer3)
			: base(layer3)
		{
			data = new Dictionary<DhtAddress, DirRefsCacheValue>();
		}
		public JsonDirectoryRef[] GetTree(DirRefsCacheValue cv)
		{
			lock (locker)
			{
				// Entries that the GUI has not requested yield no children, which also stops the
				// recursion at that level.
				if (!cv.IsGuiRequested)
					return new JsonDirectoryRef[0];
				JsonDirectoryRef[] items = cv.Select();

				// Only domain-identifier children (no path) are expanded further. Re-entering the
				// indexer and GetTree is possible because a monitor lock is re-entrant on the same
				// thread.
				IEnumerable<JsonDirectoryRef> queryParents = items.Where(jsonDirRef => jsonDirRef.childUrl.IsDomainId);
				foreach (JsonDirectoryRef item in queryParents)
				{
					DirRefsCacheValue icv = this[item.childUrl];
					item.children = GetTree(icv);
					item.isLookuped = icv.IsLookuped;
					item.isInProgress = icv.IsInProgress;
				}

				// Domains come before threads, and each group is sorted by its display URL.
				return items
					.OrderBy(item => (item.childUrl.IsDomainId) ? 0 : 1)
					.ThenBy(item => item.showurl)
					.ToArray();
			}
		}

		public override void CleanUp()
		{
		}

		private void WhenRefreshNeeded(DirRefsCacheValue sender, Action CallWhenFinished)
		{
			try
			{
				MyUrl url = sender.Url;
				Layer2.LookupThreadRefContext context = new Layer2.LookupThreadRefContext(url, layer3.layer2);
				context.OnDataItem += (dirref) => sender.Add(new JsonDirectoryRef(dirref.ChildUrl));
				// Ignores the finished context and only signals the waiting entry.
				context.OnFinished += (Layer2.LookupContext<DirectoryRef> finishedContext) => CallWhenFinished();
				context.Start(); // quick
			}
			catch
			{
				// If setting up the lookup throws, the entry still gets its finish callback before
				// the exception propagates.
				CallWhenFinished();
				throw;
			}
		}
	}
}
