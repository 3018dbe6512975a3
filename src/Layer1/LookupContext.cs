/*
 * Runs an iterative lookup toward findId. The shortlist is seeded from the routing buckets and
 * ordered by distance to findId. Each Iteration sends a FIND request to up to alpha uncontacted
 * entries, or to all of them on the last iteration. Every reply or failure comes back through a
 * LookupIterationContext tagged with its iteration number. The last one to arrive calls
 * EndIteration, which merges the returned contacts into the shortlist and either finishes or
 * starts another round. All shared state is changed under lock(this), and Start may be called only
 * once.
 */
using Distropine.Layer0;
using Distropine.Layer1;
using Distropine.Layer2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;


namespace Distropine.Layer1
{
	public abstract class LookupContext
	{
		public event Action<LookupContext> OnFinished;
		public Contact[] ReturnedContacts
		{
			get { return shortlist.Where(a=>a.state!=ShortListItem.State.Failed).Select(a=>a.contact).ToArray(); }
		}
		public DhtAddress FindId
		{
			get { return findId; } 
		}

		protected readonly DhtAddress findId;
		protected readonly DhtAddress.Comparer comparer;
		protected readonly Layer layer1;
		protected readonly MyLogger log;
		protected List<ShortListItem> shortlist;
		/// <summary>
		/// Holds the number of FIND requests sent in the current iteration; actualAnswer counts the
		/// replies and failures received, and the iteration ends when the two are equal.
		/// </summary>
		protected int answersToCome;
		protected int actualAnswer;
		protected List<Contact> returnedIds;
		/// <summary>
		/// Becomes true when a merge leaves the same closest entry, or when no uncontacted entries
		/// remain. On the last iteration every uncontacted entry is queried, not just alpha of
		/// them.
		/// </summary>
		protected bool isLastIteration;
		/// <summary>
		/// Stays at -1 until Start. EndIteration increments it, so callbacks from an earlier round
		/// see a different number and are discarded.
		/// </summary>
		protected int iterationNr;
		

		protected void CallFinished()
		{
			// Exceptions thrown by handlers are logged and not rethrown, so they cannot escape out
			// of the lookup's lock.
			lock (this) {
				log.Info("Calling OnFinished.");
				try {
					if(OnFinished!=null) OnFinished(this);
				} catch(Exception ex) {
					log.ErrorException("Error in OnFinished handler.", ex);
				}
			}
		}

		protected LookupContext(DhtAddress findId, Layer layer1)
		{
			if(layer1==null) throw new ArgumentNullException();
			this.findId=findId;
			this.layer1=layer1;
			this.log=new MyLogger(1.5M, layer1.myContact, string.Format("{0}({1})", GetType().Name, findId));
			comparer=new DhtAddress.Comparer(findId);
			isLastIteration=false;
			iterationNr=-1;
			returnedIds=new List<Contact>(Consts.k*Consts.alpha);

			// The shortlist is sorted by comparer, which measures distance to findId, because
			// Merge relies on both lists being in that order.
			this.shortlist=layer1.buckets.ForLookup(Consts.alpha, findId)
				.OrderBy(c => c.NodeId, comparer)
				.Select(a=>new ShortListItem(a)).ToList();
		}

		public virtual void Start()
		{
			// A second Start call throws because iterationNr is no longer -1.
			if(iterationNr==-1)
			{
				iterationNr=0;
				Iteration();
			}
			else
				throw new Exception("Context iteration has already started");
		}

		protected void Iteration()
		{
			lock (this) {
				log.Info("Starting itNr={0}. isLastIt={1}, Shortlist.Count={2}", iterationNr, isLastIteration, shortlist.Count);

				returnedIds.Clear();
				this.answersToCome=0;
				this.actualAnswer=0;
				

				foreach(var item in this.shortlist)
				if(item.state==ShortListItem.State.NotContacted)
				{
					answersToCome++;
					CallFind(item);

					// Outside the last iteration, at most alpha requests are in flight per round.
					if(!isLastIteration && answersToCome==Consts.alpha) {
						break;
					}
			}
				// When nothing is uncontacted, the first time sets the last-iteration flag and
				// retries. The retry also finds nothing and calls CallFinished.
				if(answersToCome==0) {
					if(isLastIteration) {
						log.Info("Shortlist.Count=0, isLastIt => OnFinished()");
						CallFinished();
					}
					else {
						log.Info("Shortlist.Count=0, !isLastIt => isLastIt<-true, Iteration()");
						isLastIteration=true;
						Iteration();
					}
				}
				else {
					log.Info("FIND_* called {0}x", answersToCome);
				}
			}// end lock (this)
		}


