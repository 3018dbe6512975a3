using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Net;
using Distropine.Layer2;
using Distropine.Layer1;
using System.Net.Sockets;
using System.IO.Compression;
using System.IO;
using System.Xml;
using System.Net.NetworkInformation;
using System.Threading;
using System.Timers;

namespace Distropine.Layer0
{
    /// <summary>
    /// Layer 0 of the node: owns the UDP socket, the table of open sessions, signing and
    /// compression of outgoing packets, and the reply timeout for each request. Receive callbacks
    /// and timers run on pool threads, so the session table is only touched under
    /// lock(openSessions).
    /// </summary>
    public class Layer
    {
        MyLogger log;
        DataContractSerializer serializer;

        // Real (machine) address = MyContact.IpEnd
        // Real port on real machine = MyContact.IpEnd.Port

        UdpClient udpClient; // NULL in ctor!
        /// <summary>
        /// Valid only after Bootstrap(), because udpClient stays null until then and both accessors
        /// dereference it.
        /// </summary>
        public int SendBlockingTimeout
        {
            get { return udpClient.Client.SendTimeout; }
            set { udpClient.Client.SendTimeout = value; }
        }

        // PROTECTED BY lock(openSessions)
        Dictionary<SessionId, Session> openSessions;
        /// <summary>
        /// A copy taken under the lock, so it can be enumerated while sessions come and go.
        /// </summary>
        public ICollection<Session> ListSessions { get { lock (openSessions) return openSessions.Values.ToList(); } }

        readonly MyContact myContact;

        public enum AddressModeType { /* Our real IP is not shown on the machine, but there is UPnP. */ nat_upnp, /* Why would any node advertise that? */nat_noupnp, /* We can be publicly contacted directly. */ nonat }

        AddressModeType addressMode;
        public int VirtualListeningPort { get { return virtualListeningPort; } }
        int virtualListeningPort;
        public AddressModeType AddressMode { get { return addressMode; } }
        /// <summary>
        /// The firewall counts as open when we are directly reachable or a UPnP mapping has
        /// succeeded. This flag is stamped into every outgoing packet.
        /// </summary>
        public bool IsFirewallOpen { get { return addressMode == AddressModeType.nonat || addressMode == AddressModeType.nat_upnp; } }


        public event Action<Contact> OnContacted;
        public event Action<Contact> OnSthFailed;
        public event Action<SessionId, Layer1.Packet> OnNewSession;

        // maps our port by UPnP if needed, then starts receiving
        public void Bootstrap()
        {
            // Binds to all interfaces unless the UPnP mapping succeeds, in which case the socket
            // binds to the local address the mapping was made for.
            var localIp = IPAddress.Any;

            // try to uPnP foward our port
            if (addressMode == AddressModeType.nat_noupnp)
            {
                log.Info("Bootstrap. Starting UPnP mapping...");
                try
                {
                    // Maps the same external and internal port. If the call throws,
                    // virtualListeningPort keeps the real port set in the constructor and the mode
                    // stays nat_noupnp.
                    virtualListeningPort = UPnP.DoPortMapping(myContact.IpEnd.Port, myContact.IpEnd.Port);
                    log.Info("UPnP port mapping successfull. New address mode is nat_upnp.");
                    addressMode = AddressModeType.nat_upnp;
                    localIp = UPnP.LocalIp;
                }
                catch (Exception e)
                {
                    log.WarningException("Error when calling UPnP.DoPortMapping. UPnP port mapping not successfull.", e);
                }
            }

            // The socket is created only here, so any send, receive or SendBlockingTimeout access
            // before Bootstrap() fails on the null client.
            udpClient = new UdpClient(new IPEndPoint(localIp, myContact.IpEnd.Port));
            // 128 KiB receive buffer, so bursts of datagrams queue in the kernel while one
            // callback is still being processed.
            udpClient.Client.ReceiveBufferSize = Consts.ReceiveBufferSize;
            // Starts the receive loop. Each WhenPacketReceived call must issue the next
            // BeginReceive, or receiving stops for good.
            udpClient.BeginReceive(WhenPacketReceived, udpClient);
        }


