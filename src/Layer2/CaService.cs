/*
 * Runs the certificate authority side of this node: it answers registration requests and
 * periodically publishes a signed MOTD. ResolveRegistration returns null when this node's own
 * certificate is not a CA. It throws for CA requests or malformed data. A request that passes
 * TestIntegrity is re-issued with longer lifetimes by RefreshCertificate. A self-signed request is
 * handed to a CaRegistratorContext, and the caller's thread waits for its result. The emission
 * timer is created disabled and only runs between StartMotdEmission and StopMotdEmission.
 */
using System;
using Distropine.Layer1;
using System.Threading;

namespace Distropine.Layer2
{
    public class CaService
    {
        MyLogger log;
        Layer layer2;

        Timer emissionTimer;

        public CaService(Layer layer2)
        {

            this.layer2 = layer2;
            log = new MyLogger(2m, layer2.myContact, GetType());

            // Due time and period of -1 create the timer stopped, so no MOTD is published until
            // StartMotdEmission changes it.
            emissionTimer = new Timer((object o) => MotdEmission(), null, -1, -1);
        }

        public RegistrationResp ResolveRegistration(Certificate certreq)
        {
            log.Info("Resolving registration request of [{0}]...", certreq);

            var identity = layer2.identityWrapper.Identity;

            if (!identity.Cert.IsCA())
            {
                log.Warning("Registration request [{0}] arrived. This is not CA. Returning NULL.", certreq);
                return null;
            }

            if (certreq.IsCA())
            {
                throw new Exception("Cannot register CA certificate.");
            }

            var data_ok = certreq.TestValidData();
            if (!data_ok.IsValid)
            {
                throw new Exception(string.Format("Certificate is not properly formed. Reason: [{0}].", data_ok.Msg));
            }

            var caSigned_ok = certreq.TestIntegrity();
            if (caSigned_ok.IsValid)
            {
                return RefreshCertificate(identity, certreq);
            }
            else
            {
                var isselfsigned = certreq.IsSelfSigned();
                if (isselfsigned)
                {
                    var crc = new Distropine.Layer2.CaRegistratorContext(certreq, layer2);
                    // The handler is attached before Start, so a result raised during Start still
                    // sets the event; the calling thread then blocks until OnResult fires.
                    var are = new AutoResetEvent(false);
                    crc.OnResult += () => are.Set();

                    crc.Start();
                    are.WaitOne();

                    return crc.Result;
                }
                else
                {
                    log.Warning("The certificate is not properly self-signed. Ignoring.");
                    return null;
                }
            }
        }

        private RegistrationResp RefreshCertificate(MyIdentity caIdentity, Certificate cert)
        {
            log.Info("Refreshing certificate [{0}].", cert);

            // The validity span grows by half, using integer tick arithmetic; for example, a
            // certificate valid for 10 days is re-issued valid for 15 days.
            var newValidity = TimeSpan.FromTicks((cert.ValidTo - cert.ValidFrom).Ticks * 3 / 2);
            var newDurability = TimeSpan.FromTicks((cert.CommentDurability).Ticks * 3 / 2);
            // When half again the old durability would exceed Consts.MaxCommentDurability, the
            // value comes from Utility.MaxSpan of that cap and the current durability instead.
            newDurability = newDurability > Consts.MaxCommentDurability ?
                Utility.MaxSpan(Consts.MaxCommentDurability, cert.CommentDurability) : newDurability;

            var res = Certificate.CreateFromCopy(cert, caIdentity.SignHash, newValidity, newDurability);
            log.Info("Certificate was refreshed to [{0}].", res);

            return new RegistrationResp(res, RegistrationResp.ResponseType.generated_new);
        }

        private void MotdEmission()
        {
            var myIdentity = layer2.identityWrapper.Identity;
            // The CA check runs on every tick, so a node whose identity is no longer a CA
            // publishes nothing even while the timer keeps firing.
            if (!myIdentity.Cert.IsCA()) return;

            // create MOTD
            var motd = new MOTD(myIdentity, layer2.myContact.NodeId, Consts.MotdDurability);
            var sign = new SignedEnvelope<MOTD>(motd, myIdentity);

            layer2.Publish(sign);
        }

        public void StartMotdEmission()
        {
            // Due time 0 publishes the first MOTD at once; the period is 20 seconds shorter than a
            // MOTD's durability, so each new MOTD appears before the previous one lapses.
            emissionTimer.Change(0, (long)(Consts.MotdDurability - TimeSpan.FromSeconds(20)).TotalMilliseconds);
        }
        public void StopMotdEmission()
        {
            emissionTimer.Change(-1, -1);
        }
    }
}
