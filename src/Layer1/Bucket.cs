using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Threading;

namespace Distropine.Layer1
{
    /// <summary>
    /// Resource is an array of Buckets objects. Each of them is ment to contain K enclosed contact objects.
    /// Ordered by The Rule.
    /// </summary>
    class Bucket
    {
        /// <summary>
        /// Single bucket only contains nodes with specific set of ID's prefixes.
        /// One big-block of buckets is Buckets class which calls Bucket's method. Buckets created when instance is created.
        /// </summary>
        public Bucket(Buckets parent, int id)
        {
            this.parent = parent;
            this.id = id;
            // count holds only real contacts; the empty head item is not counted.
            count = 0; //0 elements means 1 element in head, i.e. via function next.
            linkedHead = new BucketItem();
            replacementCache = new LinkedList<Contact>();
            locker = new ReaderWriterLockSlim();
        }

        private readonly Buckets parent; //the buckets to which the bucket belongs and uses its algorithms from, constant
        private readonly int id; //bucket id (number), constant
        private BucketItem linkedHead; //empty head item; the first real item is the least recently seen one, the last one the most recently seen.
        private LinkedList<Contact> replacementCache; //Aka SL; Only one item can have the same NodeId at a given time.
        private int count; //items in linkedHead bigger by one.

        private ReaderWriterLockSlim locker;
        public ReaderWriterLockSlim Locker { get { return locker; } }

        public int Count { get { return count; } }

        /// <summary>
        /// Copies the last (at most alpha) items to the given list. The one defined as the last in the rule.
        /// </summary>
        public void LastFromBucket(List<Contact> list, int alpha)
        {
            //set now and tail. Use the fact they are next each other. So the tail is with less then alpha in front.
            BucketItem now = linkedHead, tail = now;
            // The lead pointer starts alpha steps ahead, so when it hits the end the trailing
            // pointer is alpha items before it. For 5 items and alpha 2, the last 2 items are
            // copied. With alpha of at least count, every item is copied.
            int i = 0;
            //move now alpha times
            while (now.next != null && i < alpha)
            {
                now = now.next;
                i++;
            }
            //move the both until we reach the end of the list
            while (now.next != null)
            {
                now = now.next;
                tail = tail.next;
            }
            //move the tail till the end of the entire list
            while (now != tail)
            {
                tail = tail.next;
                var found = tail.contact;
                list.Add(found);
            }
        }

        /// <summary>
        /// Used by layer1.buckets.ThisIsAlive() method, implements PING method.
        /// Bucket implementation of the Rule and algorithm using replacement cache described at the end of 2.2.
        /// </summary>
        /// <param name="c"> must not be null</param>
        /// <returns>
        /// - false - if the new contact is enclosed in the bucket cause its bucket already contained that item, and item has been replaced but not really added
        /// - true
        /// </returns>
        public bool AddContact(Contact c)
        {
            //1. Find contact that node id is `node`
            int idInBucket;
            // LookupId returns the item before the match, so a matching contact can be unlinked in
            // place.
            BucketItem current = LookupId(linkedHead, c.NodeId, out idInBucket);
            //if it exists then remove it and add it at the end.
            if (current.next != null) //equal c, at least if NodeId are equal (rule) [POINT 2.1. in white-book]
            {
                var found = current.next;
                current.next = found.next;
                found.next = null;
                found.lastAliveCheck = DateTime.UtcNow;
                // Moves to the current end so the refreshed contact goes last, as the most
                // recently seen one.
                for (; current.next != null; current = current.next) ;
                current.next = found;
                return false;
            }
            //2. If not, check if bucket is full; if not, simply add at the end and exit(so we know the last item now, not like in 1. when we stand somewhere)
            if (idInBucket < Consts.k)
            {
                current.next = new BucketItem(c);
                count++;
                return true;
            }
            //3. Contact isn't in the bucket and the bucket is full; check out if the new contact NodeId is in the replacemen cache.
            //3.1. (POINT 2.2. in white-book term) if yes then add it to the replacement cache as the last item
            //3.2. if removed an existing item from the replacement cache then add a new item to the replacement cache as the last item
            var contained = replacementCache.Select(t => t.NodeId).Contains(c.NodeId);
            AddToReplacementCache(c);
            return contained;
        }

