using System;
using System.Collections.Generic;
using System.Linq;

namespace Distropine.Layer1 {
	public class Buckets {
		public Layer1.Layer layer1;

		MyLogger log;

		Bucket[] buckets;

		public event Action<Contact> OnNewContactInBucket;

		public Buckets(Layer1.Layer layer1) {
			this.layer1 = layer1;

			log = new MyLogger(1m, layer1.myContact, GetType());

			buckets = new Bucket[160];
			for (int i = 0; i < buckets.Length; i++)
				buckets[i] = new Bucket(this, i);
		}


		/// <summary>
		/// Number of contacts in a bucket.
		/// </summary>
		/// <param name="i">Num of bucket (159 is nearest to us, 0 is totally unrelated)</param>
		/// <returns></returns>
		public int this[int i] {
			get {
				Bucket b = buckets[i];
				b.Locker.EnterReadLock();
				try {
					return b.Count;
				} finally {
					b.Locker.ExitReadLock();
				}
			}
		}


		public void ThisIsAlive(Contact c) {
			if (c == null)
				throw new ArgumentNullException();
			// Our own id is never placed in a bucket; GetDist of an id with itself would not name
			// a meaningful bucket.
			if (c.NodeId == layer1.myContact.NodeId)
				return;

			int num = DhtAddress.GetDist(layer1.myContact.NodeId, c.NodeId);

			Bucket b = buckets[num];
			b.Locker.EnterWriteLock();
			bool found;
			try {
				found = b.AddContact(c);
			} finally {
				b.Locker.ExitWriteLock();
			}

			// The event is raised outside the write lock and asynchronously, so handlers cannot
			// block or re-enter this bucket while it is locked.
			if (found)
				MyAction.RunAsync(OnNewContactInBucket, c);
		}

		public void ThisIsDead(Contact c) {
			if (c == null)
				throw new ArgumentNullException();
			log.Info("ThisIsDead({0})", c);
			if (c.NodeId == layer1.myContact.NodeId)
				return;

			int num = DhtAddress.GetDist(layer1.myContact.NodeId, c.NodeId);

			Bucket b = buckets[num];
			b.Locker.EnterWriteLock();
			try {
				b.RemoveContact(c);
			} finally {
				b.Locker.ExitWriteLock();
			}
		}


		/// <summary>
		/// Finds contacts, close to centralId, sorted by closeness, not checking if they are alive.
		/// </summary>
		/// <param name="centralId"></param>
		/// <param name="maxLength">k by default.</param>
		/// <returns></returns>
		public IEnumerable<Contact> GetNearIds(DhtAddress centralId, int maxLength = 0) {
			if (maxLength <= 0) // sane default: k
				maxLength = Consts.k;

			// we have the same 'number' for all the XOR distances. we have it from bucket 0. rotating buckets we also rotate XORs dists obtained.

			// comparer (comparing distances)
			DhtAddress.Comparer comparer = new DhtAddress.Comparer(centralId);

			int num = DhtAddress.GetDist(layer1.myContact.NodeId, centralId);

			// result
			List<Contact> sortedContacts = new List<Contact>(maxLength);

			// first we need to get maxLength contacts from the entire bucket list
			for (int bi = 0; bi < 160; bi++) {
				// Buckets are visited starting at the one the key falls into and wrapping modulo
				// 160, so with num 158 the order is 158, 159, 0, 1, and so on up to 157.
				Bucket currentBucket = buckets[(num + bi) % 160];
				IEnumerable<Contact> nearFromBucket;
				// When the remaining room is at least the bucket size the whole bucket is taken
				// unsorted; otherwise only the closest contacts to centralId that still fit are
				// taken, ordered by the comparer.
				if (maxLength - sortedContacts.Count >= currentBucket.Count) {
					nearFromBucket = currentBucket.AsEnumerable();
				} else {
					nearFromBucket = currentBucket.AsEnumerable().OrderBy(c => c.NodeId, comparer).Take(maxLength - sortedContacts.Count);
				}

				// The enumerations above are deferred, so the bucket is actually read here under
				// the read lock; the Count checked above is read without the lock and can be
				// stale.
				currentBucket.Locker.EnterReadLock();
				try {
					sortedContacts.AddRange(nearFromBucket);
				} finally {
					currentBucket.Locker.ExitReadLock();
				}
				// The result is only as ordered as the buckets were visited; contacts from one
				// whole bucket are appended unsorted.
				if (sortedContacts.Count >= maxLength) {
					break;
				}
			}

			return sortedContacts;
		}