        public Layer(MyContact myContact)
        {
            log = new MyLogger(0, myContact);

            log.Info("Ctor");

            // The logger is built from myContact before this null check, so a null argument may
            // fail inside MyLogger rather than here.
            if (myContact == null) throw new ArgumentNullException();

            this.myContact = myContact;

            // Temporarily, AddressMode existence is equal to simple bool cfg value
            addressMode = (Program.cfg.AddressMode == Config.Loader.AddressModeType.nat) ? AddressModeType.nat_noupnp : AddressModeType.nonat;

            // Bootstrapping virtual name mapping deferred after Bootstrapping (virtual address of us is also not known) and after first use of layer 
            virtualListeningPort = myContact.IpEnd.Port; // at this moment same as real port on this machine
            udpClient = null;

            // The serializer is bound to SignedPacket; inner packet types must be reachable
            // through KnownType attributes or deserialization fails.
            serializer = new DataContractSerializer(typeof(SignedPacket));

            openSessions = new Dictionary<SessionId, Session>();

            log.Info("Ctor done");
        }

        public SessionId CreateNewSession(Contact partner)
        {
            if (partner == null) throw new ArgumentNullException();

            SessionId sessionId;
            lock (openSessions)
            {
                // Adds to the table under the lock, so two sessions with the same id throw here
                // instead of silently replacing each other.
                var session = Session.CreateAsInitiator(partner);
                openSessions.Add(sessionId = session.sessionId, session);
            }
            log.Info("{0}: New session initialized. Partner={1}", sessionId, partner);

            return sessionId;
        }

        public void CloseSession(SessionId sessionId)
        {
            log.Info("{0}: Closing session", sessionId);

            lock (openSessions)
            {
                if (openSessions.ContainsKey(sessionId))
                {
                    // Close() and removal happen under the same lock, so no other thread can find
                    // a closed session still in the table.
                    openSessions[sessionId].Close();
                    openSessions.Remove(sessionId);
                }
            }

        }

        public void CloseSession(Session session) { CloseSession(session.sessionId); }

        // called from separate threads

        void WhenPacketReceived(IAsyncResult ar)
        {
            // Runs on a thread-pool thread once per datagram, so several of these callbacks can
            // run at the same time.
            log.Info("????: Receiving...");

            try
            {
                IPEndPoint fromWhere = new IPEndPoint(new IPAddress(0),0);         	// variable set while EndReceive
                byte[] recBuffer = null;
                try //exceptions on EndReceive() or on reading from this buffer
                {
                    recBuffer = udpClient.EndReceive(ar, ref fromWhere);
                }
                catch (Exception e)
                {
                    log.ErrorException("????: Error during EndReceive().", e);
                }

                // addressMode may be set to nonat in this function in another thread
                if ((addressMode == AddressModeType.nat_upnp || addressMode == AddressModeType.nat_noupnp) && !fromWhere.Address.IsIpv4Public())
                {
                    log.Warning("????: Connection from [{0}] is from non-IPv4-public addresses. Not allowed in NAT address mode. DISCARDING.", fromWhere);
                    // Must re-arm before returning, otherwise this early exit would stop the
                    // receive loop.
                    udpClient.BeginReceive(WhenPacketReceived, udpClient); //keep receiving next packets
                    return;
                }
              
                //if multiple packages arrive, they will be queued as next EndReceive() calls. After start of execution of BeginReceive() all the queued calls will carry on.                
                udpClient.BeginReceive(WhenPacketReceived, udpClient); //start receiving next packet async

                if (recBuffer != null)
                {
                    DeserializePacket(recBuffer, fromWhere);
                }
            }
            catch (Exception e)
            {
                log.WarningException("????: Unexpected error in L0.WhenPacketReceived().", e);
            }
        }

        private void DeserializePacket(byte[] recBuffer, IPEndPoint fromWhere)
        {
            if (fromWhere == null || recBuffer == null) throw new ArgumentNullException();

            log.Info("????: Deserializing & decompressing packet from [{0}].", fromWhere);
            SignedPacket op = null;
            try
            {
                using (var ms = new MemoryStream(recBuffer,0,recBuffer.Length))
                {
                    ms.Position = 0;
                    // The whole decompressed payload is read, however many reads it takes.
                    var decompressed = new MemoryStream();
                    using (GZipStream gzs = new GZipStream(ms, CompressionMode.Decompress, true))
                    {
                        gzs.CopyTo(decompressed);
                    }
                    var buffer = decompressed.ToArray();
                    int readsize = buffer.Length;
                    // An empty decompressed payload is rejected here rather than handed to the XML
                    // reader.
                    if (readsize == 0) throw new Exception("No data after decompression.");
                    
                    // Max quotas place no size limits on the binary XML reader; the datagram's size
                    // bounds the payload.
                    using (var reader = XmlDictionaryReader.CreateBinaryReader(buffer, 0, readsize, XmlDictionaryReaderQuotas.Max))
                    {
                        var o = serializer.ReadObject(reader); //o will be since now of type SignedPacket
                        op = o as SignedPacket;
                    }
                }
            }
            catch (Exception e)
            {
                log.WarningException("????: Error when deserializing or decompressing packet from [{0}]. Packet will be ignored.", e, fromWhere);
            }

            // Covers decompression or parse failures and any payload whose root is not a
            // SignedPacket.
            if (op == null)
            {
                log.Warning("????: Packet from [{0}] is not L0 signed packet. DISCARDING.", fromWhere);
                return;
            }

            ResolveSession(op, fromWhere);
        }

