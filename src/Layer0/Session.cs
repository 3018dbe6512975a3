/*
 * Tracks one request and response exchange with a partner node, identified by a random 64-bit
 * SessionId that both sides share. A Session starts ReadyToSend with seqNo at -1. WaitAfterSent or
 * SendAfterSent is called for each send; WaitAfterSent switches to WaitForAnswer and stores the
 * callbacks. ResponseReceived is accepted only in WaitForAnswer, where it learns the partner's
 * public key and node id if they are still unknown. The initiator draws a new random id, while the
 * responder takes the id and public key from the request packet.
 */
namespace Distropine.Layer0 {
using System;
using Distropine.Layer1;
using System.Runtime.Serialization;


[DataContract]
public struct SessionId {
	[DataMember]
	readonly long id;

	public SessionId(long newId) {
		id = newId;
	}

	/// <summary>
	/// The eight random bytes are read as a long in machine byte order, so any long, negatives
	/// included, can result.
	/// </summary>
	public static SessionId GetRandom() {
		byte[] x = new byte[8];
		CommonCrypto.RNG.GetBytes(x);
		long xL = BitConverter.ToInt64(x, 0);

		return new SessionId(xL);
	}

	public override string ToString() {
		// Only the low 16 bits are shown: id 0x12345678 prints "5678", so distinct sessions can
		// print the same.
		return ((ushort) id).ToString("X4");
	}

	public static implicit operator long(SessionId sessionId) {
		return sessionId.id;
	}

	public static implicit operator SessionId(long id) {
		return new SessionId(id);
	}
}


public class Session {
	private RsaPkHolder partnerPK_;

	public SessionStatus status { get; private set; }

	public Contact partner { get; set; }
	
	public SessionId sessionId { get; private set; }
		
	public int seqNo { get; private set; }
	
	public DateTime lastHello { get; private set; }

	public delegate SessionAnswerReaction delAnswerReceived(Layer1.Packet p);
	public delAnswerReceived OnAnswerReceived { get; private set; }
	public Action OnAnswerFailed { get; private set; }

	/// <summary>Vrací PUBLIC KEY protistrany. Public Key je znám až po prvním přijmutí odpovědi.</summary>
	public RsaPkHolder partnerPK {
		get { return partnerPK_; }
		set {
			if (value == null)
				throw new ArgumentException("Mustn't be null.");

			partnerPK_ = value;
		}
	}

	/// <summary>
	/// After Close, WaitAfterSent, SendAfterSent and ResponseReceived all throw
	/// SessionStatusException.
	/// </summary>
	public void Close() {
		status = SessionStatus.Closed;
	}

	public void WaitAfterSent(delAnswerReceived onAnswerReceived, Action onAnswerFailed) {
		if (status != SessionStatus.ReadyToSend)
			throw new SessionStatusException(status);

		// The first send after creation moves seqNo from -1 to 0.
		seqNo++;
		lastHello = DateTime.UtcNow;
		status = SessionStatus.WaitForAnswer;

		OnAnswerReceived = onAnswerReceived;
		OnAnswerFailed = onAnswerFailed;
	}

	/// <summary>
	/// This counts a send that expects no answer, so the status stays ReadyToSend.
	/// </summary>
	public void SendAfterSent() {
		if (status != SessionStatus.ReadyToSend)
			throw new SessionStatusException(status);

		seqNo++;
	}
	
	public void Update() {
		lastHello = DateTime.UtcNow;
	}

	private Session(SessionId sessionId, Contact partner) {
		// inicializace na pevno
		seqNo		= -1;
		status		= SessionStatus.ReadyToSend;
		
		// setovaný v konstruktoru
		this.sessionId	= sessionId;
		this.partner	= partner;
		this.partnerPK_ = null;

	}


	/// <summary>Vytvoření `empty` session jako iniciátor</summary>
	/// <param name="partner">Partner staticky známý --> známe pouze ip a dhtContact.</param>
	public static Session CreateAsInitiator(Contact partner) {
		SessionId sessionId = SessionId.GetRandom();
		var session = new Session(sessionId, partner);

		return session;
	}

	/// <summary>Vytvoření `empty` session jako responder</summary>
	/// <param name="requestPacket">Request packet přišlý Responderovi.</param>
	/// <param name="partner">Ip použita jako u requestu.</param> 
	public static Session CreateAsResponder(Packet requestPacket, Contact partner) {
		// The setter rejects null, so a request without senderPk throws ArgumentException here.
		var session = new Session(requestPacket.sessionId, partner) {
			 partnerPK = requestPacket.senderPk
	    };

		return session;
	}

	public override string ToString() {
		return string.Format("Session id=({0}), status={1}, partner={2}, seqNo={3}, lastHello={4}",
								sessionId, status, partner, seqNo, lastHello);
	}


	/// <summary>
	/// This leaves status and seqNo unchanged and invokes neither stored callback.
	/// </summary>
	public void ResponseReceived(Packet p) {
		if (status != SessionStatus.WaitForAnswer)
			throw new SessionStatusException(status);

		// pokud neznám PK partnera
		if (partnerPK == null)
			partnerPK = p.senderPk;
		
		// A zero NodeId marks a contact known only by its IP. It is rebuilt from the learned key,
		// the same endpoint and the packet's puzzle.
		if (partner.NodeId == DhtAddress.zero)
			partner = new Contact(partnerPK, partner.IpEnd, p.cryptoPuzzle);
	}

}


/// <summary>
/// Výjimka při nepovoleném stavu session pro danou operaci.
/// </summary>
public class SessionStatusException: Exception {
	public SessionStatusException(SessionStatus st)
		: base(string.Format("Session status is {0}. Operation is not allowed.", st)) {
	}
}
}
