/*
 * Tests program start-up in a fresh or reused folder. A first start without a config asks for the
 * CA's nick and password and writes a config holding key XML. A second start in the same folder
 * asks nothing and keeps the node ID and the table. A bad argument ends start-up with a fatal
 * error. The tests also check that a `.crx` in the folder is registered as an external Chrome
 * extension, and that closing the program's window through `xdotool` ends the process with code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Distropine.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartMakesTheCaAndASecondStartKeepsNodeAndTable()
        {
            const int port = 6110;
            // A folder without a config makes the program create the CA and prompt for its
            // identity.
            string folder = ProgramRun.NewFolder(port, withConfig: false);
            string nodeId;
            // `KeepFolder` lets the second run reuse the same folder.
            using (var run = new ProgramRun(folder, "-port=" + port) { KeepFolder = true })
            {
                run.WaitFor("Type nick & password for its identity card:");
                run.Type("ca secret");
                string start = run.WaitFor("CMD>");
                Assert.Contains("l2/lcmt", start);
                Assert.Contains("<Modulus>", File.ReadAllText(Path.Combine(folder, "config", "config.xml")));
                nodeId = Regex.Match(run.Command("info"), "My nodeID long = (.+)").Groups[1].Value.Trim();
                Assert.Contains("IDC nickhash=", run.Command("l2/lht"));
            }
            using (var run = new ProgramRun(folder, "-port=" + port) { KeepFolder = true })
            {
                run.WaitFor("CMD>");
                Assert.DoesNotContain("Type nick", run.Output);
                Assert.Contains("My nodeID long = " + nodeId, run.Command("info"));
                Assert.Contains("IDC nickhash=", run.Command("l2/lht"));
            }
            using (var run = new ProgramRun(folder, "-x"))
            {
                run.WaitFor("Fatal error when starting app. Bad program argument. Expected '-port=n'.");
            }
        }

        [Fact]
        public void TheChromeExtensionIsRegisteredAtStart()
        {
            const int port = 6120;
            string folder = ProgramRun.NewFolder(port);
            // Builds key bytes counting up from 1 and writes them into a `.crx` carrying version
            // 2.0.1.
            byte[] pk = Enumerable.Range(1, 162).Select(i => (byte)i).ToArray();
            CrxTests.WriteCrx(Path.Combine(folder, "ChromeExtension.crx"), pk, "2.0.1");
            string json = Path.Combine(CrxRegistrator.ExternalExtensionsDir, "gmamnbkpnmopddmcggdjbipgakiejpfc.json");
            // The `finally` removes the registration file even when an assertion fails.
            try
            {
                using (var run = new ProgramRun(folder, "-port=" + port))
                {
                    run.WaitFor("Type nick & password for its identity card:");
                    var registration = JObject.Parse(File.ReadAllText(json));
                    Assert.Equal(Path.Combine(folder, "ChromeExtension.crx"), (string)registration["external_crx"]);
                    Assert.Equal("2.0.1", (string)registration["external_version"]);
                }
            }
            finally { File.Delete(json); }

            // This new folder has no `.crx` written into it, so registration fails, but start-up
            // still reaches the identity prompt.
            using (var run = new ProgramRun(ProgramRun.NewFolder(port), "-port=" + port))
            {
                run.WaitFor("Unable to register Distropine Chrome extension.");
                run.WaitFor("Type nick & password for its identity card:");
            }
        }

        [Fact]
        public void ClosingTheWindowEndsTheProcess()
        {
            using (var run = ProgramRun.StartWithCa(6130))
            {
                // `getdisplaygeometry` prints "W H", which becomes "WxH" to match the "Geometry:
                // WxH" lines from `getwindowgeometry`.
                string screen = XDoTool("getdisplaygeometry").Trim().Replace(" ", "x");
                string window = null;
                // Polls up to 300 times at 100 ms each for the first visible window that does not
                // cover the whole screen.
                for (int i = 0; i < 300 && window == null; i++, Thread.Sleep(100))
                    window = XDoTool("search --onlyvisible --name \"\"")
                        .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .FirstOrDefault(w => !XDoTool("getwindowgeometry " + w).Contains("Geometry: " + screen));
                XDoTool("windowclose " + window);
                // Allows the process up to 10 seconds to exit.
                for (int i = 0; i < 100 && !run.HasExited; i++) Thread.Sleep(100);
                Assert.True(run.HasExited);
                Assert.Equal(0, run.ExitCode);
            }
        }

        private static string XDoTool(string args)
        {
            var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
            // All output is read before `WaitForExit`, so a full output pipe cannot block the
            // child while the test waits.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }
}
