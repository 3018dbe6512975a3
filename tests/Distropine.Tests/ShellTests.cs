/*
 * Drives a running program through its text command prompt and checks the answers it prints. Each
 * test starts one run from `ProgramRun.StartWithCa` on its own base port and usually adds more
 * instances. Added instances take the next ports (base+1, base+2), as the checked addresses show.
 * `Command` returns the printed answer. `Until` polls a command until a predicate holds, because
 * replication and lookups finish in the background. Many commands act on the selected instance, so
 * each `i n` comes before the commands meant for that instance.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Distropine.Tests
{
    public class ShellTests
    {
        [Fact]
        public void InstancesAreCreatedSwitchedAndShown()
        {
            using (var run = ProgramRun.StartWithCa(6140))
            {
                run.AddInstances(2);
                // Instance 0 plus the two added ones makes 3, and instance 0 stays selected after
                // the additions.
                Assert.Contains("Actual instance is 0 (from 3 total).", run.Command("i"));
                Assert.EndsWith("i1 CMD>", run.Command("i 1"));
                // There are only instances 0 to 2, so 9 is rejected and the selection stays at 1.
                Assert.Contains("Unexpected value. Ignored.", run.Command("i 9"));
                // A command that fails for an instance under 'all' leaves the chosen one selected.
                Assert.EndsWith("i1 CMD>", run.Command("all l2/lcmt localhost/page"));
                string info = run.Command("info");
                // With instance 1 selected, `info` reports its own port, base 6140 + 1.
                Assert.Contains("0.0.0.0:6141/", info);
                Assert.Contains("My nodeID long = ", info);
                Assert.Contains("Actual MyIdentity = []", info);
                Assert.Contains("L0 address mode = nonat, VirtualListeningPort = 6141.", info);
                Assert.Contains("GUI HTTP server at 127.0.0.1:6141", info);
                // `all` runs `info` on every instance, so one GUI line is expected per port 6140,
                // 6141 and 6142.
                Assert.Equal(3, Regex.Matches(run.Command("all info"), "GUI HTTP server at 127.0.0.1:614[012]").Count);
                // A failed `new 0` adds no instance, which the unchanged total on the next line
                // confirms.
                Assert.Contains("Error", run.Command("new 0"));
                Assert.Contains("(from 3 total)", run.Command("i"));
            }
        }

        [Fact]
        public void TheDhtIsInspected()
        {
            using (var run = ProgramRun.StartWithCa(6150))
            {
                run.AddInstances(2);
                // Expects at least one bucket line followed by a contact at one of the two added
                // instances' ports.
                Assert.Matches("#\\d+ \\(\\d+ contacts, 0 in cache\\)\\n\\tlocalhost:615[12]/", run.Command("l1/b"));

                // Each closest node's four-hex-digit ID is turned into its XOR distance from 4AF0.
                // For example, ID 4AF1 gives distance 1.
                var closest = Regex.Matches(run.Command("l1/closest 4af0"), "#\\d\\s+\\(([0-9A-F]{4})\\)").Cast<Match>()
                    .Select(m => Convert.ToInt32(m.Groups[1].Value, 16) ^ 0x4AF0).ToArray();
                Assert.Equal(3, closest.Length);
                // The nodes must come back ordered by ascending XOR distance.
                Assert.Equal(closest.OrderBy(d => d), closest);

                string lookup = run.Command("l1/nodelkp 4af0");
                Assert.Contains("localhost:6151/", lookup);
                Assert.Contains("localhost:6152/", lookup);

                // Waits until no session lines are listed, so the sessions opened by the lookup
                // have ended.
                run.Until("l1/sessions", answer => !answer.Contains("Session id="));
            }
        }

        [Fact]
        public void ParametersAreShownAndChanged()
        {
            using (var run = ProgramRun.StartWithCa(6160))
            {
                // command, shown before, new value, shown after, a bad value
                foreach (var p in new[]
                {
                    new[] { "l1/alpha", "Alpha = 3.", "5", "Alpha = 5.", "0" },
                    new[] { "l1/rep", "interval is 120.", "30", "interval is 30.", "-1" },
                    new[] { "l2/certexp", "certifiates is 3days.", "5", "certifiates is 5days.", "0" },
                    new[] { "l2/cmtexp", "certificates is 1days.", "4", "certificates is 4days.", "x" },
                    new[] { "l2/motdexp", "dataitems is 30mins.", "10", "dataitems is 10mins.", "-1" },
                })
                {
                    // Each row is checked in four steps: the default is shown, the new value is
                    // set, the new value is shown, and a bad value is rejected.
                    Assert.Contains(p[1], run.Command(p[0]));
                    run.Command(p[0] + " " + p[2]);
                    Assert.Contains(p[3], run.Command(p[0]));
                    Assert.Contains("Unexpected value.", run.Command(p[0] + " " + p[4]));
                }
            }
        }

        [Fact]
        public void ItemsArePushedToNewContactsAndReplicated()
        {
            using (var run = ProgramRun.StartWithCa(6170))
            {
                // The first instance's replication loop may already sleep for the old interval,
                // so the new instances replicate.
                run.Command("l1/rep 3");
                run.AddInstances(2);
                run.Command("i 1");
                // Instance 1 must receive an identity card item pushed to it as a new contact.
                run.Until("l2/lht", table => table.Contains("IDC nickhash="));

                run.Command("i 0");
                // Logging in as the CA publishes a MOTD item that instance 2 has to receive.
                run.Command("l2/lin ca secret");
                run.Command("i 2");
                run.Until("l2/lht", table => table.Contains("MOTD key="));
                run.Command("i 1");
                // With the 3-second interval, at least two keys must be queued for replication.
                run.Until("l1/replq", queue => Regex.Matches(queue, "Key = [0-9A-F]{4}, Next replication = ").Count >= 2);
                // Instance 1 can drop instance 2's table. Instance 2 then starts empty, and the
                // MOTD only comes back through replication.
                Assert.Contains("Instance 2, LHT dropped.", run.Command("l2/droplht 2"));
                run.Command("i 2");
                Assert.DoesNotContain("MOTD key=", run.Command("l2/lht"));
                run.Until("l2/lht", table => table.Contains("MOTD key="));
            }
        }

        [Fact]
        public void AUserRegistersWithTheCaFoundThroughItsMotd()
        {
            using (var run = ProgramRun.StartWithCa(6180))
            {
                run.AddInstances(1);
                run.Command("i 1");
                // No CA is logged in yet, so there is no MOTD to find a CA through and
                // registration fails.
                Assert.Contains("Registration failed. Unable to contact a CA.", run.Command("l2/reg carol pw"));

                run.Command("i 0");
                run.Command("l2/lin ca secret");
                run.Command("i 1");
                run.Until("l2/lht", answer => answer.Contains("MOTD key="));
                string registration = run.Command("l2/reg bob pw");
                Assert.Contains("Found CA contact [localhost:6180/", registration);
                Assert.Contains("Registration finished successfully. New identity: [MyIdentity", registration);
                Assert.Contains("nick=\"bob\"", run.Command("info"));
                run.Command("i 0");
                // The CA's table must end up with two identity cards: its own and bob's.
                run.Until("l2/lht", answer => Regex.Matches(answer, "IDC nickhash=").Count == 2);

                run.Command("i 1");
                // Registering bob a second time is refused because the nickname is taken.
                Assert.Contains("CA refused to register this nickname", run.Command("l2/reg bob pw"));
            }
        }

        [Fact]
        public void UsersLogInAndOut()
        {
            // The CA's password is given as "Secret" here, so the lower-case "secret" below must
            // fail.
            using (var run = ProgramRun.StartWithCa(6190, "Secret"))
            {
                Assert.Contains("Logged-in successsfully as \"ca\".", run.Command("l2/lin ca Secret"));
                Assert.Contains("nick=\"ca\"", run.Command("info"));
                // The card exists but the wrong password cannot open it.
                Assert.Contains("Identity card found, MyIdentity could not be created (bad pwd?).", run.Command("l2/lin ca secret"));
                Assert.Contains("No identity card found", run.Command("l2/lin nobody pw"));
                run.Command("l2/lout");
                Assert.Contains("Actual MyIdentity = []", run.Command("info"));
            }
        }

        [Fact]
        public void ACommentIsStoredAtTheClosestNodesWithItsDirectoryReferences()
        {
            using (var run = ProgramRun.StartWithCa(6200))
            {
                run.AddInstances(1);
                // Storing a comment before anyone is logged in is refused.
                Assert.Contains("User must be signed-in to perform this operation.", run.StoreComment("www.example.com/page1", "Anonymous"));

                run.Command("l2/lin ca secret");
                run.StoreComment("www.example.com/page1", "First comment");
                run.Command("i 1");
                // Waits for the top-level directory reference. The checks that follow expect the
                // comment and its lower-level reference to be in the same table.
                string table = run.Until("l2/lht", answer => answer.Contains("'com'->'example.com'"));
                Assert.Contains("CMT: www.example.com/page1", table);
                Assert.Contains("| ca        | First%20comment", table);
                Assert.Contains("DIR: 'example.com'->'www.example.com/page1'", table);
            }
        }

        [Fact]
        public void CommentsAreLookedUpFromAnotherInstance()
        {
            using (var run = ProgramRun.StartWithCa(6210))
            {
                run.AddInstances(2);
                run.Command("l2/lin ca secret");
                run.StoreComment("www.example.com/page1", "Looked-up comment");
                run.Command("i 2");
                run.Until("l2/lht", answer => answer.Contains("CMT:"));
                // Instance 2 drops its own table, so the lookup below has to fetch the comment
                // from other nodes.
                run.Command("l2/droplht 2");

                string lookup = run.Command("l2/lcmt www.example.com/page1 5");
                Assert.Contains("http://www.example.com/page1\t| ca\t| Looked-up%20comment", lookup);
                Assert.Contains("DirectoryRef key=", lookup);
                Assert.Contains("child=\"www.example.com/page1\"", lookup);
                Assert.Contains("LookupCommentsContext finished.", lookup);
                Assert.Contains("LookupThreadRefContext finished.", lookup);
            }
        }

        [Fact]
        public void TheLocalTableIsListedAndDropped()
        {
            using (var run = ProgramRun.StartWithCa(6220))
            {
                run.Command("l2/lin ca secret");
                run.StoreComment("www.example.com/page1", "Listed");
                // Keeps only the table's item lines, without prompt lines or blank lines, so each
                // one can be matched against the four item kinds.
                string[] lines = run.Until("l2/lht", answer => answer.Contains("DIR: 'com'"))
                    .Split('\n').Where(l => !l.Contains("CMD>") && l.Trim() != "").ToArray();
                Assert.All(lines, l => Assert.Matches("^(CMT: |DIR: |IDC |MOTD )", l));
                Assert.Contains(lines, l => l.StartsWith("CMT: www.example.com/page1"));

                run.AddInstances(1);
                run.Command("i 1");
                run.Until("l2/lht", answer => answer.Contains("IDC "));
                Assert.Contains("Instance 1, LHT dropped.", run.Command("l2/droplht 1"));
                // `droplht 1` clears instance 1's table, and the check right after sees no card in
                // it.
                Assert.DoesNotContain("IDC ", run.Command("l2/lht"));
                // Instance 7 does not exist, so nothing is dropped.
                Assert.Contains("Unexpected instance nr. 7. Ignored.", run.Command("l2/droplht 7"));
                // With no number given, the tables of all instances are dropped, as the `all
                // l2/lht` check confirms.
                run.Command("l2/droplht");
                Assert.DoesNotContain("IDC ", run.Command("all l2/lht"));
            }
        }

        [Fact]
        public void LoggingIsFilteredByLayerAndInstance()
        {
            using (var run = ProgramRun.StartWithCa(6230))
            {
                // The minimum level is 3 by default, so the INFO node line is not logged at first.
                Assert.Contains("Loglevel: Min=3, Max=2147483647.", run.Command("loglevel"));
                Assert.DoesNotContain("|INFO|UDP(6230) nodeID", run.Log);
                // Lowering the level makes the added instance's INFO line on port 6231 appear.
                run.Command("loglevel 0 10");
                run.AddInstances(1);
                Assert.Contains("|INFO|UDP(6231) nodeID", run.Log);

                // `logthis` limits logging to the selected instance 0. Recording the log length
                // first lets `Substring` look only at output written after this point.
                run.Command("logthis");
                int before = run.Log.Length;
                run.Command("l1/nodelkp 4af0");
                string filtered = run.Log.Substring(before);
                Assert.Contains("|INFO|UDP(6230) nodeID", filtered);
                Assert.DoesNotContain("|INFO|UDP(6231) nodeID", filtered);

                // `logall` turns logging on again for every instance, so port 6231's lines return.
                run.Command("logall");
                before = run.Log.Length;
                run.Command("l1/nodelkp 4af0");
                Assert.Contains("|INFO|UDP(6231) nodeID", run.Log.Substring(before));
            }
        }

        [Fact]
        public void TheUpnpSystemIsReported()
        {
            using (var run = ProgramRun.StartWithCa(6240))
            {
                // UPnP is never initialised in these runs, so the external IP is expected to be
                // empty.
                Assert.Matches("UPnP system\\. State=\\[notInit\\], LocalIP=\\[\\d+\\.\\d+\\.\\d+\\.\\d+\\], ExternalIP=\\[\\]\\.", run.Command("l0/upnp"));
            }
        }

        [Fact]
        public void HelpListsTheCommandsAndUnknownOnesAreReported()
        {
            using (var run = ProgramRun.StartWithCa(6250))
            {
                string help = run.Command("?");
                Assert.Contains("l2/scmt   Stores to DHT a comment", help);
                Assert.Contains("l1/nodelkp For given key starts node loopkup", help);
                Assert.Contains("Bad commnand 'bogus'", run.Command("bogus"));
            }
        }
    }
}
