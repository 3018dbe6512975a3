/*
 * Extension checks on IPv4 addresses, and a DateTime comparer that sorts newest first.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Distropine
{
	public static class AddressesExtensions
	{
		public static bool IsIpv4(this IPAddress ip)
		{
			return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
		}

		public static bool IsIpv4Public(this IPAddress ip)
		{
			byte[] ipb = ip.GetAddressBytes();
			// Public here means IPv4 outside 10/8, 127/8, 172.16/12 and 192.168/16. Masking the
			// second byte with 0xF0 catches 16 through 31, so 172.20.x.x counts as private.
			return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
				&& ipb[0] != 10
				&& ipb[0] != 127 // localhost
				&& !(ipb[0] == 172 && (ipb[1] & 0xF0) == 16)
				&& !(ipb[0] == 192 && ipb[1] == 168);
		}
	}

	internal class DateTimeReversedComparer : IComparer<DateTime>
	{
		public int Compare(DateTime d1, DateTime d2)
		{
			return -DateTime.Compare(d1, d2);
		}
	}
}
