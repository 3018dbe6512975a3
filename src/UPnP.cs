/*
 * Wraps the shared TCMPortMapper instance to obtain TCP port forwarding from a UPnP router.
 * Initialize must run once before DoPortMapping. It starts the router search and a background
 * timeout: a router answer moves the state to ready, the timeout moves it to routerFailed, and
 * both wake waiters on locker. DoPortMapping first reuses a matching entry from the router's
 * mapping table, otherwise requests a new mapping and waits for the status callback. Granted
 * mappings are remembered and removed in Dispose. Locks are taken in the order locker, then
 * mappingLocker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using TCMPortMapper;

namespace Distropine
{
	static class UPnP
	{
		private static PortMapper pm = PortMapper.SharedInstance;
		private static MyLogger log = new MyLogger(0, null, typeof(UPnP));

		/// <summary>
		/// Moves notInit → routerWaiting → ready or routerFailed; no code moves it back.
		/// </summary>
		private static StateType state = StateType.notInit;
		public static StateType State { get { return state; } }
		public enum StateType { notInit, routerWaiting, routerFailed, ready }
		
		private static object locker = new object();
		private static object mappingLocker = new object();
		private static List<PortMapping> myMappings = new List<PortMapping>();
		/// <summary>
		/// Fetched at most once successfully and then reused; null means not yet received, so a
		/// later call tries again.
		/// </summary>
		private static List<ExistingUPnPPortMapping> mappingTable = null; // can be accessed/modified only inside lock.

		public static IPAddress LocalIp { get { return pm.LocalIPAddress; } }
		public static IPAddress ExternalIp { get { return pm.ExternalIPAddress; } }

		public static void Initialize()
		{
			lock (locker)
			{
				// A second Initialize call throws.
				if (state != StateType.notInit)
					throw new InvalidOperationException();

				log.Info("Initializing... Going to find UPnP device.");
				pm.DidFinishSearchForRouter += WhenDidFinishSearchForRouter;
				pm.DidChangeMappingStatus += WhenChangedMappingStatus;
				// Callbacks may arrive on other threads, which is why every handler takes a lock.
				pm.AllowMultithreadedCallbacks = true;
				state = StateType.routerWaiting;
				pm.Start();
				// If no router answers within the search timeout, this fallback moves the state to
				// routerFailed and wakes any waiting DoPortMapping.
				MyAction.RunAsync(() =>
				{
					System.Threading.Thread.Sleep(Consts.UpnpRouterSearchTimeout);
					WhenTimerOnSearchForRouterElapsed();
				});
			}
		}
		public static int DoPortMapping(int localPort, int desiredPort)
		{
			lock (locker)
			{
				log.Info("DoPortMapping({0}).", desiredPort);

				if (state == StateType.routerFailed)
					throw new Exception("Could not find UPnP device.");
				else if (state == StateType.notInit)
					throw new InvalidOperationException();

				if (state == StateType.routerWaiting)
				{
					log.Info("Going to wait for router answer to come.");
					// Wait releases locker so the router or timeout callback can take it and
					// pulse. Afterwards the state is checked again, and anything other than ready,
					// such as routerFailed or a still-waiting search, throws.
					System.Threading.Monitor.Wait(locker, Consts.UpnpRouterSearchTimeout);
					if (state != StateType.ready)
						throw new Exception(string.Format("Unexpected state {0}.", state));
				}

				try
				{
					// A positive port means an existing mapping was found. Any error here falls
					// through to requesting a new mapping.
					int port = FindMappingInTable(localPort);
					if (port > 0) // Found existing mapping.
						return port;
				}
				catch (Exception e)
				{
					log.WarningException("DoPortMapping: Error when trying to find mapping in existing mapping table. Going to request new mapping from UPnP device.", e);
				}

				// Ports are expected to fit in 0–65535, as the casts to ushort require.
				PortMapping desiredMapping = new PortMapping((ushort)localPort, (ushort)desiredPort, PortMappingTransportProtocol.TCP);
				lock (mappingLocker)
				{
					pm.AddPortMapping(desiredMapping); // adding call
					// WhenChangedMappingStatus needs mappingLocker, so it can run only while this
					// Wait has released it. Success is read from ExternalPort, which the library
					// fills in on the same mapping object.
					System.Threading.Monitor.Wait(mappingLocker, Consts.UpnpRouterRespTimeout); // we are waiting for the respones
					if (desiredMapping.ExternalPort > 0) // got the respones
						return desiredMapping.ExternalPort;
					else // timeout elapsed
						throw new Exception("Mapping was not created in timeout.");
				}
			}
		}
		private static void WhenTimerOnSearchForRouterElapsed()
		{
			lock (locker)
			{
				// If the router already answered, the state stays ready; the pulse still wakes any
				// waiter.
				if (state == StateType.routerWaiting)
				{
					log.Warning("WhenTimerOnSearchForRouterElapsed: Timeout on router search elapsed. Setting state to 'routerFailed'.");
					state = StateType.routerFailed;
				}

				System.Threading.Monitor.PulseAll(locker);
			}
		}
		private static void WhenDidFinishSearchForRouter(PortMapper sender)
		{
			lock (locker)
			{
				// Success needs an external IP, a running mapper, and UPnP as the protocol the
				// library settled on.
				bool succeeded = (pm.ExternalIPAddress != null && pm.IsRunning && pm.MappingProtocolName.ToLower() == "upnp");
				// Results that arrive after the timeout has already failed the search are ignored,
				// so routerFailed stays final.
				if (state != StateType.routerWaiting)
				{
					if (succeeded)
						log.Warning("Search for UPnP router finished successfully but state is '{0}' (state 'routerWaiting' expected). Ignoring.", state);
					return;
				}

				string text = string.Format(
					"Search for UPnP router finished {0}. ExternalIP=[{1}], MappingProtocol=[{2}], LocalIP=[{3}], RouterIP=[{4}].",
					succeeded ? "successfully" : "unsuccessfully",
					pm.ExternalIPAddress,
					pm.MappingProtocolName,
					pm.LocalIPAddress,
					pm.RouterIPAddress);

				if (succeeded)
				{
					log.Info(text);
					state = StateType.ready;
					System.Threading.Monitor.PulseAll(locker);
				}
				else
				{
					// A failed search leaves routerWaiting; the timeout later turns it into
					// routerFailed.
					log.Warning(text);
				}
			}
		}
		private static int FindMappingInTable(int localPort)
		{
			lock (locker)
			{
				if (state != StateType.ready)
					throw new InvalidOperationException("Not expected state.");

				if (mappingTable == null)
				{
					// The sleep and the table wait both hold locker, so other DoPortMapping
					// callers block meanwhile.
					System.Threading.Thread.Sleep(1000);
					System.Threading.AutoResetEvent tableReceived = new System.Threading.AutoResetEvent(false);
					PortMapper.PMDidReceiveUPNPMappingTable onMappingTable = (PortMapper sender, List<ExistingUPnPPortMapping> mappings) => { mappingTable = mappings; tableReceived.Set(); };

					try
					{
						pm.DidReceiveUPNPMappingTable += onMappingTable;
						pm.RequestUPnPMappingTable();
						tableReceived.WaitOne(Consts.UpnpRouterRespTimeout);
					}
					finally
					{
						// The handler is detached whether or not the table arrived in time.
						pm.DidReceiveUPNPMappingTable -= onMappingTable;
					}
				}

				// With no table, 0 tells DoPortMapping to request a new mapping.
				if (mappingTable == null)
					return 0;

				// Matches only TCP entries for this local port on this machine's local IP that
				// already have an external port.
				ExistingUPnPPortMapping existing = mappingTable
						.FirstOrDefault(mapping => mapping.TransportProtocol == PortMappingTransportProtocol.TCP
							&& mapping.LocalPort == localPort
							&& mapping.LocalAddress.Equals(pm.LocalIPAddress)
							&& mapping.ExternalPort > 0);

				return existing == null ? 0 : existing.ExternalPort;
			}
		}
		/// <summary>
		/// Only granted mappings, those with ExternalPort &gt; 0, are kept for removal at Dispose
		/// and wake the waiting DoPortMapping.
		/// </summary>
		private static void WhenChangedMappingStatus(PortMapper sender, PortMapping mapping)
		{
			lock (mappingLocker)
			{
				log.Info("Mapping status changed: Desired = {0}, Given = {1}.", mapping.DesiredExternalPort, mapping.ExternalPort);
				
				if (mapping.ExternalPort > 0)
				{
					myMappings.Add(mapping);
					System.Threading.Monitor.Pulse(mappingLocker);
				}
			}
		}
		public static void Dispose()
		{
			lock (locker)
			{
				// Cleanup happens only if the mapper is running and Initialize has run. It takes
				// locker then mappingLocker, the same order DoPortMapping uses.
				if (pm.IsRunning && state != StateType.notInit)
				{
					lock (mappingLocker)
						foreach (PortMapping mapping in myMappings)
							pm.RemovePortMapping(mapping);
					pm.Stop();
				}
			}
		}
	}
}
