/*
 * Holds the helpers that the other test classes use through a static using: Root, DeviceSetting,
 * OnDevice and WaitFor. It also tests VNCViewerControl over real connections. Each test gets a new
 * 900x700 form with a docked viewer whose callbacks record the last status and its reason and
 * answer credentials with the password field. Tests connect, then poll with WaitFor until a status
 * arrives or pixels of the received picture match the device's known screen. Dispose disconnects
 * unless the test already disposed the viewer.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EldaLio.VNCViewerControl;
using EldaLio.VNCViewerSDK;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The viewer library against the stand-in device (stubs/device, started by tests/run): its
    /// screen is red with a white xterm at the top left, RFB on 5900 asks a password, the
    /// redirection port 16994 asks none.
    /// </summary>
    public class ViewerConnectionTests : IDisposable
    {
        /// <summary>
        /// The parent of the tests' base directory, as an absolute path.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));

        internal static string DeviceSetting(string name)
        {
            // An environment variable of the same name wins when it is set and not empty.
            string value = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrEmpty(value))
                return value;
            // Otherwise the value after "NAME=" on the first matching line of device.conf; First
            // throws when no line matches.
            return File.ReadAllLines(Path.Combine(Root, "stubs/device/device.conf"))
                .First(l => l.StartsWith(name + "=")).Substring(name.Length + 1);
        }

        /// <summary>Runs an X tool against the device's display and returns what it printed.</summary>
        internal static string OnDevice(string tool, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(tool, arguments) {
                UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["DISPLAY"] = DeviceSetting("DEVICE_DISPLAY");
            using (Process p = Process.Start(info))
            {
                // Output is read to the end before waiting, so a full output pipe cannot stall the
                // tool.
                string output = p.StandardOutput.ReadToEnd();
                // Waits up to 10 s more; the output is returned either way.
                p.WaitForExit(10000);
                return output;
            }
        }

        internal static bool WaitFor(Func<bool> condition, int milliseconds = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                // DoEvents runs pending messages, so Forms timers and handlers posted to this
                // thread run while the test waits.
                Application.DoEvents();
                if (condition())
                    return true;
                System.Threading.Thread.Sleep(20);
            }
            // One last check after the time runs out, so a condition that becomes true during the
            // final sleep still counts.
            return condition();
        }

        readonly Form form = new Form { ClientSize = new Size(900, 700) };
        readonly VNCViewerControl viewer = new VNCViewerControl { Dock = DockStyle.Fill };
        VNCViewerStatus lastStatus = VNCViewerStatus.None;
        string lastReason;
        /// <summary>
        /// What the credentials callback answers; empty unless a test sets it.
        /// </summary>
        string password = "";

        public ViewerConnectionTests()
        {
            form.Controls.Add(viewer);
            viewer.ViewerEvents.OnStatusCallback += (s, status, reason) => { lastStatus = status; lastReason = reason; };
            viewer.ViewerEvents.OnCredentialsCallback +=
                (IVNCViewerEvents s, bool userRequired, out string user, bool passwordRequired, out string pass) => {
                    user = ""; pass = password; };
            form.Show();
        }

        public void Dispose()
        {
            if (!viewer.IsDisposed)
                viewer.Disconnect();
            form.Dispose();
        }

        Bitmap Picture
        {
            get {
                PictureBox box = viewer.Controls.OfType<PictureBox>().FirstOrDefault();
                // Null before a session draws and after it ends.
                return box == null ? null : box.Image as Bitmap;
            }
        }

        bool Shows(Point at, Color colour)
        {
            Bitmap b = Picture;
            // Points outside the picture give false instead of GetPixel's exception, so polling
            // can start before the full-size picture arrives.
            if (b == null || at.X >= b.Width || at.Y >= b.Height)
                return false;
            Color c = b.GetPixel(at.X, at.Y);
            return c.R == colour.R && c.G == colour.G && c.B == colour.B;
        }

        void ConnectAndSeeTheScreen(string server)
        {
            viewer.Connect(server);
            // One white point inside the xterm and one red point in the background; on failure the
            // message gives the status and both pixels.
            Assert.True(WaitFor(() => Shows(new Point(20, 100), Color.White) && Shows(new Point(700, 500), Color.Red)),
                "the remote screen did not arrive; status " + lastStatus + " " + (Picture == null ? "no picture" : Picture.GetPixel(20, 100) + " " + Picture.GetPixel(700, 500)));
        }

        [Fact]
        public void ConnectShowsTheRemoteScreen()
        {
            ConnectAndSeeTheScreen("localhost:16994");
            Assert.Equal(1, viewer.GetProperty(VNCViewerProperty.IsConnected));
            Assert.Equal(new Size(800, 600), Picture.Size);
            // Converting the default format to its System.Drawing format and back gives the
            // default again.
            Assert.Equal(VNCViewerControl.DefaultPixelFormat, PixelBuffer.ConvertPixelFormat(PixelBuffer.SupportedPixelFormats[VNCViewerControl.DefaultPixelFormat]));
        }

        [Fact]
        public void LowColourShowsTheRightColoursThroughTheColourMap()
        {
            ConnectAndSeeTheScreen("localhost:16994");
            // After the switch to 8-bit indexed, the same colours must come through the colour
            // map.
            viewer.SetPixelFormat(ViewerPixelFormat.Format8bppIndexed);
            Assert.True(WaitFor(() => Picture != null && Picture.PixelFormat == System.Drawing.Imaging.PixelFormat.Format8bppIndexed
                && Shows(new Point(20, 100), Color.White) && Shows(new Point(700, 500), Color.Red)));
        }

        [Fact]
        public void RfbPasswordIsAskedAndAWrongOneIsRefused()
        {
            password = "wrong";
            viewer.Connect("localhost:5900");
            Assert.True(WaitFor(() => lastStatus == VNCViewerStatus.AuthenticationFailure));
            Assert.False(string.IsNullOrEmpty(lastReason));

            password = DeviceSetting("RFB_PASSWORD");
            // Reset so that the status shown on a failure comes from the second connect.
            lastStatus = VNCViewerStatus.None;
            ConnectAndSeeTheScreen("localhost:5900");
            // The password on 5900 goes through VNC authentication.
            Assert.Equal((int)VNCSecurityType.VncAuth, viewer.GetProperty(VNCViewerProperty.SecurityType));
        }

        [Fact]
        public void AClosedPortAndAnUnknownHostAreReported()
        {
            // Nothing listens on 5999, so the connect is refused; a name under .invalid never
            // resolves, so the status is DNSFailure.
            viewer.Connect("localhost:5999");
            Assert.True(WaitFor(() => lastStatus == VNCViewerStatus.ConnectionRefused));
            viewer.Connect("nosuchhost.invalid");
            Assert.True(WaitFor(() => lastStatus == VNCViewerStatus.DNSFailure));
        }

        [Fact]
        public void StopEndsTheSessionAndReportsStopped()
        {
            ConnectAndSeeTheScreen("localhost:16994");
            viewer.Disconnect();
            // Stopped is reported before Disconnect returns; the picture goes away later.
            Assert.Equal(VNCViewerStatus.Stopped, lastStatus);
            Assert.True(WaitFor(() => Picture == null));
            Assert.Equal(0, viewer.GetProperty(VNCViewerProperty.IsRunning));
        }

        [Fact]
        public void KeysAndPointerReachTheRemoteMachine()
        {
            ConnectAndSeeTheScreen("localhost:16994");
            string file = Path.Combine(DeviceSetting("DEVICE_DIR"), "typed");
            File.Delete(file);
            // With no window manager the keys go to the window under the pointer: the xterm.
            viewer.Viewer.SendPointerEvent(0, new Point(123, 45));
            // The device display's pointer position confirms that the move arrived.
            Assert.True(WaitFor(() => OnDevice("xdotool", "getmouselocation").StartsWith("x:123 y:45 ")));
            foreach (char c in "touch " + file)
            {
                // Each character goes as a key down and key up of its key symbol.
                uint key = VNCViewerSDK.UnicodeToXKeySymbol(c);
                viewer.Viewer.SendKeyEvent(VNCKeyEventType.Down, key);
                viewer.Viewer.SendKeyEvent(VNCKeyEventType.Up, key);
            }
            uint enter = VNCViewerSDK.SpecialKeyToXKeySymbol((uint)Keys.Enter);
            viewer.Viewer.SendKeyEvent(VNCKeyEventType.Down, enter);
            viewer.Viewer.SendKeyEvent(VNCKeyEventType.Up, enter);
            Assert.True(WaitFor(() => File.Exists(file)), "the typed command did not run");
        }

        [Fact]
        public void RelativePointerModeSendsMovements()
        {
            ConnectAndSeeTheScreen("localhost:16994");
            viewer.Viewer.SendPointerEvent(0, new Point(100, 100));
            // The pointer sits at 100,100 first; in relative mode the next point is a movement, so
            // (10,-5) must end at 110,95.
            viewer.EnableRelativePointerMode(true);
            Assert.Equal("1", viewer.GetParameter("RelativePtr"));
            viewer.Viewer.SendPointerEvent(0, new Point(10, -5));
            Assert.True(WaitFor(() => OnDevice("xdotool", "getmouselocation").StartsWith("x:110 y:95 ")));
            // The pointer entering the picture is put at its centre, from where movements count.
            PictureBox box = viewer.Controls.OfType<PictureBox>().First();
            // OnMouseEnter and OnMouseLeave are protected, so reflection calls them to play the
            // pointer entering and leaving.
            typeof(Control).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });
            Assert.Equal(box.PointToScreen(new Point(box.Width / 2, box.Height / 2)), Cursor.Position);
            typeof(Control).GetMethod("OnMouseLeave", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });
            viewer.EnableRelativePointerMode(false);
            // The static flag must be off again, since other tests share it.
            Assert.False(VNCViewerControl.relativePointerMode);
        }

        [Fact]
        public void TextCopiedOnTheRemoteMachineReachesTheLocalClipboard()
        {
            // x11vnc here sends no cut text when the device's selection changes, so a minimal RFB
            // 3.8 server on a loopback port stands for the remote machine that copied the text.
            System.Net.Sockets.TcpListener server = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Port 0 lets the system choose a free port, read back from LocalEndpoint at connect.
            server.Start();
            System.Threading.ManualResetEvent arrived = new System.Threading.ManualResetEvent(false);
            // The remote side runs on its own thread, because accepting and reading block while
            // the test thread pumps messages.
            System.Threading.Thread remote = new System.Threading.Thread(() => {
                using (System.Net.Sockets.TcpClient client = server.AcceptTcpClient())
                {
                    Stream s = client.GetStream();
                    byte[] buffer = new byte[64];
                    Action<byte[]> send = b => s.Write(b, 0, b.Length);
                    // Loops until n bytes are in, since one Read may return fewer.
                    Action<int> receive = n => { for (int got = 0; got < n; ) got += s.Read(buffer, got, n - got); };
                    send(System.Text.Encoding.ASCII.GetBytes("RFB 003.008\n"));
                    receive(12);
                    send(new byte[] { 1, 1 });
                    receive(1);
                    send(new byte[4]);
                    receive(1);
                    send(new byte[] { 0, 4, 0, 4, 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0, 0, 0, 0, 1, (byte)'r' });
                    send(new byte[] { 3, 0, 0, 0, 0, 0, 0, 11 });
                    send(System.Text.Encoding.ASCII.GetBytes("remote text"));
                    // The next message waits until the test has seen the first text, for at most
                    // 15 s.
                    arrived.WaitOne(15000);
                    send(new byte[] { 3, 0, 0, 0, 0, 0, 0, 0 });
                    // Keeps the connection open for 3 s so the viewer reads the last message
                    // before the socket closes.
                    System.Threading.Thread.Sleep(3000);
                }
            });
            remote.Start();
            viewer.Connect("127.0.0.1:" + ((System.Net.IPEndPoint)server.LocalEndpoint).Port);
            Assert.True(WaitFor(() => Clipboard.ContainsText() && Clipboard.GetText() == "remote text"));
            // Lets the remote thread send its next message.
            arrived.Set();
            // Empty text copied there empties the local clipboard.
            Assert.True(WaitFor(() => !Clipboard.ContainsText()));
            remote.Join();
            server.Stop();
        }

        [Fact]
        public void CheckLocalClipboardSendsLocalText()
        {
            ConnectAndSeeTheScreen("localhost:16994");
            Clipboard.SetText("copied locally");
            // Sends the local clipboard text to the device.
            viewer.CheckLocalClipboard();
            // x11vnc puts text from a client into the device's cut buffer.
            Assert.True(WaitFor(() => OnDevice("xprop", "-root CUT_BUFFER0").Contains("\"copied locally\"")));
            // Empty text goes as well (x11vnc then keeps its cut buffer as it is).
            viewer.Viewer.SendClientCutText("");
        }

        [Fact]
        public void DisposedWhileConnectedItLeavesNoKeyFilter()
        {
            ConnectAndSeeTheScreen("localhost:16994");
            try
            {
                // Turning the monitor on installs the key filter; the assert checks that Dispose
                // removed it.
                viewer.RelativePointerMonitor = true;
                viewer.Dispose();
                // F8, the relative pointer toggle, pressed in the program afterwards
                Message f8 = Message.Create(form.Handle, 0x0100, (IntPtr)0x77, IntPtr.Zero);
                // False means no message filter took the key.
                Assert.False(Application.FilterMessage(ref f8));
            }
            finally
            {
                // Static mode set back in case the monitor turned it on.
                VNCViewerControl.relativePointerMode = false;
            }
        }

        [Fact]
        public void ResizeTimeoutBatchesTheLayout()
        {
            ConnectAndSeeTheScreen("localhost:16994");
            // Layout follows only after 300 ms without a further resize.
            viewer.ResizeTimeout = 300;
            PictureBox box = viewer.Controls.OfType<PictureBox>().First();
            form.ClientSize = new Size(400, 300);
            Application.DoEvents();
            // Right after the resize the picture box keeps its old size; within 3 s it takes the
            // new one.
            Assert.Equal(new Size(800, 600), box.Size);
            Assert.True(WaitFor(() => box.Size == new Size(400, 300), 3000));
        }

        [Fact]
        public void RotateDesktopTurnsThePicture()
        {
            ConnectAndSeeTheScreen("localhost:16994");
            viewer.RotateDesktop();
            try
            {
                // One turn gives a 600x800 picture and a Rotation property of 1.
                Assert.True(WaitFor(() => Picture != null && Picture.Size == new Size(600, 800)));
                Assert.Equal(1, viewer.GetProperty(VNCViewerProperty.Rotation));
                // The xterm at the remote top left now stands at the picture's top right.
                Assert.True(WaitFor(() => Shows(new Point(580, 20), Color.White) && Shows(new Point(20, 20), Color.Red)));
            }
            finally
            {
                // Three more turns make four, back to unrotated; the wait then lets the static
                // rotation settle to Rotation0 for later tests.
                viewer.RotateDesktop();
                viewer.RotateDesktop();
                viewer.RotateDesktop();
                WaitFor(() => PixelBufferPixelBox.Rotation == VNCRotation.Rotation0, 5000);
            }
        }
    }
}