		/// <summary>
		/// Checks if a node with the specifid NodeID would be within the k (by default) closest contacts.
		/// </summary>
		/// <param name="centralKey"></param>
		/// <param name="nodeId">You can skip, then local NodeID is used.</param>
		/// <param name="diameterSize">K by default.</param>
		/// <param name="except">Addresses not participating the the 'closeness comparison'. Such addresses e.g. are not alive.</param>
		/// <returns></returns>
		public bool IsNodeInKeyDiameter(DhtAddress centralKey, DhtAddress nodeId = default(DhtAddress), int diameterSize = 0, params DhtAddress[] except) {
			if (diameterSize <= 0) // sane default: k
				diameterSize = Consts.k;

			// if nodeId is default, then we assume local NodeId
			if (nodeId == default(DhtAddress))
				nodeId = layer1.myContact.NodeId;

			// the k around the key (among which nodeId must not add lonely)
			DhtAddress[] nearNodes = GetNearIds(centralKey, diameterSize).Select(c => c.NodeId).Except(except).Where(nearNode => nearNode != nodeId).ToArray();

			// if there are < k nodes, then we're accepting everything, otherwise we accept only what fits into the k
			return nearNodes.Length < diameterSize || nearNodes.Any(nearNode => centralKey.CompareDists(nearNode, nodeId) == 1);
		}

		/// <summary>
		/// Checks if there is no other contact which is closer to the id than our suggestion.
		/// </summary>
		/// <param name="centralId">
		/// We check for my contact only.
		/// Signature excludes id, because in a sense we have lower capability than the other nodes: our bucket lists are smaller.
		/// </param>
		/// <param name="closestCandidate"></param>
		/// <returns></returns>
		public bool IsNodeClosest(DhtAddress centralId, DhtAddress closestCandidate, params DhtAddress[] except) {
			// ok, we are close to id. is there a contact who is closer?

			// which bucket did the id hit?
			int num = DhtAddress.GetDist(layer1.myContact.NodeId, centralId);

			// search the bucket by hand
			Bucket b = buckets[num];
			b.Locker.EnterReadLock();
			try {
				// check if we are the closest (we only have to check this bucket)
				return b.AsEnumerable().Select(c => c.NodeId).Except(except).All(fromBucket => centralId.CompareDists(fromBucket, closestCandidate) == 1);
			} finally {
				b.Locker.ExitReadLock();
			}
		}

		/// <summary>
		/// Contacts to use in next lookup request's step.
		/// </summary>
		/// <param name="alpha"></param>
		/// <param name="findId"></param>
		/// <returns></returns>
		public IEnumerable<Contact> ForLookup(int alpha, DhtAddress findId) {
			// A zero or negative alpha would ask for no contacts at all.
			if (alpha <= 0)
				throw new ArgumentException();

			List<Contact> res = new List<Contact>(alpha);

			// we have the same 'number' for all the XOR distances. we have it from bucket 0. rotating buckets we also rotate XORs dists obtained.
			int num = DhtAddress.GetDist(layer1.myContact.NodeId, findId);

			// we've put findId here before
			{
				Bucket b = buckets[num];
				b.Locker.EnterReadLock();
				try {
					b.LastFromBucket(res, alpha);
				} finally {
					b.Locker.ExitReadLock();
				}
			}


			// popping contacts below
			int down = num;
			// Buckets below num are taken first, then those above, until alpha contacts are
			// collected or bucket 0 and bucket 159 are reached.
			while (res.Count < alpha && down > 0) {
				Bucket b = buckets[--down];

				b.Locker.EnterReadLock();
				try {
					b.LastFromBucket(res, alpha - res.Count);
				} finally {
					b.Locker.ExitReadLock();
				}
			}


			// popping contacts above
			int up = num;
			while (res.Count < alpha && up < 159) {
				Bucket b = buckets[++up];

				b.Locker.EnterReadLock();
				try {
					b.LastFromBucket(res, alpha - res.Count);
				} finally {
					b.Locker.ExitReadLock();
				}
			}

			// Too few known contacts triggers a background bootstrap; the short list is still
			// returned to the caller.
			if (res.Count < alpha) {
				log.Info("ForLookup: Cannot collect enough contacts. Trying to run bootstrap.");
				MyAction.RunAsync(new Action(layer1.Bootstrap)); // re-bootstrap for 'more than keyDiameter'
			}

			return res;
		}

		/// <summary>
		/// Returns contact and replacement lists for given bucket. For debugging/GUI purposes.
		/// </summary>
		/// <param name="id">Number of bucket from 0 (totally unrelated) to 159 (nearest).</param>
		/// <returns></returns>
		public Tuple<Contact[], Contact[]> BucketsForListing(int id) {
			// Only 160 buckets exist, numbered 0 to 159.
			if (id < 0 || id > 159)
				throw new ArgumentException();

			Bucket b = buckets[id];
			b.Locker.EnterReadLock();
			try {
				Contact[] cts = b.AsEnumerable().ToArray();

				Contact[] repl = b.GetReplacementCache();

				return new Tuple<Contact[], Contact[]>(cts, repl);
			} finally {
				b.Locker.ExitReadLock();
			}
		}
	}
}
