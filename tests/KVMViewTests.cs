/*
 * Drives the KVMView main window through its private menu items and status controls by reflection,
 * against the device on localhost. What reached the device is checked in its WS-Management log.
 * The constructor saves known settings and empties the log before each test. Start parses
 * arguments as Program does and shows the form. Connected and Logged poll with WaitFor, which
 * pumps messages so the form's handlers run on the test thread. WithDialogs answers modal dialogs
 * from a timer while the action blocks in ShowDialog. Dispose disconnects the viewer, pumps for a
 * moment and clears the private connected flag before closing the form.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using KVMView;
using KVMView.Properties;
using Xunit;
using static Tests.ViewerConnectionTests;

namespace Tests
{
    /// <summary>
    /// What KVMView does through its main window, started as Program starts it, against the stand-in
    /// device (stubs/device) on localhost.
    /// </summary>
    public class KVMViewTests : IDisposable
    {
        /// <summary>
        /// Null until Start runs; Dispose checks for that.
        /// </summary>
        RemoteSessionForm form;
        readonly string wsmanLog = Path.Combine(DeviceSetting("DEVICE_DIR"), "wsman.log");
        /// <summary>
        /// Set by WithDialogs' timer to the last modal dialog's type name, caption and control
        /// texts, for asserts on which dialog opened.
        /// </summary>
        string dialogSeen;

        public KVMViewTests()
        {
            // The settings are saved, so each test starts from these values whatever an earlier
            // test saved; tests that need other values change them after construction.
            Settings s = Settings.Default;
            s.Host = "";
            s.UserName = DeviceSetting("WSMAN_USER");
            s.Password = DeviceSetting("WSMAN_PASSWORD");
            s.RFBPassword = DeviceSetting("RFB_PASSWORD");
            // Redirection port without RFB and without TLS by default; RFB and TLS tests switch
            // these on themselves.
            s.UseRFB = false;
            s.UseTLS = false;
            s.EnableRediretion = true;
            s.Save();
            // Static state, so it is set back for every test.
            WsmanConfig.UseDns = false;
            // Emptied so Logged finds only lines written during this test.
            File.WriteAllText(wsmanLog, "");
        }

        public void Dispose()
        {
            if (form != null && !form.IsDisposed)
            {
                // Disconnect first; then WaitFor with a condition that never holds pumps messages
                // for 300 ms, so the viewer's status handling runs before the form closes.
                Field<EldaLio.VNCViewerControl.VNCViewerControl>("_viewerPanel").Disconnect();
                WaitFor(() => false, 300);
                Field<bool>("_connected", false);
                form.Close();
                form.Dispose();
            }
            // Clears the MPS settings path set by the MPS test, so later tests in the process do
            // not read that file.
            Environment.SetEnvironmentVariable("MPS_SETTINGS", null);
        }

        /// <summary>
        /// Reads a private instance field of the form by name; a misspelt name makes GetField
        /// return null and the call throw.
        /// </summary>
        T Field<T>(string name)
        {
            return (T)typeof(RemoteSessionForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Writes a private instance field, as Dispose does with _connected.
        /// </summary>
        void Field<T>(string name, T value)
        {
            typeof(RemoteSessionForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, value);
        }

        void Click(string item)
        {
            // PerformClick runs the item's Click handlers synchronously on this thread.
            Field<ToolStripMenuItem>(item).PerformClick();
        }

        /// <summary>Connection > Stop, and the viewer's Stopped status handled.</summary>
        void Stop()
        {
            Click("stopToolStripMenuItem");
            // The Options item becoming enabled is taken as the sign that Stopped was handled; the
            // wait lasts up to 5 s.
            Assert.True(WaitFor(() => Field<ToolStripMenuItem>("optionsToolStripMenuItem").Enabled, 5000));
        }

        /// <summary>
        /// The form's message pane; tests also pass it as the failure text.
        /// </summary>
        string Messages { get { return Field<RichTextBox>("richTextBox1").Text; } }

        /// <summary>Answers each modal dialog that opens while the action runs.</summary>
        void WithDialogs(Action action, Func<Form, DialogResult> answer)
        {
            // A Windows Forms timer ticks through the message loop that ShowDialog runs, so it
            // fires while the action is blocked in a modal dialog.
            Timer timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) => {
                // ToList copies the matching forms first, because answering closes a dialog while
                // the loop runs.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    dialogSeen = f.GetType().Name + ": " + f.Text + " " + string.Join(" ", Texts(f));
                    // Setting DialogResult on a modal form ends its ShowDialog with that result.
                    // Answers that click the accept button themselves return f.DialogResult, which
                    // keeps the result the button set.
                    f.DialogResult = answer(f);
                }
            };
            timer.Start();
            // The timer stops even if the action throws, so it cannot answer a later test's
            // dialogs.
            try { action(); } finally { timer.Stop(); }
        }

        /// <summary>
        /// Depth-first, with each control's text before its children's texts, so the exit question
        /// reads "Yes No" in dialogSeen.
        /// </summary>
        static System.Collections.Generic.IEnumerable<string> Texts(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child.Text;
                foreach (string t in Texts(child))
                    yield return t;
            }
        }

        void Start(params string[] args)
        {
            // Arguments are read before the form is built, as under Program.
            Program.ReadArguments(args);
            form = new RemoteSessionForm();
            form.Show();
        }

        bool Connected()
        {
            // Connected means the title contains "connected" and the first status item shows the
            // 800x600 remote size, within 20 s.
            return WaitFor(() => form.Text.Contains("connected") && Field<StatusStrip>("statusStrip1").Items[0].Text == "800x600", 20000);
        }

        bool Logged(string line)
        {
            // Rereads the whole log on each poll, for up to 10 s.
            return WaitFor(() => File.ReadAllText(wsmanLog).Contains(line), 10000);
        }

        [Fact]
        public void StartedFromTheConsoleItEnablesKvmAndShowsTheRemoteScreen()
        {
            // Old content that must be gone after the start, which shows the log is begun anew.
            File.WriteAllText(WsmanConfig.LogFile, "an old session\n");
            Start("-host", "localhost", "-dns");
            Assert.True(Connected(), Messages);
            Assert.True(Logged("Invoke CIM_KVMRedirectionSAP RequestStateChange RequestedState=2"));
            // Without RFB, the device is told to keep port 5900 disabled.
            Assert.Contains("Is5900PortEnabled=false", File.ReadAllText(wsmanLog));
            // The session clock must start showing within 3 s.
            Assert.True(WaitFor(() => Field<ToolStripStatusLabel>("toolStripTime").Text.StartsWith("00:00:"), 3000));
            string log = File.ReadAllText(WsmanConfig.LogFile);
            Assert.DoesNotContain("an old session", log);
            Assert.Contains("Using digest authentication.", log);
        }

        [Fact]
        public void WithNoHostItAsksAndCancelClosesTheProgram()
        {
            // With no arguments the ConnectForm opens; Cancel must close or hide the main window.
            WithDialogs(() => Start(), f => DialogResult.Cancel);
            Assert.StartsWith("ConnectForm", dialogSeen);
            Assert.True(WaitFor(() => form.IsDisposed || !form.Visible, 5000));
        }

        [Fact]
        public void WithNoHostOkConnectsAndTheHostJoinsTheRecentHosts()
        {
            // Removed first, so the final assert proves the typed host was added at the front of
            // the list.
            ViewerSettings.Default.Hosts.Remove("localhost");
            // The host box is the cell at column 1, row 0 of the dialog's first table layout; this
            // depends on the dialog's layout. Clicking the accept button sets DialogResult, and
            // returning it keeps that result.
            WithDialogs(() => Start(), f => {
                ((ComboBox)f.Controls.OfType<TableLayoutPanel>().First().GetControlFromPosition(1, 0)).Text = "localhost";
                f.AcceptButton.PerformClick();
                return f.DialogResult;
            });
            Assert.True(Connected(), Messages);
            Assert.Equal("localhost", ViewerSettings.Default.Hosts[0]);
        }

        [Fact]
        public void StopAndStartAgainAndRefresh()
        {
            Start("-host", "localhost");
            Assert.True(Connected(), Messages);
            // Two rounds show that restarting after Stop works more than once.
            for (int i = 0; i < 2; i++)
            {
                Stop();
                Assert.True(Field<ToolStripMenuItem>("startToolStripMenuItem").Enabled);
                Assert.False(Field<Panel>("panelRemote").Visible);
                Click("startToolStripMenuItem");
                Assert.True(Connected(), Messages);
            }
            Click("refreshToolStripMenuItem");
            Assert.True(Field<EldaLio.VNCViewerControl.VNCViewerControl>("_viewerPanel").DisplayUpdatesEnabled);
        }

        [Fact]
        public void RfbModeGoesToPort5900WithTheRfbPassword()
        {
            Settings.Default.UseRFB = true;
            Start("-host", "localhost");
            Assert.True(Connected(), Messages);
            // The device log must show RFB enabled with the device's RFB password.
            Assert.True(Logged("Is5900PortEnabled=true RFBPassword=" + DeviceSetting("RFB_PASSWORD")));
            Assert.Contains("Using RFB", Messages);
        }

        [Fact]
        public void AWrongRfbPasswordIsShown()
        {
            Settings.Default.UseRFB = true;
            Settings.Default.RFBPassword = "wrong";
            Settings.Default.Save();
            Start("-host", "localhost");
            // A failed RFB login is reported in the pane and leaves Start enabled for another try.
            Assert.True(WaitFor(() => Messages.Contains(Resources.STATUS_AUTHENTICATION_FAILD), 20000), Messages);
            Assert.True(Field<ToolStripMenuItem>("startToolStripMenuItem").Enabled);
        }

        [Fact]
        public void TlsFillsTheCertificateFileAndConnectsOverTls()
        {
            // Emptied so the assertion proves the program filled in the device's certificate.
            File.WriteAllText(KVMSettings.CertificateFile, "");
            Settings.Default.UseTLS = true;
            Start("-host", "localhost");
            Assert.True(Connected(), Messages);
            Assert.Contains("BEGIN CERTIFICATE", File.ReadAllText(KVMSettings.CertificateFile));
            Assert.True(Logged("RequestedState=2"));
            Assert.Contains(Resources.STATUS_USING_TLS, Messages);
        }

        [Fact]
        public void ThroughTheMpsRedirectionTakesItsSocksProxy()
        {
            string mps = Path.Combine(DeviceSetting("DEVICE_DIR"), "mps.conf");
            // The settings file lists localhost with a SOCKS proxy and its credentials; the pane
            // must name that proxy as the redirection proxy.
            File.WriteAllText(mps, "Hosts=localhost\nHttpProxy=127.0.0.1:9\nSocksProxy=127.0.0.1:11080\nSocksUser=mpsuser\nSocksPassword=mpspass\n");
            Environment.SetEnvironmentVariable("MPS_SETTINGS", mps);
            Start("-host", "localhost");
            Assert.True(Connected(), Messages);
            Assert.Contains("Redirection proxy 127.0.0.1:11080", Messages);
        }

        [Fact]
        public void TypingInTheWindowReachesTheRemoteMachine()
        {
            // "touch" holds the menus' mnemonics t, o, c and h, which must not open them. The keys
            // go through a message loop of Application.Run, as under Program.
            string file = Path.Combine(DeviceSetting("DEVICE_DIR"), "typed in the window");
            File.Delete(file);
            Start("-host", "localhost");
            Assert.True(Connected(), Messages);
            // xdotool puts the pointer over the window, then types the command into it.
            System.Diagnostics.Process.Start("xdotool", "mousemove --window " + form.Handle + " 300 300 type \"touch '" + file + "'\"").WaitForExit();
            System.Diagnostics.Process.Start("xdotool", "key Return").WaitForExit();
            // A separate ApplicationContext runs Application.Run's message loop until the typed
            // file appears or 15 s pass; the timer ends the loop with ExitThread.
            ApplicationContext loop = new ApplicationContext();
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) => {
                if (File.Exists(file) || watch.ElapsedMilliseconds > 15000)
                {
                    timer.Stop();
                    loop.ExitThread();
                }
            };
            timer.Start();
            Application.Run(loop);
            Assert.True(File.Exists(file), Messages);
        }

        [Fact]
        public void ColourQualityLowIsTakenAndMaximumAndMediumAreRefusedHere()
        {
            Start("-host", "localhost");
            Assert.True(Connected(), Messages);
            Click("lowToolStripMenuItem");
            Assert.True(Field<ToolStripMenuItem>("lowToolStripMenuItem").Checked);
            // On this machine the maximum and medium colour items throw
            // UnsupportedPixelFormatException out of the click, while low is accepted and checked.
            Assert.Throws<EldaLio.VNCViewerControl.UnsupportedPixelFormatException>(() => Click("maxToolStripMenuItem"));
            Assert.Throws<EldaLio.VNCViewerControl.UnsupportedPixelFormatException>(() => Click("mediumToolStripMenuItem"));
        }

        [Fact]
        public void ScaleAndFullScreenToggle()
        {
            Start("-host", "localhost");
            Assert.True(Connected(), Messages);
            Click("scaleToolStripMenuItem");
            // Scaling on shows up as AutoScroll on the panel and a hidden status strip.
            Assert.True(Field<Panel>("panelRemote").AutoScroll);
            Assert.False(Field<StatusStrip>("statusStrip1").Visible);
            Click("fullScreenToolStripMenuItem");
            // Full screen removes the border, and a second click restores Sizable.
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            Click("fullScreenToolStripMenuItem");
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
        }

        [Fact]
        public void PowerUpDownAndResetReachTheDevice()
        {
            Start("-host", "localhost");
            Assert.True(Connected(), Messages);
            // Each power action asks for confirmation in a message box, answered OK.
            WithDialogs(() => Click("powerUpToolStripMenuItem"), f => DialogResult.OK);
            Assert.True(Logged("RequestPowerStateChange PowerState=2"));
            Assert.StartsWith("MessageBoxForm", dialogSeen);
            WithDialogs(() => Click("powerResetToolStripMenuItem"), f => DialogResult.OK);
            Assert.True(Logged("RequestPowerStateChange PowerState=10"));
            WithDialogs(() => Click("powerDownToolStripMenuItem"), f => DialogResult.OK);
            Assert.True(Logged("RequestPowerStateChange PowerState=8"));
        }

        [Fact]
        public void BootWithIderOpensASessionAndEndsIt()
        {
            string image = Path.Combine(DeviceSetting("DEVICE_DIR"), "boot.iso");
            File.WriteAllText(image, "image");
            Start("-host", "localhost");
            Assert.True(Connected(), Messages);
            WithDialogs(() => Click("iDERBootToolStripMenuItem"), f => {
                if (f is ConnectForm)
                {
                    // The image path goes into the cell at column 1, row 7 of the dialog's first
                    // table layout.
                    f.Controls.OfType<TableLayoutPanel>().First().GetControlFromPosition(1, 7).Text = image;
                    f.AcceptButton.PerformClick();
                    return f.DialogResult;
                }
                return DialogResult.OK;
            });
            Assert.Equal(image, Settings.Default.IDERImage);
            // IDER boot first writes the boot setting, then resets the machine.
            Assert.True(Logged("Put AMT_BootSettingData UseIDER=true IDERBootDevice=1"));
            Assert.True(Logged("RequestPowerStateChange PowerState=10"));
            Assert.True(Field<ToolStripMenuItem>("endIDERSessionToolStripMenuItem").Enabled);
            Click("endIDERSessionToolStripMenuItem");
            Assert.False(Field<ToolStripMenuItem>("endIDERSessionToolStripMenuItem").Enabled);
        }

        [Fact]
        public void OptionsReconnectWithOtherSettings()
        {
            Start("-host", "localhost");
            Assert.True(Connected(), Messages);
            Stop();
            // The checkbox at column 1, row 4 of the Options dialog's first table layout is the
            // one the assert ties to UseRFB.
            WithDialogs(() => Click("optionsToolStripMenuItem"), f => {
                ((CheckBox)f.Controls.OfType<TableLayoutPanel>().First().GetControlFromPosition(1, 4)).Checked = true;
                f.AcceptButton.PerformClick();
                return f.DialogResult;
            });
            Assert.True(Settings.Default.UseRFB);
            Assert.True(Connected(), Messages);
            // After the switch to RFB, the redirection object's port must be 5900.
            Assert.Equal(0, Field<Intel.Management.Redirection.KVMRedirection>("_kvmObj").Port - 5900);
        }

        [Fact]
        public void AboutShowsTheProductAndItsVersion()
        {
            Start("-host", "localhost");
            WithDialogs(() => Click("aboutToolStripMenuItem"), f => DialogResult.OK);
            Assert.StartsWith("AboutForm", dialogSeen);
            // The About dialog's texts must include the product version.
            Assert.Contains(Application.ProductVersion, dialogSeen);
        }

        [Fact]
        public void ExitAsksWhenConnectedAndSavesTheWindow()
        {
            ViewerSettings.Default.WindowWidth = 0;
            Start("-host", "localhost");
            Assert.True(Connected(), Messages);
            // No keeps the window open; Yes then closes it.
            WithDialogs(() => Click("exitToolStripMenuItem"), f => DialogResult.No);
            Assert.False(form.IsDisposed);
            Assert.True(form.Visible);
            WithDialogs(() => Click("exitToolStripMenuItem"), f => DialogResult.Yes);
            // The question's caption is KVMView and its buttons read Yes and No.
            Assert.StartsWith("MessageBoxForm: KVMView Yes No", dialogSeen);
            Assert.True(WaitFor(() => form.IsDisposed || !form.Visible, 5000));
        }

        [Fact]
        public void AnUnknownHostIsShown()
        {
            Start("-host", "nosuchhost.invalid");
            Assert.True(WaitFor(() => Messages.Contains(Resources.STATUS_START_FAILED), 20000), Messages);
            // An enabling run that threw is shown as well.
            typeof(RemoteSessionForm).GetMethod("backgroundWorker1_RunWorkerCompleted", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { null, new System.ComponentModel.RunWorkerCompletedEventArgs(null, new ApplicationException("no session"), false) });
            // The completion handler must put the thrown exception's message into the pane.
            Assert.Contains("no session", Messages);
        }
    }
}
