/*
 * Provides an interactive console over a list of in-process Layer3 nodes, sending each typed line
 * to a handler found in a table that maps a name to an action and a help text. Run starts the read
 * loop on another thread. That loop builds the table, prints help, then reads lines forever,
 * lower-cases the command name and passes the whole split line to the handler, so index 0 holds
 * the command name. Handlers act on the instance chosen by actualNr, which "i" changes and "all"
 * steps across every instance. Asynchronous contexts are started and then awaited with an
 * AutoResetEvent that their OnFinished sets, so the shell blocks until each one ends.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.JScript;
using Distropine.Layer0;
using Distropine.Layer1;
using Distropine.Layer2;
using Distropine.Layer3;
using System.Collections.Generic;


namespace Distropine
{
    public class Shell
    {
        List<Layer3.Layer> instances;
        int httpPortBaseIndex;
        int udpPortBaseIndex;
        /// <summary>
        /// Port bases are stored as given; CreateInstances adds the instance's list index to them.
        /// Passing null throws at once, because every command indexes into instances.
        /// </summary>
        public Shell(List<Layer3.Layer> instances, int httpPortBaseIndex, int udpPortBaseIndex)
        {
            if (instances == null)
                throw new ArgumentNullException();
            this.instances = instances;
            this.udpPortBaseIndex = udpPortBaseIndex;
            this.httpPortBaseIndex = httpPortBaseIndex;
        }
        /// <summary>
        /// Every per-instance command reads through this property, so changing actualNr (as All
        /// does) moves all such commands to another node. It throws if actualNr is outside the
        /// list.
        /// </summary>
        Layer3.Layer actualInstance { get { return instances[actualNr]; } }
        int actualNr = 0;
        /// <summary>
        /// Filled only by init_cmds at the start of ShellLoop, so HelpCmd and All depend on
        /// ShellLoop having run first. Keys must be lower case to match the lower-cased input.
        /// </summary>
        Dictionary<string, KeyValuePair<Action<string[]>, string>> cmds;
        public void Run()
        {
            // Returns immediately; the console loop keeps running on the thread that
            // MyAction.RunAsync uses.
            MyAction.RunAsync(ShellLoop);
        }

        private KeyValuePair<Action<string[]>, string> Entry(Action<string[]> act, string desc)
        {
            return new KeyValuePair<Action<string[]>, string>(act, desc);
        }

        void init_cmds()
        {
            // Dictionary keys are unique, so adding two commands with the same name throws when
            // the table is built.
            cmds = new Dictionary<string, KeyValuePair<Action<string[]>, string>>()
            {
                {
                    "i", Entry(InstanceCmd, "Prints or changes current instance number.")
                }
                ,
                {
                    "new", Entry(NewInstanceCmd, "Creates a new instance (and starts a bootstrap on it).")
                }
                ,
                {
                    "all", Entry(All, "Applies the same cmd from argument against all instances.")
                }
                ,
                {
                    "info", Entry(InfoCmd, "Prints info about actual instance.")
                }
                ,
                //L0
                {
                    "l0/upnp", Entry(Upnp, "Returns report of UPnP system of this program instance.")
                }
                ,
                //L1
                {
                    "l1/alpha", Entry(AlphaCmd, "Prints or changes current alpha parameter of DHT Kademlia.")
                }
                ,{
                    "l1/b", Entry(BucketsCmd, "K-buckets listing of actual instance.")
                }
                ,{
                    "l1/closest", Entry(GetClosestPeers, "For given key returns K closest peers in the overlay.")
                }
                ,{
                    "l1/nodelkp", Entry(NodeLookup, "For given key starts node loopkup alg. from actual instance.")
                }
                ,{
                    "l1/rep", Entry(RepublCmd, "Prints or changes current replication interval of LHT.")
                }
                ,{
                    "l1/replq", Entry(ShowReplQueue, "Shows current state of replication queue of actual instance.")
                }
                ,{
                    "l1/sessions", Entry(SessionsCmd, "Listing of all active sessions of actual instance.")
                }
                ,
                //L2
                {
                    "l2/certexp", Entry(ChangeCertExpir, "Shows/changes expiratory time (days) of newly issued certs.")
                }
                ,{
                    "l2/cmtexp", Entry(ChangeCommentExpir, "Shows/changes comment durability (days) assigned to newly issued certs.")
                }
                ,{
                    "l2/droplht", Entry(DropLhtCmd, "Removes a content of actual/list of/all instances.")
                }
                ,{
                    "l2/lcmt", Entry(LookupComments, "Lookups a comments in DHT.")
                }
                ,{
                    "l2/lht", Entry(LhtCmd, "LHT listing of actual instance.")
                }
                ,{
                    "l2/lin", Entry(LoginCmd, "Login a user based on their name/pwd.")
                }
                ,{
                    "l2/lout", Entry(LogoutCmd, "Logout a momentary logged user.")
                }
                ,{
                    "l2/motdexp", Entry(ChangeMotdExpir, "Shows/changes durability (in minutes) of CA MOTD dataitems.")
                }
                ,{
                    "l2/reg", Entry(RegisterCmd, "Registers a new user against CA instances from cfg.")
                }
                ,{
                    "l2/scmt", Entry(StoreComment, "Stores to DHT a comment on account of momentary signed-in user.")
                }
                , //misc
                {
                    "loglevel",
                    Entry(LogLevelCmd, "Sets min & max log levels of logged messages.")
                }
                ,
                { 
                    "logthis",
                    Entry(LogThis, "Only log messages from actual instance will be logged.")
                }
                ,
                {
                    "logall",
                    Entry(LogAll, "Cancels LogThis effect. Log messages from all instances will be logged.")
                }
                ,
                {
                    "?",
                    Entry(HelpCmd, "Help.")
                }
            };
        }

        /// <summary>
        /// Never returns. Each handler's exception is caught and printed, so a bad command or
        /// argument leaves the loop running.
        /// </summary>
        void ShellLoop()
        {
            init_cmds();
            Console.WriteLine();
            HelpCmd(null);
            Console.WriteLine();
            Console.WriteLine("For list of cmds type '?'.");

            while (true)
            {
                Console.Write("i{0} CMD>", actualNr);

                // At end of input ReadLine yields null; mapping it to an empty line makes the loop
                // skip it instead of failing.
                var l = Console.ReadLine() ?? "";
                // Only the command name is lower-cased before dispatch, so command names must be
                // registered in lower case; arguments such as passwords and URLs keep their case.
                var cmd = l.Trim().Split(' ');
                cmd[0] = cmd[0].ToLower();
                // Split always returns at least one element, so an empty or blank line reaches the
                // cmdname == "" check below instead of this one.
                if (cmd.Length == 0)
                    continue;
                
                // Consecutive spaces produce empty arguments, so "lin  nick pwd" splits into four
                // parts and fails the argument-count checks of handlers that require an exact
                // count.
                try
                {
                    var cmdname = cmd[0];
                    if (cmdname == "")
                        continue;

                    if (cmds.ContainsKey(cmdname))
                    {
                        var cmdact = cmds[cmdname].Key;
                        cmdact(cmd);
                    }
                    else
                        Console.WriteLine("Bad commnand '{0}'", cmdname);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error {0}", ex);
                }
            }
        }
        /// <summary>
        /// Runs the named command once for every instance by temporarily moving actualNr, then
        /// restores it, also when the subcommand throws.
        /// </summary>
        void All(string[] cmd)
        {
            if (cmd.Length <= 1)
            {
                Console.WriteLine("Invokes some cmd against all other cmds");
                return;
            }
            // The local copy shadows the field; the loop below writes this.actualNr, and the copy
            // is what gets restored.
            var actualNr = this.actualNr;

            var subcmdname = cmd[1].ToLower();
            // Dropping "all" makes the subcommand receive an array that starts with its own name,
            // just as a direct call would. For example "all info" calls InfoCmd with ["info"] once
            // per instance.
            var scmd = cmd.Skip(1).ToArray();
            if (cmds.ContainsKey(subcmdname))
            {
                for (int i = 0; i < instances.Count; i++)
                {
                    this.actualNr = i;
                    Console.WriteLine("\nInstance {0}, [port={1}, nodeID={2}]",
                        i,
                        actualInstance.layer2.layer1.myContact.IpEnd.Port,
                        actualInstance.layer2.layer1.myContact.NodeId);
                    Console.WriteLine("---------------------------------------------");
                    var subcmdact = cmds[subcmdname].Key;
                    try { subcmdact(scmd); }
                    catch { this.actualNr = actualNr; throw; }
                }
            }
            else
                Console.WriteLine("Bad commnand '{0}'", subcmdname);

            this.actualNr = actualNr;
        }
        /// <summary>
        /// Ignores its argument, which lets ShellLoop call it with null. Names are padded to 9
        /// characters so the descriptions line up in one column.
        /// </summary>
        void HelpCmd(string[] cmd)
        {
            Console.WriteLine("Cmd\tDesc");
            Console.WriteLine("------------------------------------------------------------");

            foreach (var c in cmds.Keys)
                Console.WriteLine("{0} {1}", c.PadRight(9), cmds[c].Value);
        }

        void SessionsCmd(string[] cmd)
        {
            foreach (var s in actualInstance.layer2.layer1.layer0.ListSessions)
                Console.WriteLine(s);
        }
        void LoginCmd(string[] cmd)
        {
            if (cmd.Length != 3)
            {
                Console.WriteLine("Expected arguments: nickname pwd");
                return;
            }
            // Blocks the shell thread until the login context reports it has finished; the login
            // runs without a timeout.
            var are = new AutoResetEvent(false);
            string nick = cmd[1];
            string pwd = cmd[2];
            var loginContext = new LoginContext(actualInstance.layer2,
                                                nick, pwd);
            loginContext.OnFinished += (senderContext) =>
                                       {
                                           are.Set();
                                       };
            loginContext.Start();
            are.WaitOne();
            // Only BadPwd and NotFound count as failures; any other result is reported as a
            // successful login.
            if(loginContext.result == LoginContext.LoginResult.BadPwd)
                Console.WriteLine("Identity card found, MyIdentity could not be created (bad pwd?).");
            else
                if(loginContext.result == LoginContext.LoginResult.NotFound)
                    Console.WriteLine("No identity card found");
                else
                    Console.WriteLine("Logged-in successsfully as \"{0}\".", nick);
        }
        void LogoutCmd(string[] cmd)
        {
            this.actualInstance.layer2.identityWrapper.LogoutUser();
        }
        void RegisterCmd(string[] cmd)
        {
            if (cmd.Length != 3)
            {
                Console.WriteLine("Expected arguments: nickname pwd");
                return;
            }
            var nickname = cmd[1];
            var pwd = cmd[2];
            var l2 = this.actualInstance.layer2;
            var rc = RegisterContext.CreateRegistration(l2, nickname, pwd);
            // Counts CA responses, including refusals. It is incremented inside the callback and
            // read only after WaitOne, so a value of 0 at the end means no CA answered at all.
            var contactedCasCount = 0;
            var are = new AutoResetEvent(false);
            rc.OnContactingCa += (contact) => Console.WriteLine("Found CA contact [{0}]. Going to register against it.", contact);
            rc.OnCaResponds += (contact, caResp) =>
                               {
                                   contactedCasCount++;
                                   // The message depends on the context's overall RegResp, not on
                                   // the caResp passed to this callback.
                                   if (rc.RegResp == RegistrationResp.ResponseType.generated_new)
                                       Console.WriteLine("Registration finished successfully. New identity: [{0}].",
                                                         rc.ResultIdentity);
                                   else
                                       Console.WriteLine("CA refused to register this nickname, message NICKNAME OCCUPIED was returned.");
                               };
            rc.OnFailedContactCa += (contact, v) => Console.WriteLine("Registration attempt has failed: {0}", v.Msg);
            rc.OnFinished += (senderContext) =>
                             {
                                 are.Set();
                             };
            rc.Start();
            are.WaitOne();
            // A null ResultIdentity means no identity was produced. The CA count then separates
            // "no CA reached" from "CA reached but registration did not succeed".
            if (rc.ResultIdentity == null)
                if (contactedCasCount == 0)
                    Console.WriteLine("Registration failed. Unable to contact a CA.");
                else
                    Console.WriteLine("Registration failed.");
        }
        /// <summary>
        /// Walks bucket indices 0 to 159 and prints only buckets that hold contacts. A bucket with
        /// an empty contact list is skipped even if its cache has entries, while the cache size is
        /// shown only as a count.
        /// </summary>
        void BucketsCmd(string[] cmd)
        {
            var b = actualInstance.layer2.layer1.buckets;
            for (int i = 0; i < 160; i++)
            {
                var t = b.BucketsForListing(i);
                var l = t.Item1.ToArray();
                var c = t.Item2.ToArray();
                if (l.Length > 0)
                {
                    Console.WriteLine("#{0} ({1} contacts, {2} in cache)", i, l.Length, c.Length);
                    foreach (var ci in l)
                        Console.WriteLine("\t{0}", ci);
                }
            }
        }

        void InfoCmd(string[] cmd)
        {
            var l2 = actualInstance.layer2;
            var l0 = l2.layer1.layer0;
            Console.WriteLine("{0}", l2.myContact);
            Console.WriteLine("My nodeID long = {0}", l2.myContact.NodeId.ToLongString());
            Console.WriteLine("Actual MyIdentity = [{0}]", l2.identityWrapper.Identity);
            Console.WriteLine("L0 address mode = {0}, VirtualListeningPort = {1}.", l0.AddressMode,
                              l0.VirtualListeningPort);
            Console.WriteLine("GUI HTTP server at {0}", actualInstance.httpServer.localendpoint);
        }

        void StoreComment(string[] cmd)
        {
            // Needs exactly one argument, the URL. The comment body is read as a separate console
            // line, so it can contain spaces that the command line would split apart.
            if (cmd.Length != 2)
            {
                Console.WriteLine("Expected argument: url");
                return;
            }
            Console.WriteLine("Type comment body:");
            var body = Console.ReadLine();
            var url = cmd[1];
            var myurl = new MyUrl(url);
            actualInstance.layer2.Publish(myurl, body);
        }

        void LookupComments(string[] cmd)
        {
            if (cmd.Length < 2)
            {
                Console.WriteLine("Expected arguments: URL [max_count=inf]");
                return;
            }
            
            var url = cmd[1];
            var myurl = new MyUrl(url);
            // int.Parse throws on a non-numeric count, and ShellLoop then prints the error. With
            // no count given, int.MaxValue means no limit is applied.
            var maxCount = cmd.Length > 2 ? int.Parse(cmd[2]) : int.MaxValue;

            var are1 = new AutoResetEvent(false);
            var are2 = new AutoResetEvent(false);
            // Uses the current UTC time as the reference point for the comment lookup.
            var condition = new LookupCommentsCondition(myurl, DateTime.UtcNow, maxCount);
            var clc = new LookupCommentsContext(condition, actualInstance.layer2);
            clc.OnDataItem += comment => Console.WriteLine(comment);

            clc.OnFinished += (senderContext) => 
                            {
                            are1.Set();
                            };
            // The comment lookup and the thread-reference lookup below run at the same time, each
            // with its own event, so their printed items may interleave.
            clc.Start();

            var lcc = new LookupThreadRefContext(myurl, actualInstance.layer2);
            lcc.OnDataItem += tr => Console.WriteLine(tr);
            lcc.OnFinished += (senderContext) =>
                              {
                                  are2.Set();
                              };
            lcc.Start();

            // Waits for the comment lookup first and then the thread-reference lookup. Both must
            // finish before the shell prompts again, whichever ends first.
            are1.WaitOne();
            Console.WriteLine("{0} finished.", clc.GetType().Name);
            are2.WaitOne();
            Console.WriteLine("{0} finished.", lcc.GetType().Name);
        }

        void LhtLister(DataItem di)
        {
            if(di is Comment)
            {
                var c = di as Comment;
                // Each PadRight followed by Substring gives a fixed-width column: short text is
                // padded and long text is cut. For example "abc" becomes "abc" plus 32 spaces, and
                // a 50-character URL keeps its first 35 characters. JScript escape percent-encodes
                // the body, so newlines in it cannot break the row.
                Console.WriteLine("CMT: {0}| {1}| {2}", (c.URL.StrDomain + (c.URL.Path ?? "")).PadRight(35).Substring(0,35), c.Nickname.PadRight(10).Substring(0, 10), GlobalObject.escape(c.Body).PadRight(26).Substring(0, 26));
            }
            else if(di is DirectoryRef)
            {
                var tr = di as DirectoryRef;
                var s = string.Format("'{0}'->'{1}'", tr.ParentUrl, tr.ChildUrl);
                // The parent-to-child pair gets the same pad-and-cut treatment to 63 characters,
                // followed by the expiry as day, month, hour and minute.
                Console.WriteLine("DIR: {0}{1}", s.PadRight(63).Substring(0, 63), tr.ValidTo.ToString("dd.MM. HH:mm"));
            }
            else
                Console.WriteLine(di);
        }

        void LhtCmd(string[] cmd)
        {
            actualInstance.layer2.lht.Listing(LhtLister);
        }

        void LogLevelCmd(string[] cmd)
        {
            if (cmd.Length == 1)
            {
                Console.WriteLine("Loglevel: Min={0}, Max={1}.", MyLogger.minLogLevel, MyLogger.maxLogLevel);
                Console.WriteLine("For change, type desired values min, max as arguments of loglevel.");
            }
            else if (cmd.Length == 3)
            {
                decimal min;
                // Parsing failures throw, and ShellLoop prints them. Both values are parsed before
                // either is assigned, so a bad max also leaves min unchanged.
                if (!Decimal.TryParse(cmd[1], out min))
                    throw new ArgumentException("Bad min treshold");
                decimal max;
                if (!Decimal.TryParse(cmd[2], out max))
                    throw new ArgumentException("Bad max treshold");

                MyLogger.minLogLevel = min;
                MyLogger.maxLogLevel = max;
            }
            else
                Console.WriteLine("2 args needed: minLogLevel, maxLogLevel.");
        }
        void LogThis(string[] cmd)
        {
            // The filter is a global static on MyLogger, so it affects logging for every instance
            // in the process.
            MyLogger.mycontactFilter = actualInstance.layer2.myContact.NodeId;
            Console.WriteLine("Only log messages from actual instance will be logged to Distropine log file.");
            Console.WriteLine("To cancel this setting use command logall.");
        }
        void LogAll(string[] cmd)
        {
            MyLogger.mycontactFilter = DhtAddress.zero;
            Console.WriteLine("Log messages from all running instances will be logged to Distropine log file.");
        }
        void ChangeCertExpir(string[] cmd)
        {
            if (cmd.Length == 1)
            {
                Console.WriteLine("Expiration time of newly issued certifiates is {0}days.", Consts.BaseCertDurability.TotalDays);
                Console.WriteLine("For change, type desired value (may be float).");
            }
            else
            {
                // The initial value is overwritten by TryParse, which sets days to 0 on failure;
                // the days > 0 test then rejects both unparsable and non-positive input. Parsing
                // follows the current culture's decimal separator. For example "2.5" sets 2.5
                // days.
                double days = Consts.BaseCertDurability.TotalDays;
                if (double.TryParse(cmd[1], out days) && days > 0)
                    Consts.BaseCertDurability = TimeSpan.FromDays(days);
                else Console.WriteLine("Unexpected value.");
            }
        }
        void ChangeMotdExpir(string[] cmd)
        {
            if (cmd.Length == 1)
            {
                Console.WriteLine("Durability of MOTD dataitems is {0}mins.", Consts.MotdDurability.TotalMinutes);
                Console.WriteLine("For change, type desired value (may be float).");
            }
            else
            {
                // Same pattern as ChangeCertExpir but in minutes. A failed parse or a value of 0
                // or less leaves MotdDurability unchanged.
                double mins = Consts.MotdDurability.TotalMinutes;
                if (double.TryParse(cmd[1], out mins) && mins > 0)
                    Consts.MotdDurability = TimeSpan.FromMinutes(mins);
                else Console.WriteLine("Unexpected value.");
            }
        }
        void ChangeCommentExpir(string[] cmd)
        {
            if (cmd.Length == 1)
            {
                Console.WriteLine("Comment durability assigned to newly issued certificates is {0}days.",
                    Consts.BaseCommentDurability.TotalDays);
                Console.WriteLine("For change, type desired value (may be float).");
            }
            else
            {
                // Same pattern for comment durability in days. The change applies to newly issued
                // certificates, per the command's help text.
                double days = Consts.BaseCommentDurability.TotalDays;
                if (double.TryParse(cmd[1], out days) && days > 0)
                    Consts.BaseCommentDurability = TimeSpan.FromDays(days);
                else Console.WriteLine("Unexpected value.");
            }
        }
        void InstanceCmd(string[] cmd)
        {
            if (cmd.Length == 1)
            {
                Console.WriteLine("Actual instance is {0} (from {1} total).\nFor change, type new value as an argument.", actualNr, instances.Count);
            }
            else
            {
                int nr = this.actualNr;
                // Accepts only indices 0 to Count-1. With 3 instances, "i 2" selects the last one
                // and "i 3" is rejected, leaving actualNr unchanged.
                if (int.TryParse(cmd[1], out nr) && nr >= 0 && nr < instances.Count)
                    this.actualNr = nr;
                else Console.WriteLine("Unexpected value. Ignored.");
            }
        }
        void AlphaCmd(string[] cmd)
        {
            if (cmd.Length == 1)
                Console.WriteLine("Alpha = {0}.\nFor change, type new value as an argument.", Consts.alpha);
            else
            {
                int a = Consts.alpha;
                // Alpha must be at least 1; 0 and negative values are ignored.
                if (int.TryParse(cmd[1], out a) && a >= 1)
                    Consts.alpha = a;
                else Console.WriteLine("Unexpected value. Ignored.");
            }
        }
        void RepublCmd(string[] cmd)
        {
            if (cmd.Length == 1)
                Console.WriteLine("Actual republish interval is {0}.\nFor change, type desired republish interval (in secs) as argument of rep.",
                    Consts.ReplicationInterval);
            else
            {
                int ri = Consts.ReplicationInterval;
                // Unlike alpha, 0 is accepted as a replication interval; only negative or
                // unparsable values are rejected.
                if (int.TryParse(cmd[1], out ri) && ri >= 0)
                    Consts.ReplicationInterval = ri;
                else Console.WriteLine("Unexpected value.");
            }
        }

        void DropLhtCmd(string[] cmd)
        {
            // With no arguments, the LHT of every instance is dropped, and nothing is printed.
            if (cmd.Length == 1)
            {
                for (int i = 0; i < instances.Count; i++)
                    instances[i].layer2.lht.Drop();
            }
            else
            {
                // Each listed index is checked on its own, so invalid entries are reported and
                // skipped while valid ones are still dropped. For example "droplht 0 x 9" with 3
                // instances drops only instance 0.
                for (int ci = 1; ci < cmd.Length; ci++)
                {
                    int nr;
                    if (int.TryParse(cmd[ci], out nr) && nr >= 0 && nr < instances.Count)
                    {
                        instances[nr].layer2.lht.Drop();
                        Console.WriteLine("Instance {0}, LHT dropped.", nr);
                    }
                    else Console.WriteLine("Unexpected instance nr. {0}. Ignored.", cmd[ci]);
                }
            }
        }

        void NewInstanceCmd(string[] cmd)
        {
            if (cmd.Length != 2)
            {
                Console.WriteLine("Expected arguments: nr_instances");
                return;
            }
            // int.Parse throws on non-numeric input, and a count of 0 or less throws
            // ArgumentException. ShellLoop prints either one.
            int nrInstances = int.Parse(cmd[1]);
            if (nrInstances <= 0)
                throw new ArgumentException();
            // The old count is taken before CreateInstances grows the list, so the new nodes sit
            // at consecutive indices after it. For example, with 3 existing, "new 2" creates and
            // bootstraps indices 3 and 4.
            int currentlyOwnedInstances = instances.Count;
            CreateInstances(nrInstances);
            Console.WriteLine("Starting Bstrap proc...");
            var newInstances = Enumerable.Range(currentlyOwnedInstances, nrInstances);
            BootstrapInstances(newInstances);
        }

        void GetClosestPeers(string[] cmd)
        {
            if (cmd.Length != 2)
            {
                Console.WriteLine("Expected argument: NodeID suffix (e.g.: 4AF0)");
                return;
            }

            var key = DhtAddress.Parse(cmd[1]);
            var comp = new DhtAddress.Comparer(key);
            // Looks only at this process's instances, not the wider overlay. It sorts their node
            // IDs with a comparer built from the key and keeps the first Consts.k_, pairing each
            // with its list index for display.
            var relClose =
                instances.Select((l3, ix) => Tuple.Create(ix, l3.layer2.myContact.NodeId)).OrderBy(t => t.Item2, comp).
                    Take(Consts.k_);
            Console.WriteLine("Instance NodeID");
            foreach (var x in relClose)
            {
                Console.WriteLine("#{0} ({1})", x.Item1.ToString().PadRight(8), x.Item2);
            }
        }
        void NodeLookup(string[] cmd)
        {
            if (cmd.Length != 2)
            {
                Console.WriteLine("Expected argument: DhtAddress prefix (e.g.: 4AF0)");
                return;
            }

            var key = DhtAddress.Parse(cmd[1]);            
            var are = new AutoResetEvent(false);
            // Runs a node lookup from the current instance's layer1 and blocks until it finishes,
            // then prints whatever ReturnedContacts holds.
            var lkc = new LookupNodeContext(key, actualInstance.layer2.layer1);
            lkc.OnFinished += (senderContext) =>
                              {
                                  are.Set();
                              };
            lkc.Start();
            are.WaitOne();
            for (int i = 0; i < lkc.ReturnedContacts.Length; i++)
            {
                Contact c = lkc.ReturnedContacts[i];
                Console.WriteLine("{0}", c);
            }
        }
        void ShowReplQueue(string[] cmd)
        {
            actualInstance.layer2.lht.ListingQueue();
        }
        void Upnp(string[] cmd)
        {
            Console.WriteLine("UPnP system. State=[{0}], LocalIP=[{1}], ExternalIP=[{2}].", UPnP.State, UPnP.LocalIp,
                              UPnP.ExternalIp);
        }

        void CreateInstances(int nr)
        {
            int alreadyOwned = instances.Count;
            // Instance i gets ports httpPortBaseIndex + i and udpPortBaseIndex + i, so list
            // position and ports stay in step. For example, with bases 8000 and 9000, index 3 uses
            // 8003 and 9003.
            for (int i = alreadyOwned; i < alreadyOwned + nr; i++)
            {
                var httpport = httpPortBaseIndex + i;
                var udpport = udpPortBaseIndex + i;
                var l3 = new Layer3.Layer(httpport, udpport);
                instances.Add(l3);
                Console.Write('*');
            }
            Console.WriteLine();
        }

        void BootstrapInstances(IEnumerable<int> which)
        {
            Console.WriteLine("Bootstrapping instances in random order...");
            // which.ToArray() gives RandomPermutation its own array, so its in-place overwriting
            // does not touch the caller's sequence.
            var randWhich = RandomPermutation(which.ToArray());
            // Bootstrapping runs in the background and the command returns at once. Each
            // instance's failure is caught and printed so the rest still run, with a one-second
            // pause after each successful bootstrap.
            MyAction.RunAsync(() =>
                              {
                                  foreach (var i in randWhich)
                                  {
                                      try
                                      {
                                          instances[i].Bootstrap();
                                          Thread.Sleep(1000);
                                      }
                                      catch (Exception ex)
                                      {
                                          Console.WriteLine("Error when bstrapping instance {0}. {1}", i, ex);
                                      }
                                  }
                              });
        }

        /// <summary>
        /// Picks each element at random from the part of arr not yet used, then moves the last
        /// unused element into the chosen slot and shrinks that part by one. Each element is
        /// therefore taken exactly once. The input array is overwritten along the way, so callers
        /// must pass a copy they no longer need.
        /// </summary>
        public T[] RandomPermutation<T>(T[] arr)
        {
            var rnd = new Random();
            int toTheEnd = arr.Length;
            var res = new T[toTheEnd];
            for (int i = 0; i < arr.Length; i++)
            {
                int randIx = rnd.Next(toTheEnd);
                res[i] = arr[randIx];

                //swap.. 
                arr[randIx] = arr[toTheEnd - 1];
                toTheEnd--;
            }
            return res;
        }
    }
}
