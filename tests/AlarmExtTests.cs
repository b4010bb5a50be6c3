/*
 * Covers the console extension in two parts. The alarm form sets the device's alarm clock over
 * WS-Management, and the test checks the device's request log. Installer1 writes the console
 * action XML and removes it again. The installer tests first write the console folder into the
 * machine registry value the installer reads, and remove the whole key afterwards; the failure
 * test removes it before starting. Root, DeviceSetting and WaitFor come from ViewerConnectionTests
 * through the static using.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;
using SccmExtention;
using Xunit;
using static Tests.ViewerConnectionTests;

namespace Tests
{
    /// <summary>The console extension: the alarm clock, and the installer of the console's actions.</summary>
    public class AlarmExtTests
    {
        /// <summary>
        /// The parent of Setup: the tests delete this whole tree, so no registered folder outlives
        /// a test.
        /// </summary>
        const string SetupKey = "Software\\Microsoft\\ConfigMgr10";
        readonly string alarmExt = Path.Combine(Root, "bin", "AlarmExt.exe");
        /// <summary>
        /// Plays the console's install folder; the installer writes its action XML below it.
        /// </summary>
        readonly string actions = Path.Combine(DeviceSetting("DEVICE_DIR"), "console");

        [Fact]
        public void TheAlarmIsSetOverTlsAndAWrongPasswordIsRefused()
        {
            string log = Path.Combine(DeviceSetting("DEVICE_DIR"), "wsman.log");
            // Emptied first, so the assertions below see only this test's requests.
            File.WriteAllText(log, "");
            using (AlarmForm form = new AlarmForm(new[] { "-host", "localhost", "-dns", "-tls" }))
            {
                // Given in UTC, so the logged NextAMTAlarmTime carries the same clock time with a
                // Z, as asserted.
                form.AlarmTime = new DateTime(2027, 1, 2, 7, 30, 0, DateTimeKind.Utc);
                string answer = form.SetAlarm(DeviceSetting("WSMAN_USER"), DeviceSetting("WSMAN_PASSWORD"));
                Assert.StartsWith("The alarm clock of localhost is set", answer);
                Assert.Contains("Put AMT_AlarmClockService NextAMTAlarmTime=2027-01-02T07:30:00Z", File.ReadAllText(log));
                // A wrong password comes back as an answer text containing 401, not as an
                // exception.
                Assert.Contains("401", form.SetAlarm(DeviceSetting("WSMAN_USER"), "wrong"));
            }
        }

        /// <summary>
        /// Builds the installer the way the console program's install command does, with the
        /// assembly path in its context; the FilePath asserts show the kvmview.exe path is taken
        /// from that path's folder.
        /// </summary>
        Installer Installer()
        {
            Installer installer = new Installer1();
            installer.Context = new InstallContext();
            installer.Context.Parameters["assemblypath"] = alarmExt;
            return installer;
        }

        [Fact]
        public void InstallWritesTheActionsAndUninstallRemovesThem()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SetupKey + "\\Setup"))
                key.SetValue("UI Installation Directory", actions);
            try
            {
                Installer().Install(new Hashtable());
                string file = Path.Combine(actions, "XmlStorage/Extensions/Actions/3fd01cd1-9e01-461e-92cd-94866b8d1f39/IntelvProExt.xml");
                string xml = File.ReadAllText(file);
                // Both actions are checked: the KVM viewer from AlarmExt's own bin folder, and
                // AlarmExt itself with -tls added.
                Assert.Contains("<FilePath>" + Path.Combine(Path.GetDirectoryName(alarmExt), "kvmview.exe") + "</FilePath><Parameters>-host ##SUB:Name## -dns</Parameters>", xml);
                Assert.Contains("<FilePath>" + alarmExt + "</FilePath><Parameters>-host ##SUB:Name## -dns -tls</Parameters>", xml);
                // Throws if the written file is not well-formed XML.
                new System.Xml.XmlDocument().LoadXml(xml);

                Installer().Uninstall(new Hashtable());
                Assert.False(File.Exists(file));
            }
            finally
            {
                // In finally, so a failed assertion still removes the registration.
                Registry.LocalMachine.DeleteSubKeyTree(SetupKey, false);
            }
        }

        [Fact]
        public void InstallWithNoConsoleFails()
        {
            Registry.LocalMachine.DeleteSubKeyTree(SetupKey, false);
            ApplicationException e = Assert.Throws<ApplicationException>(() => Installer().Install(new Hashtable()));
            Assert.Equal("SCCM Admin UI Installation Directory not found.", e.Message);
        }
    }
}
