using System;

using Distropine.Layer1;


namespace Distropine.Layer2
{
    /// <summary>
    /// Holds the data about CA registration process.
    /// Fires progress events.
    /// Registration steps can be repeated and called simultaneously to each other.
    /// </summary>
    public class RegisterContext
    {
        public enum Mode 
        { 
            /// <summary>
            /// The CA has to generate a certificate for the user that does no have one.
            /// CA issues certs for registrating users.
            /// </summary>
            Registration, 
            
            /// <summary>
            /// User already has a certificate and wants to refresh it.
            /// </summary>
            CertRefresh 
        };

        private MyIdentity suggestedIdentity;
        private MyLogger log;
        private Layer layer2;

        /// <summary>
        /// Contains the requested and received MyIdentity if the registration was successful.
        /// Null otherwise.
        /// </summary>
        private MyIdentity resultIdentity;
        public MyIdentity ResultIdentity { get { return this.resultIdentity; } }

        /// <summary>
        /// To signal the layer above (GUI) that registration has finished if it relies on notifications
        /// and does not poll GetStatus.
        /// May be null.        
        /// </summary>
        public event Action<RegisterContext> OnFinished;

        /// <summary>
        /// Allows to signal the GUI about the process status.
        /// May be null.
        /// </summary>
        public event Action<Contact> OnContactingCa;

        /// <summary>
        /// May be null.
        /// </summary>
        public event Action<Contact, Validity> OnFailedContactCa;

        /// <summary>
        /// May be null.
        /// </summary>
        public event Action<Contact, RegistrationResp> OnCaResponds;

        /// <summary>
        /// Set when a CA response has been served successfully, or when the CA search has finished.
        /// </summary>
        private bool finished;

        /// <summary>
        /// Holds the registration result for the GUI.
        /// </summary>
        private RegistrationResp.ResponseType regResp;
        public RegistrationResp.ResponseType RegResp { get { return this.regResp; } }

        /// <summary>
        /// One CA can respond at a time.
        /// </summary>
        private System.Threading.AutoResetEvent oneRegAtTime;

        private Mode mode;

        #region Reporting progress to upper layers

        /// <summary>
        /// Handler exceptions are logged and swallowed so a faulty GUI listener cannot break the
        /// registration flow or leave the event unreleased; the same holds for the other Call
        /// methods.
        /// </summary>
        private void CallFinished()
        {            
            log.Info("All the registration attempts have finished. Calling OnFinished.");

            try
            {
                if (OnFinished != null)
                    OnFinished(this);
            }
            catch (Exception ex)
            {
                log.ErrorException("Error in OnFinished. Ignoring.", ex);
            }
        }

        private void CallContactingCa(Contact c)
        {
            log.Info("Calling OnContactingCa([{0}])", c);

            try
            {
                if (OnContactingCa != null)
                    OnContactingCa(c);
            }
            catch (Exception ex)
            {
                log.ErrorException("Error in OnContactingCa([{0}]). Ignoring.", ex, c);
            }
        }

        private void CallFailedContactCa(Contact c, Validity v)
        {
            log.Warning("Calling OnFailedContactCa([{0}], [{1}]).", c, v);

            try
            {
                if (OnFailedContactCa != null)
                    OnFailedContactCa(c, v);
            }
            catch (Exception ex)
            {
                log.ErrorException("Error in OnFailedContactCa([{0}], [{1}]). Ignoring.", ex, c, v);
            }
        }

        private void CallCaResponds(Contact c, RegistrationResp resp)
        {
            log.Info("Calling OnCaResponds([{0}], [{1}]).", c, resp);

            try
            {
                if (OnCaResponds != null)
                    OnCaResponds(c, resp);
            }
            catch (Exception ex)
            {
                log.ErrorException("Error in OnCaResponds([{0}], [{1}]). Ignoring.", ex, c, resp);
            }
        }

        #endregion

        /// <summary>
        /// Standard.
        /// </summary>
        public static RegisterContext CreateRegistration(Layer layer2, string nicknameHuman, string pwd)
        {
            // A fresh random identity is made for the nickname and password; the CA then replaces
            // its self-signed cert.
            MyIdentity suggestedIdentity = MyIdentity.CreateRandom(nicknameHuman, pwd);
            return new RegisterContext(layer2, Mode.Registration, suggestedIdentity);
        }

