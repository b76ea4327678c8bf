using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using MiriTor.Utilities;

namespace MiriTor.Service
{
    /// <summary>
    /// Base of the dyno client services: paths under the data directory from the registry, and the
    /// settings of <data>\Common\<ServiceName>.cfg (keys in any case), loaded before the derived
    /// constructor body runs.
    /// </summary>
    public abstract class DynoService : DDService
    {
        private const string REG_KEY = "HKEY_LOCAL_MACHINE\\SOFTWARE\\MiriTor\\Dyno";
        private const string DEFAULT_DATA_PATH = "C:\\DynoData";
        /// <summary>
        /// The .cfg key holding the DynoServer's address; without it the server is looked for by
        /// broadcast.
        /// </summary>
        public const string SERVER_ADDRESS_KEY = "Server_Address";

        protected int startupDelay = 0;     // ms before Core starts on service start
        protected int resumeDelay = 5000;   // ms before Core starts again after a resume

        private readonly Dictionary<string, string> config;

        protected DynoService(string name, string description)
            : base(name, description)
        {
            config = File.Exists(ConfigFileName)
                ? Parser.ParseDictFile(ConfigFileName, false)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public Dictionary<string, string> Config { get { return config; } }

        public override string DataPath
        {
            get { return (string)Microsoft.Win32.Registry.GetValue(REG_KEY, "Data Directory", DEFAULT_DATA_PATH) ?? DEFAULT_DATA_PATH; }
        }
        public override string ServiceDataPath { get { return DataPath + "\\" + ServiceName; } }
        public override string LogPath { get { return ServiceDataPath + "\\Logs"; } }
        public override string LogFileName { get { return LogPath + "\\" + ServiceName + ".log"; } }
        public override string ReportFileName { get { return LogPath + "\\" + ServiceName + "Report.txt"; } }
        public override string ConfigFileName { get { return DataPath + "\\Common\\" + ServiceName + ".cfg"; } }

        /// <summary>
        /// The address in config's Server_Address, or the broadcast address.
        /// </summary>
        public static IPAddress GetServerAddress(Dictionary<string, string> config)
        {
            string s;
            IPAddress address;
            if (config != null && config.TryGetValue(SERVER_ADDRESS_KEY, out s) && IPAddress.TryParse(s, out address))
                return address;
            return IPAddress.Broadcast;
        }
    }
}