        private void SerializeSend(SignedPacket packet, Contact partner)
        {
            if (packet == null || partner == null) throw new ArgumentNullException();
            
            // Optimization for loopback testing (Kademlia immitation, testing). 
            // Loopback might be used for storing our value in some its node (our relation to key can be closer then other stored). We can get such IP via Translate().
            if (partner.NodeId == myContact.NodeId)
            {
                log.Info("{0}: Sending [{1}] by loopback (packet is targeted to local node).", packet.inner.sessionId, packet);
                // The packet opens a new session on this node under the same id, so the sending
                // session must be gone before it arrives, and it is served at once, before the
                // sender's own CloseSession could end that new session.
                CloseSession(packet.inner.sessionId);
                ResolveSession(packet, myContact.IpEnd);
                return;
            }

            log.Info("{0}: Sending [{1}] to [{2}]. Serializing, compressing.", packet.inner.sessionId, packet, partner);

            try
            {
                using (var smallstream = new MemoryStream())
                {
                    long uncompressedLength = 0;
                    using (var ms = new MemoryStream())
                        
                    using (var writer = XmlDictionaryWriter.CreateBinaryWriter(ms))
                    {
                        serializer.WriteObject(writer, packet);
                        writer.Flush();
                        ms.Position = 0;
                        ms.Flush();
                        // Records the size before compression, only for the log line below.
                        uncompressedLength = ms.Length;

                        using (GZipStream gzs = new GZipStream(smallstream, CompressionMode.Compress, true))
                        {
                            ms.WriteTo(gzs);
                            gzs.Flush();
                        }
                    }

                    log.Info("{0}: Sending [{1}] to [{2}]. Comprimation:({3}B -> {4}B).", packet.inner.sessionId, packet, partner, uncompressedLength, smallstream.Length);

                    // typically 1500 bytes with MTU 1500, and 576 bytes MTU originally (and reliable as the other sizes).
                    udpClient.Send(smallstream.ToArray(), (int)smallstream.Length, partner.IpEnd);
                }
            }
            catch (Exception e)
            {
                log.ErrorException("{0}: Error when sending packet [{1}] to [{2}].", e, packet.inner.sessionId, packet, partner);
            }
        }

        #region Sending methods working with Sessions

        /// <summary>
        /// Throws for an unknown id instead of returning null. The lock is re-entrant, so callers
        /// already holding openSessions can use it.
        /// </summary>
        private Session HandleSession(SessionId sessionId)
        {
            lock (openSessions)
            {
                Session session = null;
                openSessions.TryGetValue(sessionId, out session);
                if (session == null) throw new Exception(String.Format("Session {0} does not exist.", sessionId));
                return session;
            }
        }

        public Contact SessionInfo(SessionId sessionId)
        {
            lock (openSessions)
            {
                var session = HandleSession(sessionId);
                return session.partner;
            }
        }

        public void Send_Receive(SessionId sessionId, Layer1.Packet sendWhat, Session.delAnswerReceived OnAnswerReceived, Action OnAnswerFailed)
        {
            log.Info("{0}: Sending packet [{1}] and preparing session for receive answer", sessionId, sendWhat);
            if (sendWhat == null) throw new ArgumentNullException();
            var session = HandleSession(sessionId);

            // Builds the packet and signs it before WaitAfterSent, so a signing failure leaves the
            // session state unchanged.
            var p = new Packet(session, sendWhat, myContact, IsFirewallOpen); // creating packet...
            SignedPacket op = myContact.SignPacket(p); // signing it...

            // The handlers are registered before the datagram goes out, so a fast reply, including
            // a loopback one, always finds them set.
            session.WaitAfterSent(OnAnswerReceived, OnAnswerFailed); //IoC deciding of session OnEvent delegate

            SerializeSend(op, session.partner);

            // One-shot timer per request. WhenFailed checks how long ago the session was last
            // heard from, so a reply that arrives in time keeps the callback from firing.
            System.Timers.Timer t = new System.Timers.Timer(Consts.ResponseTimeout.TotalMilliseconds);
            t.AutoReset = false;
            t.Elapsed += delegate(object sender, ElapsedEventArgs eventargs) { WhenFailed(sender, session); };
            t.Start();
        }
        