        /// <summary>
        /// Standard.
        /// Call Start() to run.
        /// </summary>        
        public static RegisterContext CreateCertRefresh(Layer layer2, MyIdentity oldIdentity)
        {
            return new RegisterContext(layer2, Mode.CertRefresh, oldIdentity);
        }

        public RegisterContext(Layer layer2, Mode mode, MyIdentity suggestedIdentity)
        {
            if (layer2 == null || suggestedIdentity == null)
                throw new ArgumentNullException();            

            this.layer2 = layer2;
            this.log = new MyLogger(2, layer2.myContact, this.GetType());
            this.oneRegAtTime = new System.Threading.AutoResetEvent(true);

            this.resultIdentity = null;
            this.suggestedIdentity = suggestedIdentity;
            this.finished = false;

            this.mode = mode;

            // A new registration must carry a self-signed cert made from a random identity; a
            // refresh must start from a cert that still tests valid.
            if (mode == Mode.Registration)
            {
                var v = suggestedIdentity.Cert.IsSelfSigned();

                if (!v)
                {
                    throw new ArgumentException("Invalid cert for registration. CA is not self signed.");
                }
            }
            else
            {
                var v = suggestedIdentity.Cert.TestValidity();

                if (!v.IsValid)
                {
                    throw new ArgumentException(string.Format(
                        "Invalid cert for refresh. Reason: [{0}].",
                        v.Msg));
                }
            }                      
        }

        /// <summary>
        /// Starts the registration by searching for online CA instances.
        /// </summary>
        public void Start()
        {
            log.Info("Starting FindCaContext that will find contacts of online CA instances.");

            var fcac = new FindCaContext(this.layer2);
            fcac.OnFoundContact += (c) => WhenCaContactFound(fcac, c);
            fcac.OnFinished += WhenCaSearchFinished;
            fcac.Start();
        }

        private void WhenCaContactFound(FindCaContext fcac, Contact caContact)
        {
            // Serialises CA handling: the event starts signalled, one handler takes it, and it is
            // released only when that CA's exchange ends by response, failure, or an error while
            // sending. While it is held, other found CAs wait here.
            oneRegAtTime.WaitOne();

            // Once one CA has served a valid response, CAs found later are skipped but the event
            // is still released so others are not blocked.
            if (finished)
            {
                log.Info("WhenCaContactFound(CA=[{0}]): Registration has already finished.", caContact);
                oneRegAtTime.Set();
                return;
            }
            else
            {
                log.Info("WhenCaContactFound(CA=[{0}]): New CA contact has been found. Firing OnContactingCa.",
                    caContact);
                CallContactingCa(caContact);
            }

            try
            {
                log.Info("WhenCaContactFound(CA=[{0}]): Sending RPC MSG request with RegistrationRequestPacket.", caContact);
                MSG_context rc = new MSG_context(
                    this.layer2.layer1,
                    caContact,
                    new RegistrationRequestPacket(suggestedIdentity.Cert));
                rc.OnResponse += (resppacket) =>
                    {
                        WhenRegisterContextResponded(resppacket, caContact, rc);
                    };
                rc.OnFailed += () =>
                    {
                        WhenRegisterContextFailed(caContact, rc);
                    };

                rc.Start();
            }
            catch (Exception ex)
            {
                // Released here because a context that failed to start will never call back to
                // release it.
                oneRegAtTime.Set();
                CallFailedContactCa(caContact, 
                    Validity.Error("Error when creating or starting MSG_context.", ex));
            }
        }

        #region MSG_context: callbacks

        /// <summary>
        /// Called on success as intermediate stage.
        /// </summary>
        private void WhenRegisterContextResponded(MsgResponsePacket resppacket, Contact caContact, MSG_context rc)
        {
            try
            {
                Validity v;

                try
                {
                    RegistrationResp resp = resppacket as RegistrationResp;
                    log.Info("WhenRegisterContextResponded(CA=[{0}]): response from CA arrived: [{1}]. Going to serve...", 
                        caContact, resp);

                    if (resp == null)
                        v = Validity.Error("Unexpected type of response from CA: [{0}].", resppacket.GetType());
                    else
                        v = ServeCaResponse(resp, caContact);

                    // Set only by a valid response; a failed or invalid reply leaves it false so
                    // the next CA found is tried.
                    finished = v.IsValid;

                    if (v.IsValid)
                    {                        
                        CallCaResponds(caContact, resp);
                    }
                    else
                    {                        
                        CallFailedContactCa(caContact, v);
                    }
                }
                catch (Exception ex)
                {                    
                    CallFailedContactCa(caContact,
                        Validity.Error("Unexpected error when serving response from CA. Reason: [{0}]", 
                        ex.Message));
                }
            }
            finally
            {
                // Released in finally so an error in serving or in a callback never leaves later
                // CAs waiting for good.
                oneRegAtTime.Set();
            }
        }

