using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Distropine.Tests
{
    /// <summary>
    /// The built program, started as its users start it: a fresh folder holding the build output,
    /// mono Distropine.exe -port=N there, stdin kept open, stdout read as it comes.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        public static readonly string ProgramDir = typeof(ProgramRun).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ProgramDir").Value;

        public readonly string Folder;
        public readonly int Port;
        private readonly Process process;
        private readonly Thread reader;
        private readonly StringBuilder output = new StringBuilder();
        private int mark;

        /// <summary>
        /// A new folder with the build output and, unless empty is asked for, a config whose
        /// bootstrap node is this machine's port.
        /// </summary>
        public static string NewFolder(int bootstrapPort, bool withConfig = true)
        {
            string folder = Path.Combine(Path.GetTempPath(), "distropine-" + bootstrapPort + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(ProgramDir))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            if (withConfig)
            {
                Directory.CreateDirectory(Path.Combine(folder, "config"));
                File.WriteAllText(Path.Combine(folder, "config", "config.xml"),
                    "<?xml version=\"1.0\"?><distropine><functional_mode><intranet /></functional_mode>" +
                    "<console_available>true</console_available><bootstrap_nodes address=\"localhost:" + bootstrapPort + "\" />" +
                    "<kademlia_k>7</kademlia_k></distropine>");
            }
            return folder;
        }

        public ProgramRun(string folder, params string[] args)
        {
            Folder = folder;
            Port = args.Select(a => Regex.Match(a, "^-port=(\\d+)$")).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).FirstOrDefault();
            process = Process.Start(new ProcessStartInfo("mono", "Distropine.exe " + string.Join(" ", args))
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            reader = new Thread(ReadOutput) { IsBackground = true };
            reader.Start();
        }

        /// <summary>
        /// Starts a node in a new folder and answers the first start's question for the CA.
        /// </summary>
        public static ProgramRun StartWithCa(int port, string password = "secret")
        {
            var run = new ProgramRun(NewFolder(port), "-port=" + port);
            run.WaitFor("Type nick & password for its identity card:");
            run.Type("ca " + password);
            run.WaitFor("CMD>");
            return run;
        }

        private void ReadOutput()
        {
            var buffer = new char[4096];
            int n;
            while ((n = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                lock (output) output.Append(buffer, 0, n);
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public bool HasExited { get { return process.HasExited; } }

        public int ExitCode { get { return process.ExitCode; } }

        public int Pid { get { return process.Id; } }

        public void Type(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits until the output after the last wait holds the text; returns that part.
        /// </summary>
        public string WaitFor(string text, int seconds = 90)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                // Once the process has ended, all it printed is read before the last look.
                bool ended = process.HasExited;
                if (ended) reader.Join();
                string all = Output;
                int found = all.IndexOf(text, mark, StringComparison.Ordinal);
                if (found >= 0)
                {
                    string part = all.Substring(mark, found + text.Length - mark);
                    mark = found + text.Length;
                    return part;
                }
                if (ended || DateTime.UtcNow > until)
                    throw new Exception(string.Format("'{0}' did not come. Output so far:\n{1}", text, all.Substring(Math.Max(0, all.Length - 3000))));
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Types a shell command and returns what it printed before the next prompt.
        /// </summary>
        public string Command(string line, string until = "CMD>", int seconds = 90)
        {
            // What came before the command is not its answer.
            Thread.Sleep(50);
            mark = Output.Length;
            Type(line);
            return WaitFor(until, seconds);
        }

        /// <summary>
        /// Repeats a command until its answer satisfies the condition.
        /// </summary>
        public string Until(string line, Func<string, bool> condition, int seconds = 90)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                string answer = Command(line);
                if (condition(answer)) return answer;
                if (DateTime.UtcNow > until) throw new Exception(string.Format("'{0}' never answered as expected. Last answer:\n{1}", line, answer));
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Creates instances with `new` and waits until every instance has all the others in its
        /// buckets.
        /// </summary>
        public void AddInstances(int count)
        {
            Command("new " + count);
            int total = Regex.Matches(Command("all info"), "GUI HTTP server").Count;
            Until("all l1/b", answer => answer.Split(new[] { "\nInstance " }, StringSplitOptions.None).Skip(1)
                .All(section => Regex.Matches(section, "\tlocalhost:(\\d+)/").Cast<Match>().Select(m => m.Value).Distinct().Count() == total - 1));
        }

        /// <summary>
        /// Stores a comment from the current instance with l2/scmt; returns what it printed.
        /// </summary>
        public string StoreComment(string url, string body)
        {
            Command("l2/scmt " + url, "Type comment body:");
            Type(body);
            return WaitFor("CMD>");
        }

        public string Log { get { return File.ReadAllText(Path.Combine(Folder, "Distropine.log")); } }

        /// <summary>
        /// Ends the process by its id and waits for it.
        /// </summary>
        public void Stop()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }

        /// <summary>
        /// Set to keep the folder for a later start in it.
        /// </summary>
        public bool KeepFolder { get; set; }

        public void Dispose()
        {
            Stop();
            if (!KeepFolder) Directory.Delete(Folder, true);
        }

        /// <summary>
        /// POSTs a body to the HTTP service on 127.0.0.1:port; returns the status code and the
        /// JSON answer (null when there is none).
        /// </summary>
        public static Tuple<int, JObject> Post(int port, string body)
        {
            using (var client = Connect(port))
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 30000;
                byte[] request = Encoding.UTF8.GetBytes(string.Format("POST / HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: {0}\r\n\r\n{1}", Encoding.UTF8.GetByteCount(body), body));
                stream.Write(request, 0, request.Length);

                var received = new StringBuilder();
                var buffer = new byte[8192];
                while (true)
                {
                    string text = received.ToString();
                    int headEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (headEnd >= 0)
                    {
                        int status = int.Parse(text.Substring(9, 3));
                        var length = Regex.Match(text.Substring(0, headEnd), "Content-Length: (\\d+)");
                        if (!length.Success)
                        {
                            // With no length, the answer ends when the server closes the connection.
                            while (stream.Read(buffer, 0, buffer.Length) > 0) { }
                            return Tuple.Create(status, (JObject)null);
                        }
                        string content = text.Substring(headEnd + 4);
                        if (Encoding.UTF8.GetByteCount(content) >= int.Parse(length.Groups[1].Value))
                            return Tuple.Create(status, JObject.Parse(content));
                    }
                    int n = stream.Read(buffer, 0, buffer.Length);
                    if (n <= 0) throw new Exception("Connection closed before the answer ended: " + text);
                    received.Append(Encoding.UTF8.GetString(buffer, 0, n));
                }
            }
        }

        /// <summary>
        /// The HTTP service starts once the instance has bootstrapped, so a refused connection is
        /// tried again for a while.
        /// </summary>
        private static TcpClient Connect(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                try { return new TcpClient("127.0.0.1", port); }
                catch (SocketException) { if (attempt == 300) throw; }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// POSTs one command inside &lt;request&gt; and expects 200.
        /// </summary>
        public static JObject Request(int port, string command)
        {
            var answer = Post(port, "<request>" + command + "</request>");
            Assert.Equal(200, answer.Item1);
            return answer.Item2;
        }

        /// <summary>
        /// Polls with the command until the answer is no longer in progress.
        /// </summary>
        public static JObject PollUntilDone(int port, string command)
        {
            return PollUntil(port, command, answer => !(bool)answer["inProgress"]);
        }

        public static JObject PollUntil(int port, string command, Func<JObject, bool> condition, int seconds = 90)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var answer = Request(port, command);
                if (condition(answer)) return answer;
                if (DateTime.UtcNow > until) throw new Exception("Not answered as expected: " + answer);
                Thread.Sleep(500);
            }
        }
    }
}
