/*
 * Returns the first IPv4 address of an up interface whose name contains "Local Area Connection",
 * or the loopback address when no interface matches.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MiriTor.Utilities
{
	class Network
	{
		public static IPAddress GetLANAddress() {
			foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
				if (n.Name.Contains("Local Area Connection") && n.OperationalStatus == OperationalStatus.Up)
					foreach (UnicastIPAddressInformation c in n.GetIPProperties().UnicastAddresses)
						if (c.Address.AddressFamily == AddressFamily.InterNetwork)
							return c.Address;

			return IPAddress.Loopback;
		}
	}
}