        /// <summary>
        /// Called as "error callback" on timeout.
        /// </summary>
        private void WhenRegisterContextFailed(Contact caContact, MSG_context rc)
        {
            log.Info("WhenRegisterContextFailed(CA=[{0}]): response from CA did not arrive in timeout.", caContact);
            CallFailedContactCa(caContact, 
                Validity.Error("CA did not respond to registration request."));
            // Released after the failure notice, so the next CA starts only once listeners have
            // heard of this failure.
            oneRegAtTime.Set();
        }

        /// <summary>
        /// Called when the search for CA instances has finished.
        /// </summary>
        /// <param name="fcac"></param>
        private void WhenCaSearchFinished(FindCaContext fcac)
        {
            // Waits for the CA exchange in flight, if any, so OnFinished is not raised while a
            // response is still being served. A handler arriving later skips its CA and releases
            // the event again.
            oneRegAtTime.WaitOne();
            finished = true;
            oneRegAtTime.Set();

            CallFinished();
        }        

        #endregion

        /// <summary>
        /// If CA has returned the valid response, stores the MyIdentity.
        /// </summary>
        private Validity ServeCaResponse(RegistrationResp resp, Contact contactCa)
        {
            // if CA had generated the error response
            if (resp.type == RegistrationResp.ResponseType.error)
                return Validity.Error("CA responded the error response.");

            // validate the generated error message
            if (mode == Mode.Registration && resp.type == RegistrationResp.ResponseType.nickname_occupied)
            {
                this.regResp = resp.type;
                return Validity.Okey;
            }

            // validate the generated response
            if (
                    resp.cert == null           // there was no cert, e.g. random error response was generated
                    ||
                    resp.cert.NickHash != this.suggestedIdentity.Cert.NickHash       // it's a DoS attempt by CA
                    ||
                    !MyRsaParameters.HasEqualPks(
                            resp.cert.SubjectPk, 
                            this.suggestedIdentity.Cert.SubjectPk)                  // it's a DoS attempt by CA
                )
            {                
                return Validity.Error("CA returned unproperly formed response {0}: [{1}].",
                    resp.type, resp.cert);
            }

            Validity v = resp.cert.TestValidity();

            if (!v.IsValid)
            {                
                return Validity.Error("CA returned invalid certificate. Error: [{0}].", v.Msg);
            }

            // special tasks for each CA responds
            this.regResp = RegistrationResp.ResponseType.generated_new;

            log.Info("ServeResponce(CA=[{0}]): Generating new identity and identity card.", contactCa);
            // The new identity keeps the suggested keys and swaps in the CA-issued cert, which the
            // checks above tied to the same key.
            this.resultIdentity = MyIdentity.ChangeCert(this.suggestedIdentity, resp.cert);
            IdentityCard newIdCard = new IdentityCard(this.resultIdentity, this.layer2.myContact.NodeId);
            SignedEnvelope<IdentityCard> newIdCardEnv = new SignedEnvelope<IdentityCard>(
                newIdCard, 
                this.resultIdentity);

            log.Info("ServeResponse(CA=[{0}]): Logging-in user.", contactCa);
            // Login happens before publishing so the user is switched to the new identity even if
            // publishing later throws.
            this.layer2.identityWrapper.LoginUser(this.resultIdentity);
            
            log.Info("ServeResponse(CA=[{0}]): Storing new IDC to DHT.", contactCa);
            this.layer2.Publish<IdentityCard>(newIdCardEnv);

            log.Info("ServeResponce(CA=[{0}]): Sending new IDC to CA using STORE RPC.", contactCa);
            PublishStorePacket storePkt = new PublishStorePacket(newIdCardEnv);
            // The CA also receives the signed identity card directly, besides the copy published
            // to the DHT.
            this.layer2.layer1.STORE(contactCa, storePkt);

            return Validity.Okey;
        }
    }
}