        ///<summary>
        /// Removes contact c from the bucket and fills the freed place with an item from the replacement cache.
        /// Used by layer1.buckets.ThisIsDead() method.
        ///</summary>
        public void RemoveContact(Contact c)
        {
            //1. Find contact that node id is `c.NodeId`
            int idInBucket;
            BucketItem current = LookupId(linkedHead, c.NodeId, out idInBucket);
            var found = current.next;
            if (found != null)
            {
                //2. Extract and remove contact from the main bucket.
                current.next = found.next;
                --count;
                //3. Extract and remove first item from the replacement cache.
                //4. Add it at the end of the main bucket.
                while (true)
                {
                    if (replacementCache.Count > 0)
                    {
                        var extr = replacementCache.First.Value;
                        replacementCache.RemoveFirst();
                        // The search starts at the current position, not the head, so a cache
                        // contact whose id already sits earlier in the bucket is not found and can
                        // be added twice.
                        current = LookupId(current, extr.NodeId, out idInBucket);
                        found = current.next;
                        if (found == null)
                        {
                            current.next = new BucketItem(extr);
                            ++count;
                            break;
                        }
                        else
                            continue;
                    }
                    else
                        break;
                }
            }
        }

        ///<summary>
        /// Applies the cache's rule in the manner described in [white-book, 2.2., end]
        ///</summary>
        private void AddToReplacementCache(Contact c)
        {
            if (c == null)
                throw new ArgumentNullException();

            //1. Search for it and remove, because the cache has to be distinct
            //(so in the new situation the newy added contact stands in front of any other it "same old" in the cache)
            var sameIdContacts = replacementCache.Where(x => x.NodeId == c.NodeId).ToArray(); //saved to mutable sequence to prevent from double enumeration of enumerable LinkedList
            // Any old copy of this id is removed first, so each NodeId appears in the cache at
            // most once.
            foreach (var e in sameIdContacts)
                replacementCache.Remove(e);
            //2. Add it
            replacementCache.AddFirst(c);
            // we want to have up to K nodes in replacement cache
            if (replacementCache.Count > Consts.k)
                replacementCache.RemoveLast();
        }

        /// <summary>
        /// Finds such item, contact of which has given NodeId and returns item before the item that
        /// we are looking for. Also sets Id number of the founded item putting it to itemId (by reference).
        /// </summary>
        private BucketItem LookupId(BucketItem itemToStart, DhtAddress id, out int itemId)
        {
            // If the id is not found, this returns the last item and itemId equals the item count.
            BucketItem temp = itemToStart;
            BucketItem current = itemToStart.next;
            itemId = 0;
            while (current != null)
            {
                // itemId is 1-based: the first real item after the start gives 1.
                itemId++;
                if (current.contact.NodeId == id)
                {
                    break;
                }
                else
                {
                    temp = current;
                    current = current.next;
                }
            }
            return temp;
        }

        public IEnumerable<Contact> AsEnumerable()
        {
            var current = linkedHead.next;
            while (current != null)
            {
                yield return current.contact;
                current = current.next;
            }
        }

        public Contact[] GetReplacementCache()
        {
            return replacementCache.ToArray();
        }

        internal bool IsEmpty()
        {
            return linkedHead.next == null;
        }
    }

    /// <summary>
    /// Single bucket item in a linked list
    /// </summary>
    class BucketItem
    {
        public Contact contact;
        public DateTime lastAliveCheck; //time from last checking up w/ PING
        public int NotCheckedInterval
        {
            get
            {
                // Before the first alive check lastAliveCheck is MinValue, and seconds since then
                // overflow int, so the cast value is undefined.
                return (int)DateTime.UtcNow.Subtract(lastAliveCheck).TotalSeconds;
            }
        }
        public BucketItem next;//Next item in linked list.
        public BucketItem() //gets empty space before first nonempty contact.
        {
            next = null;
            contact = null;
        }
        public BucketItem(Contact contact) //empty space after, contact
        {
            this.contact = contact;
            // A new contact counts as just seen, so its check interval starts at zero.
            lastAliveCheck = DateTime.UtcNow; //yes, it should be here.
            next = null;
        }
        public override string ToString()
        {
            return string.Format("BucketItem [{0}], NotCheckedInterval={1} secs, Next={2}", contact, NotCheckedInterval, next != null ? "item" : "null");
        }
    }
}