		protected abstract void CallFind(ShortListItem item);

		protected virtual void EndIteration()
		{
			// This runs from an iteration context while lock(lc) is held, after every reply of the
			// round has been counted.
			log.Info("EndIt: old itNr={0}, ReturnedIDs.Count={1}", iterationNr, ReturnedContacts.Length);
			// The number is incremented before merging, so late replies for the finished round are
			// ignored.
			iterationNr++;
			// returnedIds must be sorted by distance for the two-way merge in Merge.
			returnedIds.Sort((c1, c2) => comparer.Compare(c1.NodeId, c2.NodeId));
			// If the same ShortListItem object is still first after the merge, no closer contact
			// was found. Merge keeps the original object on ties, so this reference check holds.
			ShortListItem firstSave = shortlist[0];
			Merge();

			if(isLastIteration || shortlist.Count==0) {
				log.Info("EndIt: isLastIt || shortlist.Count=0 => OnFinished()");
				CallFinished();
			}
			else {
				isLastIteration=(firstSave==shortlist[0]);
				DecideNextIteration();
			}
		}
		protected virtual void DecideNextIteration()
		{
			Iteration();
		}

		/// <summary>
		/// Merges ReturnedContacts and our shortlist into a new shortlist.
		/// </summary>
		protected void Merge()
		{
			// Merges the two distance-sorted lists by taking the closer head each time. On equal
			// distance both heads are consumed and the original is kept along with its state. The
			// loop stops once k non-failed entries are added, and failed entries are kept but not
			// counted. Example with k=2, shortlist [A failed, B] and returned [C], where A<C<B by
			// distance: A is added (count 0), then C (1), then B (2).
			var newShortList=new List<ShortListItem>(Consts.k);			
			for(int originalI=0, newI=0, count=0; count<Consts.k; ) {
				ShortListItem original=originalI==shortlist.Count ? null : shortlist[originalI];
				Contact newItem=newI==returnedIds.Count ? null : returnedIds[newI];
				
				if(original==null && newItem==null) break;
				var comparison=original==null ? 1 : newItem==null ? -1 : findId.CompareDists(original.contact.NodeId, newItem.NodeId);

				ShortListItem item;
				if(comparison==0) {
					item=original;
					originalI++; newI++;
				}
				else if(comparison<0) {
					item=original;
					originalI++;
				}
				else {
					item=new ShortListItem(newItem);
					newI++;
				}
				// Comparing only with the previous entry is enough, because duplicate contacts
				// from several responders sit next to each other after sorting.
				if(newShortList.Count==0 || item.contact.NodeId!=newShortList.Last().contact.NodeId) {
					newShortList.Add(item);
					if(item.state!=ShortListItem.State.Failed) count++;
				}				
			}// end for
			shortlist=newShortList;
		}// end Merge()


		/// <summary>
		/// Only NotContacted items are queried. Failed items are left out of ReturnedContacts and
		/// out of Merge's k count.
		/// </summary>
		protected class ShortListItem
		{
			public enum State { NotContacted, Answered, AnsweredValue, Failed }
			public Contact contact;
			public State state;
			public ShortListItem(Contact c) {
				contact=c; state=State.NotContacted;
			}
			public override string ToString()
			{
				return string.Format("ShortListItem state={0}, contact=[{1}]", state, contact);
			}
		}

		/// <summary>
		/// Utility class serving for handling incoming answers from requests for nodeIDs.
		/// </summary>
		protected class LookupIterationContext
		{
			/// <summary>
			/// Records the iteration this request was sent in, for comparison with the lookup's
			/// current number.
			/// </summary>
			protected int iterationNr;
			protected MyLogger log;
			protected ShortListItem item;
			protected LookupContext lc;

