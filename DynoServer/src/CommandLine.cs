/*
 * Supplies process-wide settings and console helpers: cached lookups of the install directory, the
 * data directories and the ping address. The data directory and ping address come from string
 * values under a key in HKEY_LOCAL_MACHINE, read through RegRead, and fall back to defaults when
 * the value is missing or empty. Each lookup stores its result in a static field the first time it
 * succeeds and returns that field afterwards, so registry changes are not seen until the process
 * restarts. GetDataProgramPath builds on GetDataBaseRootPath, and Torpedo and NetStat are console
 * actions that call into DynoServerPing and DynoServer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace DynoServer
{
    static class CommandLine
    {
		public const string applicationCopyright = "Copyright 2007-2012";

		public static readonly string SERVICENAME = "DynoServer";

        private static string applicationInstallDirectory = null;
		/// <summary>
		/// Resolves the folder of the running assembly once; Path.GetDirectoryName strips the file
		/// name from the assembly location, and the result is reused while it is non-empty.
		/// </summary>
		public static string getInstallDirectory()
        {
            if (applicationInstallDirectory != null && applicationInstallDirectory.Length > 0)
                return (applicationInstallDirectory);
            applicationInstallDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return (applicationInstallDirectory);
        }

		// registry access
		public const string KEY_SUBKEY 			= "SOFTWARE\\MiriTor\\Dyno 7.1";
        public const string KEY_DATAROOT_DIR 	= "Data Directory";
        private static RegistryKey BaseRegistryKey = Registry.LocalMachine;

		/// <summary>
		/// RegRead
		/// </summary>
		public static string RegRead(string strKeyName, string strSubKey)
		{
			// Returns the named string value from the subkey under HKEY_LOCAL_MACHINE, or null
			// when the subkey cannot be opened, does not exist or lacks the value, or when the
			// value is not a string.
			RegistryKey regKeySubKey = BaseRegistryKey;
			RegistryKey regKey = null;
			try {
				// OpenSubKey returns null for a missing subkey, which falls through to the final
				// return null; an exception here is written to the console and also yields null.
				regKey = regKeySubKey.OpenSubKey(strSubKey);
			} catch (Exception ex) {
				string strMessage = ex.Message;
				System.Console.WriteLine(strMessage);
				return (null);
			}
			
			if (regKey != null) {
				try
				{
					// A missing value comes back as null and casts cleanly to null; a non-string
					// value makes the cast throw, and the catch below turns that into null. The
					// key is closed on both paths.
					String x1 = (String)regKey.GetValue(strKeyName.ToUpper());
					regKey.Close();
					return x1;
				}
				catch (Exception ex)
				{
					string sMessage = ex.Message;
					regKey.Close();
					return (null);
				}
			}
			return (null);
		}

		/// <summary>
		/// Used when the registry has no data-directory value; the leading backslash makes it a
		/// root-relative path on the current drive.
		/// </summary>
		private static readonly string strRootDefaultDataDirectory = "\\DYNODATA";
		private static string strRootDataDirectory = "";
		public static string GetDataBaseRootPath()
		{
			// The empty string means not yet resolved; both branches below assign a non-empty
			// value, so the registry is read at most once.
			if (strRootDataDirectory != "") 
				return strRootDataDirectory;

			//reg, not cached
			string sTmpRegRootData = RegRead(KEY_DATAROOT_DIR, KEY_SUBKEY);
			if (sTmpRegRootData == null || sTmpRegRootData.Length == 0)
				strRootDataDirectory = strRootDefaultDataDirectory;
			else
				strRootDataDirectory = sTmpRegRootData;

			return strRootDataDirectory;
		}

		// Where pings go: the registry value, or the broadcast address when it is not set.
		public const string KEY_PING_ADDRESS 	= "Ping Address";
		private static IPAddress pingAddress = null;
		public static IPAddress GetPingAddress()
		{
			// Null means not yet resolved. A malformed registry value makes IPAddress.Parse throw
			// out of this method and leaves the cache null, so the next call reads and parses
			// again.
			if (pingAddress == null)
			{
				string sTmpRegPing = RegRead(KEY_PING_ADDRESS, KEY_SUBKEY);
				pingAddress = (sTmpRegPing == null || sTmpRegPing.Length == 0) ? IPAddress.Broadcast : IPAddress.Parse(sTmpRegPing);
			}
			return pingAddress;
		}

		//cache
		private static readonly string DIR_PROGRAMNAME = "\\" + SERVICENAME;
		private static string strProgramDataDirectory = "";
		public static string GetDataProgramPath()
		{
            if (strProgramDataDirectory != "")
                return strProgramDataDirectory;
			// With no registry value this gives \DYNODATA\DynoServer, because DIR_PROGRAMNAME is a
			// backslash followed by SERVICENAME.
			strProgramDataDirectory = GetDataBaseRootPath() + DIR_PROGRAMNAME;
			return strProgramDataDirectory;
		}

        /// <summary>
        /// Sends a torpedoDynoServer ping to the given address, then prints the target to the
        /// console.
        /// </summary>
        public static void Torpedo(string dynoServerAddress)
        {
            DynoServerPing.Ping(PingType.torpedoDynoServer, dynoServerAddress);
            Console.Write("\nDynoServer torpedo sent to: " + dynoServerAddress + "\n\n");
        }

        /// <summary>
        /// Prints each interface's name, up state, MAC, gateways and unicast addresses with IPv4
        /// masks, then the address DynoServer chose as local. That last call also fills
        /// DynoServer's cached address if it is still empty.
        /// </summary>
        public static void NetStat()
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                Console.WriteLine(adapter.Name);

                Console.WriteLine("Operational? {0}", adapter.OperationalStatus == OperationalStatus.Up);

                Console.WriteLine("MAC: {0}", adapter.GetPhysicalAddress());

                Console.WriteLine("Gateways:");
                foreach (GatewayIPAddressInformation gateway in adapter.GetIPProperties().GatewayAddresses)
                {
                    Console.WriteLine("\t{0}", gateway.Address);
                }

                Console.WriteLine("IP Addresses:");
                foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    Console.WriteLine("\t{0} / {1}", unicast.Address, unicast.IPv4Mask);
                }

                Console.WriteLine();
            }

            Console.WriteLine("Local IP Address = " + DynoServer.getDynoServerIPAddressString());
        }
    }
}
