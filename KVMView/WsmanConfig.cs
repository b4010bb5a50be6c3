using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Xml;
using Intel.Management.Wsman;
using KVMView.Properties;

namespace KVMView
{
    /// <summary>
    /// The WS-Management side of a session: turns KVM redirection on at the host, and asks the
    /// host for power changes and for a boot from the IDER drive. The main window's worker gets a
    /// copy made by CreateUserState; failures reach the user through LogMessage.
    /// </summary>
    public class WsmanConfig
    {
        public enum WsmanState
        {
            Enabling,
            RandomRFBClear
        }

        const string KVMSettingData = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_KVMRedirectionSettingData";
        const string KVMRedirectionSAP = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_KVMRedirectionSAP";
        const string PowerService = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PowerManagementService";
        const string ComputerSystem = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ComputerSystem";
        const string BootSettingData = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_BootSettingData";
        const string BootService = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_BootService";
        const string BootConfigSetting = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_BootConfigSetting";

        /// <summary>Set by -dns: ResolveDNS looks the host up to its full DNS name.</summary>
        public static bool UseDns;

        public WsmanState State;
        public BackgroundWorker Worker;
        WsmanConnection _session;

        /// <summary>The session log, cleared at each start.</summary>
        public static string LogFile
        {
            get { return Path.Combine(KVMSettings.Folder, "kvmview.log"); }
        }

        /// <summary>Whether the host can be managed over WS-Management.</summary>
        public static bool CanWsman
        {
            get { return true; }
        }

        /// <summary>A copy that carries state, handed to the worker.</summary>
        public WsmanConfig CreateUserState(WsmanState state)
        {
            WsmanConfig copy = new WsmanConfig();
            CopyTo(copy);
            copy.State = state;
            return copy;
        }

        public void CopyTo(WsmanConfig other)
        {
            other.State = State;
            other.Worker = Worker;
            other._session = _session;
        }

        /// <summary>Drops the session: the host or the credentials may have changed.</summary>
        public void Reset()
        {
            _session = null;
        }

        /// <summary>To the log file and, while the worker runs, to the message box.</summary>
        public void LogMessage(string message)
        {
            LogMessage2(message);
            if (Worker != null && Worker.IsBusy) {
                Worker.ReportProgress(0, message);
            }
        }

        /// <summary>To the log file only.</summary>
        public void LogMessage2(string message)
        {
            File.AppendAllText(LogFile, DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
        }

        public void ResolveDNS()
        {
            if (!UseDns || Settings.Default.Host.Length == 0) {
                return;
            }
            try {
                Settings.Default.Host = Dns.GetHostEntry(Settings.Default.Host).HostName;
            }
            catch (Exception e) {
                LogMessage(e.Message);
            }
        }

        public void CreateSession()
        {
            Settings settings = Settings.Default;
            MpsManager mps = new MpsManager();
            string proxy = mps.IsConnected(settings.Host) ? mps.HttpProxy : null;
            _session = new WsmanConnection(settings.Host, settings.UseTLS, settings.UserName, settings.Password, proxy);
        }

        WsmanConnection Session
        {
            get {
                if (_session == null) {
                    CreateSession();
                }
                return _session;
            }
        }

        /// <summary>
        /// Turns the host's KVM redirection on; with UseRFB, port 5900 and the RFB password too.
        /// </summary>
        public void EnableKVM()
        {
            try {
                Dictionary<string, string> values = new Dictionary<string, string>();
                values["Is5900PortEnabled"] = Settings.Default.UseRFB ? "true" : "false";
                if (Settings.Default.UseRFB) {
                    values["RFBPassword"] = Settings.Default.RFBPassword;
                }
                Session.Put(KVMSettingData, null, values);
                CheckReturn(Session.Invoke(KVMRedirectionSAP, "RequestStateChange", null,
                    new Dictionary<string, string> { { "RequestedState", "2" } }));
                LogMessage("KVM redirection is enabled on " + Settings.Default.Host);
            }
            catch (Exception e) {
                LogMessage(e.Message);
            }
        }

        public void DisableRFB()
        {
            try {
                Session.Put(KVMSettingData, null, new Dictionary<string, string> { { "Is5900PortEnabled", "false" } });
                LogMessage("RFB on port 5900 is disabled on " + Settings.Default.Host);
            }
            catch (Exception e) {
                LogMessage(e.Message);
            }
        }

        /// <summary>
        /// Asks for a power state: 2 on, 8 off, 10 reset, 12 graceful off; tells the user the
        /// device's answer.
        /// </summary>
        public void PowerControl(string state)
        {
            string answer;
            try {
                RequestPowerState(state);
                answer = "The power command was accepted by " + Settings.Default.Host;
            }
            catch (Exception e) {
                answer = e.Message;
            }
            LogMessage2(answer);
            MessageBox.Show(answer, Application.ProductName, MessageBoxButtons.OK);
        }

        void RequestPowerState(string state)
        {
            string system = "<a:Address xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\">" + Session.Address + "</a:Address>" +
                "<a:ReferenceParameters xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\"><w:ResourceURI xmlns:w=\"http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd\">" + ComputerSystem +
                "</w:ResourceURI></a:ReferenceParameters>";
            CheckReturn(Session.Invoke(PowerService, "RequestPowerStateChange",
                new Dictionary<string, string> { { "Name", "Intel(r) AMT Power Management Service" } },
                new Dictionary<string, string> { { "PowerState", state }, { "ManagedElement", system } }));
        }

        /// <summary>
        /// The next boot is from the IDER drive, the CD for "1" and the floppy for "0"; then the
        /// machine is reset.
        /// </summary>
        public void BootToIder(string cd)
        {
            try {
                Session.Put(BootSettingData, null, new Dictionary<string, string> {
                    { "UseIDER", "true" }, { "IDERBootDevice", cd } });
                CheckReturn(Session.Invoke(BootService, "SetBootConfigRole", null, new Dictionary<string, string> {
                    { "BootConfigSetting", "<w:ResourceURI xmlns:w=\"http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd\">" + BootConfigSetting + "</w:ResourceURI>" },
                    { "Role", "1" } }));
            }
            catch (Exception e) {
                LogMessage2(e.Message);
                MessageBox.Show(e.Message, Application.ProductName, MessageBoxButtons.OK);
                return;
            }
            PowerControl("10");
        }

        static void CheckReturn(XmlElement output)
        {
            XmlNodeList value = output == null ? null : output.GetElementsByTagName("ReturnValue", output.NamespaceURI);
            if (value == null || value.Count == 0 || value[0].InnerText != "0") {
                throw new ApplicationException("The device answered " + (value == null || value.Count == 0 ? "nothing" : value[0].InnerText));
            }
        }
    }
}
