/*
 * Starts a node. Main parses an optional -port=n argument, creates the root logger, loads
 * configuration, builds one Layer3 instance on that port, runs the shell, and then shows a tray
 * form until it closes. The logger must exist before Initialize and the constructor run, and the
 * config must be loaded before the constructor reads its CA key. Shutdown goes through
 * ExitCorrectly, called from Main after the form closes or from the console control handler.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;


namespace Distropine
{
	public class Program
	{
		private List<Layer3.Layer> instances;
		private int udpPortBaseIndex;
		private int httpPortBaseIndex;

		private static mainform form;
		private static CrxFile crx;

		private static Logger _log;
		public static Logger log { get { return _log; } private set { _log = value; } }
		private static Config.Loader _cfg;
		public static Config.Loader cfg { get { return _cfg; } private set { _cfg = value; } }

		/// <summary>
		/// Holds the CA card created at start, or null when the config already supplied the CA key.
		/// </summary>
		static SignedEnvelope<IdentityCard> theFirstCaIdc = null;

		public static string ExecutingPath
		{
			get
			{
				string path = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
				// CodeBase is a URI; its local path is what GetDirectoryName needs.
				path = new Uri(path).LocalPath;
				return System.IO.Path.GetDirectoryName(path);
			}
		}

		private static SignedEnvelope<IdentityCard> CreateNewCa(DhtAddress creatorNode)
		{
			Console.WriteLine("There is no public key of CA in the cfg file.");

			// Keeps prompting until a nickname and password produce a valid identity card; only
			// the end of standard input leaves the loop, as a fatal start error.
			while (true)
			{
				Console.WriteLine("Going to create a new CA. Type nick & password for its identity card: ");
				try
				{
					// Split with no arguments breaks on each whitespace character, so "admin
					// secret" gives two tokens, while a double space gives three and is rejected.
					string[] line = (Console.ReadLine() ?? throw new EndOfStreamException("Standard input has ended before the CA was created.")).Split();
					if (line.Length != 2) throw new ArgumentException("Bad number of values.");

					string nick = line[0].Trim(), pwd = line[1].Trim();

					MyIdentity mi = MyIdentity.CreateRandom(nick, pwd);
					// The card is issued for the local node and wrapped in an envelope signed by
					// the new CA identity itself.
					IdentityCard idc = new IdentityCard(mi, creatorNode);
					SignedEnvelope<IdentityCard> envelope = new SignedEnvelope<IdentityCard>(idc, mi);
					return envelope;
				}
				catch (Exception e) when (!(e is EndOfStreamException))
				{
					Console.WriteLine("Probably invalid name or pwd.");
					Console.WriteLine(e);
					Console.WriteLine();
				}
			}
		}

		
		private static void Initialize()
		{
			log.Info("Reading cfg file...");

			// load config file
			cfg = new Config.Loader();

			// nat => initialize UPnP
			if (cfg.AddressMode == Config.Loader.AddressModeType.nat)
			{
				// UPnP is started only in nat mode, and ExitCorrectly disposes it on exit.
				log.Info("Initializing UPnP because address mode is set to 'nat'.");
				UPnP.Initialize();
			}

			// set global constants
			Consts.k = cfg.k;

			log.Info("Reading & registering Chrome extension: \"{0}\".", CrxFile.ExtFn);
			try
			{
				crx = CrxFile.Create();
				log.Info("-> ID=[{0}], Version=[{1}].", crx.Id, crx.Version);
				CrxRegistrator cr = new CrxRegistrator(CrxFile.ExtFn, crx.Id, crx.Version);
				cr.RegisterUsingJson();
			}
			catch (Exception e)
			{
				// Extension registration failures are reported but do not stop start-up.
				log.ErrorException("Error when registering Chrome extension.", e);
				Console.WriteLine("Unable to register Distropine Chrome extension. For manual registration double-click 'ChromeExtension.crx' in Distropine directory.");
			}
		}

		public Program(int udpPortBaseIndex, int httpPortBaseIndex)
		{
			this.udpPortBaseIndex = udpPortBaseIndex;
			this.httpPortBaseIndex = httpPortBaseIndex;

			Console.WriteLine("Creating instances...");
			log.Info("Creating instances...");

			instances = new List<Layer3.Layer>();

			// have one instance
			Layer3.Layer layer = new Layer3.Layer(httpPortBaseIndex, udpPortBaseIndex);
			

			// create CA & store it
			if (cfg.CaPk == null)
			{
				// With no CA key in the config, the new CA's key becomes the config value and its
				// card is stored in this node's lht before CommonCrypto is given the key.
				theFirstCaIdc = CreateNewCa(layer.layer2.myContact.NodeId);
				cfg.CaPk = new RsaPkHolder(theFirstCaIdc.Content.Cert.SubjectPk);
				theFirstCaIdc.StoreMyself(layer.layer2.lht);
			}
			else
			{
				theFirstCaIdc = null;
			}

			CommonCrypto.InitializeCaPk(cfg.CaPk);
			instances.Add(layer);
			

			Console.WriteLine("Bootstrapping instances...");

			// bootstrap the first instance
			MyAction.RunAsync(instances[0].Bootstrap);
		}

		[STAThread]
		public static void Main(string[] args)
		{
			try
			{
				int port = Consts.default_port;
				if(args != null && args.Length > 0)
				{
					string arg = args[0];
					Console.WriteLine("argument='{0}'", arg);
					string[] kv = arg.Split('=');

					// Any argument other than exactly -port=<integer> aborts start-up through the
					// catch below. With no argument, the default port serves as both the UDP and
					// the HTTP base.
					if (kv.Length != 2 || kv[0] != "-port" || !int.TryParse(kv[1], out port))
						throw new ArgumentException("Bad program argument. Expected '-port=n'.");
				}

				Console.Title = string.Format("Distropine ({0})", port);
				log = LogManager.GetLogger(""); // root logger
				
				log.Info("*******************************************************************************");
				log.Info("*******************************************************************************");
				log.Info("Logger loaded.");

				// initialize
				Initialize();

				// create program object
				Program p = new Program(port, port);

				// start shell
				Shell sh = new Shell(p.instances, port, port);
				sh.Run();

				// create the form

				log.Info("Initializing form...");
				form = new mainform();

				// The delegate is kept in a static field so it stays alive while the native
				// console holds it.
				consoleClosingHandler += ConsoleCtrlHandler;
				NativeMethods.SetConsoleCtrlHandler(consoleClosingHandler, true);
				
				// hide it
				ConsoleVisible = false;

				Application.Run(form);

				// Application.Run returns when the form closes, so tray cleanup and UPnP disposal
				// run before the process exits; ExitCorrectly returns once UPnP is released.
				ExitCorrectly();
				Environment.Exit(0);
			}
			catch (Exception e)
			{
				// Errors raised before the logger exists go only to the console.
				Console.WriteLine("Fatal error when starting app. {0}", e.Message);
				if (log != null)
					log.FatalException("Application crashed", e);
			}
		}

		static bool consoleVisible = true;
		static IntPtr consoleHandle = IntPtr.Zero;
		private static NativeMethods.ConsoleEventHandler consoleClosingHandler;

		private static bool ConsoleCtrlHandler(NativeMethods.CtrlType sig)
		{
			switch (sig)
			{
				case NativeMethods.CtrlType.CTRL_C_EVENT:
				case NativeMethods.CtrlType.CTRL_CLOSE_EVENT:
				case NativeMethods.CtrlType.CTRL_LOGOFF_EVENT:
				case NativeMethods.CtrlType.CTRL_SHUTDOWN_EVENT:
					ExitCorrectly();
					// Returning false after cleanup lets the next handler run, which by default
					// ends the process; other signals are reported as handled.
					return false;

				default:
					return true;
			}
		}

		public static void ExitCorrectly()
		{
			// disable tray icon
			try
			{
				// form may still be null or already disposed, so any failure here is ignored and
				// UPnP is still disposed.
				form.trayIcon.Visible = false;
				form.Invoke(new Action(form.Refresh));
			}
			catch { }

			// close UPnP, before the process ends
			UPnP.Dispose();
		}

		public static bool ConsoleVisible
		{
			get { return consoleVisible; }
			set
			{
				// The console window handle is looked up once and then cached.
				if (consoleHandle == IntPtr.Zero)
				{
					consoleHandle = NativeMethods.GetConsoleWindow();
				}

				if (IntPtr.Zero != consoleHandle)
				{
					// 1 shows the window and 0 hides it; if there is no console window,
					// consoleVisible is left unchanged.
					NativeMethods.ShowWindow(consoleHandle, value ? 1 : 0);
					consoleVisible = value;
				}
			}
		}
	}
}