        public void Send(SessionId sessionId, Layer1.Packet sendWhat)
        {
            // SessionInfo throws for an unknown session, so this log line already fails before the
            // null check runs.
            log.Info("{0}: Sending packet [{1}] to [{2}].", sessionId, sendWhat, SessionInfo(sessionId));
            if (sendWhat == null) throw new ArgumentNullException();

            var session = HandleSession(sessionId);

            // creating packet, signing it:
            var p = new Packet(session, sendWhat, myContact, IsFirewallOpen); // creating packet...
            SignedPacket op = myContact.SignPacket(p); // signing it...

            session.SendAfterSent();

            SerializeSend(op, session.partner);
        }

        #endregion

        #region Packet receiving routines

        //method called from async callback WhenPacketReceived(...)
        void ResolveSession(SignedPacket op, IPEndPoint fromWhere)
        {
            if (op == null || fromWhere == null) throw new ArgumentNullException();
            // A null session means the packet was dropped (wrong target, bad signature, or an
            // error), and processing stops here.
            var session = CheckPacket(op, fromWhere); // Return value session indicate, that:
                                               //    -.it is responding to previous packet we sended, or
                                               //    -.it is a new starting session

         
            if (session == null) return;
            var packet = op.inner;
            var sessionId = session.sessionId;
            
            // Handle FirewallOpen:
            // we are firewallClosed, we needed to contact fwOpen partner, his session starting or not, his IP optionally conflicting with what we thought: we just need raise event we have success in contacting
            if (packet.isFirewallOpen)
            {
                try
                {
                    if (OnContacted != null) OnContacted(session.partner);
                }
                catch (Exception e)
                {
                    log.WarningException("{0}: [{1}] from [{2}]. Error when raising event OnContacted. Exception will be ignored.", e, sessionId, op, fromWhere);
                }
            }

            //Handle FirewallClosed:
            lock (session)
            {
                try
                {
                    // seqNo -1 marks a session just created by CreateAsResponder from this packet,
                    // so it is passed on as a new request.
                    if (session.seqNo == -1) // a new s. starting, having packet
                    // "a new s. starting, having packet" includes also a case can occur, when DhtStorePacketWithAnswer was accidentally sended to contact with closed firewall
                    {
                        log.Info("{0}: [{1}] from [{2}]. Calling OnNewSession - L1 action expected.", sessionId, op, fromWhere);
                        if (OnNewSession != null) OnNewSession(session.sessionId, op.inner.data);
                    }
                    else // responding session waiting on sender side for answer (yep, packet not is .isFirewallOpen)
                    {
                       ResolveSessionAnswer(session, op.inner.data);
                    }
                }
                catch (Exception e)
                {
                    // We cannot let to kill srv routine by this exception. Throwing kills it after <SOME_TIME>.
                    log.WarningException("{0}: [{1}] from [{2}]. Error in serving routine on L1.", e, sessionId, op, fromWhere);
                }
            }
        }