			public LookupIterationContext(ShortListItem item, int iterationNr, LookupContext lc)
			{
				this.iterationNr=iterationNr;
				this.item=item;
				this.lc=lc;
				this.log=lc.log;
			}
			public void FindProcAnswer(IEnumerable<Contact> resultList)
			{
				lock (lc) {
					// A reply from an earlier iteration is dropped, so it neither counts nor adds
					// contacts.
					if(lc.iterationNr!=iterationNr) {
						log.Info("LookupItCtext/FindProcAnswer: itNr={0}, [{1}]. Current itNr={2} => Discarding!", iterationNr, item, lc.iterationNr);
						return;
					}
					lc.actualAnswer++;					
					item.state=ShortListItem.State.Answered;
					lc.returnedIds.AddRange(resultList);
					log.Info("LookupItCtext/FindProcAnswer: itNr={0}, [{1}]. ShortlistItem.state<-Answered, actualAnswer<-{2}", iterationNr, item, lc.actualAnswer);

					// The last outstanding reply of the round ends the iteration.
					if(lc.actualAnswer==lc.answersToCome)
						lc.EndIteration();
				}
			}

			/// <summary>
			/// Marks the item Failed and adds no contacts, but the failure still counts toward
			/// ending the round.
			/// </summary>
			public void FindProcFail()
			{
				lock (lc) {
					if(lc.iterationNr!=iterationNr) {
						log.Info("LookupItCtext/FindProcFail: itNr={0}, [{1}]. Current itNr={2} => Discarding!", iterationNr, item, lc.iterationNr);
						return;
					}
					lc.actualAnswer++;
					item.state=ShortListItem.State.Failed;
					log.Info("LookupItCtext/FindProcFail: itNr={0}, [{1}]. ShortlistItem.State<-Failed, actualAnswer<-{2}", iterationNr, item, lc.actualAnswer);

					if(lc.actualAnswer==lc.answersToCome)
						lc.EndIteration();
				}
			}
		} // end class LookupItCtext
	} // end abstract class LookupContext




	

	/// <summary>
	/// Runs until the closest entry stops changing or nothing is left to contact.
	/// </summary>
	public class LookupNodeContext : LookupContext
	{
		public LookupNodeContext(DhtAddress findId, Layer layer1) : base(findId, layer1)
		{
		}
		protected override void CallFind(ShortListItem item)
		{
			// Each request gets a fresh iteration context that captures the current iterationNr,
			// and its FIND_NODE events are wired to that context.
			var itContext=new LookupIterationContext(item, iterationNr, this);
			var find=new FIND_NODE_context(layer1, item.contact, findId);
			find.OnResponse+=itContext.FindProcAnswer;
			find.OnFailed+=itContext.FindProcFail;
			find.Start();
		}//end LookupNode
	}// end class LookupNodeContext



	/// <summary>
	/// Works like LookupNodeContext, but finishes early as soon as a contact with exactly findId is
	/// among the returned contacts.
	/// </summary>
	public class LookupExactNodeContext : LookupContext
	{
		public LookupExactNodeContext(DhtAddress findId, Layer layer1)
			: base(findId, layer1)
		{
		}
		protected override void CallFind(ShortListItem item)
		{
			var itContext=new LookupIterationContext(item, iterationNr, this);
			var find=new FIND_NODE_context(layer1, item.contact, findId);
			find.OnResponse+=itContext.FindProcAnswer;
			find.OnFailed+=itContext.FindProcFail;
			find.Start();
		}//end LookupNode

		public Contact FoundContact
		{
			// Returns null when findId was not found.
			get { return ReturnedContacts.FirstOrDefault(c=>c.NodeId==findId); }
		}

		protected override void DecideNextIteration()
		{
			// This is checked after each merge; if the target is not yet present, another round
			// starts.
			if(ReturnedContacts.Select(c=>c.NodeId).Contains(findId)) {
				CallFinished();
			}
			else {
				Iteration();
			}

		}// end DecideNextIteration()

	}// end class LookupExactNodeContext

}// end namespace Distropine.Layer1
