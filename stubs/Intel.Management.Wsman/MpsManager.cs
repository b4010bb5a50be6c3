// Stand-in for MpsManager of the Intel.Management.Wsman library (outside code that can't be had
// here). The MPS is a server that relays other machines and is not rebuilt: this reads a plain
// settings file that names the hosts connected through it and its two proxies. The file is
// MPS_SETTINGS, else mps.conf in the application-data folder Intel.Management.Wsman; with no file,
// no host is connected. Lines are Name=Value: Hosts (comma-separated), HttpProxy and SocksProxy
// ("host:port"), SocksUser, SocksPassword.
using System;
using System.Collections.Generic;
using System.IO;

namespace Intel.Management.Wsman
{
    public class MpsManager
    {
        readonly Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public MpsManager()
        {
            string file = Environment.GetEnvironmentVariable("MPS_SETTINGS");
            if (string.IsNullOrEmpty(file))
                file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Intel.Management.Wsman", "mps.conf");
            if (!File.Exists(file))
                return;
            foreach (string line in File.ReadAllLines(file))
            {
                int equals = line.IndexOf('=');
                if (equals > 0 && !line.StartsWith("#"))
                    settings[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        string Setting(string name)
        {
            string value;
            return settings.TryGetValue(name, out value) ? value : string.Empty;
        }

        public bool IsConnected(string host)
        {
            foreach (string name in Setting("Hosts").Split(','))
                if (name.Trim().Length > 0 && string.Equals(name.Trim(), host, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        public string HttpProxy { get { return Setting("HttpProxy"); } }
        public string SocksProxy { get { return Setting("SocksProxy"); } }
        public string SocksUser { get { return Setting("SocksUser"); } }
        public string SocksPassword { get { return Setting("SocksPassword"); } }
    }
}