        // decides session, who is receiving packet
        // if session != null, then packets senderPK filled, session.seqNo decremented
        // thread safe - lock(session)
        Session CheckPacket(SignedPacket op, IPEndPoint fromWhere)
        {
            Packet packet = op.inner;
            if (packet == null) { log.Warning("????: [{0}] from [{1}]. Does not contain inner part.", op, fromWhere); return null; } //< should not happen

            log.Info("{0}: [{1}] from [{2}].", packet.sessionId, op, fromWhere);

            // Accepted if addressed to us. Ping and Msg requests are also accepted with the zero
            // address, for senders that do not yet know our node id.
            if (packet.targetNodeID != myContact.NodeId  && (!((packet.data is PingPacket) || packet.data is MsgReqPacket) || packet.targetNodeID != DhtAddress.zero))
            {
                log.Warning("{0}: [{1}] from [{2}]. DISCARDING - packet is not addressed to this node.", packet.sessionId, op, fromWhere);
                return null;
            }

            Session session = null;

            //in serving a packet we have a problem: one. session is created here, therefore o.k. lock it during all this function body (using lock(session) { ... }, BUT
            //sometimes we will session access in different routine!!!!!! (unlocking before HandleSession() call),
            //so we will lock openSession during session creation and by HandleSession(), not during this function
            try
            {
                lock (openSessions)
                {
                    var sessionId = packet.sessionId;

                    bool weHaveSession = openSessions.TryGetValue(sessionId, out session);
                    if (!weHaveSession)
                    {
                        // An unknown session is checked without a known key; only an existing
                        // session checks the signature against the stored partner key.
                        var tokenVal = op.TestValidity(null);
                        if (!tokenVal.IsValid) { log.Warning("{0}: [{1}] from [{2}]. DISCARDING. Reason: ({3})", packet.sessionId, op, fromWhere, tokenVal.Msg); return null; }

                        // The sender contact takes the observed source endpoint, not anything the
                        // packet claims about its own address.
                        var senderContact = new Contact(packet.senderPk, fromWhere, packet.cryptoPuzzle);
                        session = Session.CreateAsResponder(packet, senderContact);
                        openSessions.Add(session.sessionId, session);
                    }
                    else
                    {
                        // Same lock is re-entered; the session is already known to exist here.
                        session = HandleSession(packet.sessionId);

                        var tokenVal = op.TestValidity(session.partnerPK);
                        if (!tokenVal.IsValid) { log.Warning("{0}: [{1}] from [{2}]. DISCARDING. Reason: ({3})", packet.sessionId, op, fromWhere, tokenVal.Msg); return null; }

                        // updating
                        session.ResponseReceived(packet);
                    }
                }
            }
            catch (Exception e)
            {
                log.WarningException("{0}: [{1}] from [{2}]. DISCARDING.", e, packet.sessionId, op, fromWhere);
                return null;
            }
            return session;

        }

        void ResolveSessionAnswer(Session session, Layer1.Packet data)
        {
            if (session.OnAnswerReceived == null)
            {
                log.Warning("{0}: OnAnswerReceived event handler not set", session.sessionId);
            }
            else
            {
                log.Info("{0}: Calling OnAnswerReceived - L1 action expected", session.sessionId);
                // The L1 handler's return value decides the session's fate: Close removes it,
                // ExpectMore keeps waiting, Ignore leaves the state as it is.
                switch (session.OnAnswerReceived(data))
                {
                    case SessionAnswerReaction.Close:
                        CloseSession(session);
                        break;
                    case SessionAnswerReaction.ExpectMore:
                        session.Update();
                        break;
                    case SessionAnswerReaction.Ignore:
                        break;
                }
            }
        }

        void WhenFailed(object sender, Session session)
        {
            System.Timers.Timer t = (System.Timers.Timer)sender;
            lock (session)
            {
                // Only a session still waiting is failed; one that has been answered, closed or
                // moved to another status ignores the timer.
                if (session.status == SessionStatus.WaitForAnswer)
                {
                    var since = DateTime.UtcNow - session.lastHello;
                    // 50 ms slack, so a timer that fires slightly early still counts as a timeout
                    // instead of being re-armed for a few milliseconds.
                    if (since >= Consts.ResponseTimeout - TimeSpan.FromMilliseconds(50))
                    {
                        log.Warning("{0}: ResponseTimeout passed. Calling OnAnswerFailed, L1 action expected", session.sessionId);
                        // Closed before the callbacks, so failure handlers run with the session
                        // already out of the table.
                        CloseSession(session);

                        // We dont need session close in prerequisity of actions taken in delegate call.
                        // - because IoC inversion-of-control, this function is just called session is free for new use.
                        // - even best is to close session after receiving session is running AFTER delegate call and next it is to WANT closing it.

                        MyAction.RunAsync(OnSthFailed, session.partner); // generally, but especially for dht
                        session.OnAnswerFailed();
                    }
                    else
                    {
                        // Re-arms for the time still left, e.g. timeout 5000 ms, last heard 3000
                        // ms ago, so it fires again after 2000 ms.
                        t.Interval = (Consts.ResponseTimeout - since).TotalMilliseconds;
                        t.Start(); // incorrectly restarting wakeups (typically thanks to Thr.Sleep) too early        
                        // https://stackoverflow.com/questions/7988858/reliable-timer-in-c-sharp
                    }
                }
            }
        }

        #endregion

    }
}
