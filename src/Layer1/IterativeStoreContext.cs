/*
 * Stores a set of Layer2 store packets that share one key. Start runs a node lookup for that key.
 * When the lookup finishes, Returned sends every packet to every contact found, plus the local
 * node when storeLocally is set, and then raises OnFinished.
 */
namespace Distropine.Layer1 {
using System;
using System.Linq;
using Distropine.Layer3;
using System.Collections.Generic;
using Distropine.Layer2;


/// <summary>
/// Nastartuje Lookup pro daný StorePacket, po dokončení odešle STORE() daný StorePacket na Kademlií deklarovaného klíče.
/// Pokud je specifikováno storeLocally, tak se ukládá i na sebe sama.
/// </summary>
public class IterativeStoreContext {
	DhtAddress key;
	IEnumerable<Layer2.StorePacket> storePackets;
	MyLogger log;
	Layer layer1;
	bool storeLocally;

	public IterativeStoreContext(Layer layer1, bool storeLocally, params Layer2.StorePacket[] storePackets) {
		if (layer1 == null || storePackets == null)
			throw new ArgumentNullException();

		if (storePackets.Length == 0)
			throw new ArgumentException();

		this.storePackets = storePackets;
		this.layer1 = layer1;
		this.key = storePackets[0].Key;
		this.storeLocally = storeLocally;

		// Each packet's key is compared with the first packet's key using ==.
		if (!storePackets.All(sp => sp.Key==key))
			throw new ArgumentException("All L2 store packets in argument must have same key.");
		
		log = new MyLogger(1.5m, layer1.myContact, "IterativeStore(" + key + ")");
	}


	

	public event Action<Contact[]> OnFinished;

	public void Start() {
		log.Info("Looking-up nodes for storing to.", key);

		var ctx = new LookupNodeContext(key, layer1);

		// Returned is subscribed before Start, so a lookup that finishes during Start still
		// reaches it.
		ctx.OnFinished += Returned;
		ctx.Start();
	}


	void Returned(LookupContext senderContext) {
		if (senderContext == null)
			throw new ArgumentNullException();

		Contact[] result = senderContext.ReturnedContacts;
		log.Info("{0} contacts found. Sending STOREs to: {1}.", result.Length, result.ToListString());

		// Union drops duplicates by Contact equality, so the local node gets one STORE per packet
		// even if the lookup returned it. The sequence is enumerated again for each packet.
		var allContacts = storeLocally ?
		                  result.Union(new[] { layer1.myContact }) :
						  result;
		
		foreach (var singleValue in storePackets) {
			foreach (var singleContact in allContacts)
				layer1.STORE(singleContact, singleValue);
		}

		// Subscribers receive the lookup result without the local node, after all STORE calls have
		// been issued.
		if (OnFinished!=null)
			OnFinished(result);
		
	}
}
}
