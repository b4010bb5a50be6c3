using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;

using EldaLio.VNCViewerSDK;


namespace EldaLio.VNCViewerControl
{
    /// <summary>
    /// Class providing VNC viewing functionality, for display in a Windows Forms application
    /// </summary>
    /// <remarks>
    /// This class encapsultes the VNC Viewer SDK to provide an easy to use interface for
    /// displaying VNC connections in Windows Forms applications.
    ///
    /// To use this class simply add it to your project, and construct it as you would any
    /// other Forms component. The global, non-static, properties of the class control the
    /// initial properties of the control. If the underlying VNC connection needs to be changed,
    /// throw away the current instance of this class and construct another one.
    /// </remarks>
    public class VNCViewerControl : Panel
    {
        /// <summary>
        /// Message filter that watches raw key messages before they are dispatched, for the F8
        /// relative-pointer toggle and for sending keys as USB scancodes.
        /// </summary>
        public class WMKeyMessageFilter : IMessageFilter
        {
            private const int WM_KEYDOWN = 0x0100;
            private const int WM_KEYUP = 0x0101;
            private const int WM_SYSKEYDOWN = 0x0104;
            private const int WM_SYSKEYUP = 0x0105;
            private const int WM_VK_F8 = 0x77;
            private VNCViewerControl viewerControl;

            public WMKeyMessageFilter(VNCViewerControl viewerControl)
            {
                this.viewerControl = viewerControl;
            }

            /// <summary>
            /// Installed as an application-wide filter, so it sees key messages for every window in
            /// the process, not only this control, while a pixel buffer exists.
            /// </summary>
            public unsafe bool PreFilterMessage(ref Message m)
            {
                if (m.Msg == WM_KEYDOWN || m.Msg == WM_KEYUP || m.Msg == WM_SYSKEYDOWN || m.Msg == WM_SYSKEYUP)
                {
                    // F8 is only acted on while monitoring is on, and only on key-down, so holding
                    // the key toggles once per auto-repeat message rather than once per press and
                    // release.
                    if (viewerControl.relativePointerMonitor)
                    {
                        if (m.Msg == WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN)
                        {
                            // If F8 is pressed, toggle Relative Pointer Mode on or off
                            if ((int) m.WParam == WM_VK_F8)
                            {
                                viewerControl.ToggleRelativePointerMode();
                            }
                        }
                    }

                    // Only keys typed into this control go out as scancodes; keys for the
                    // application's other windows are left to them.
                    if (viewerControl.useScancodeExtension && viewerControl.ContainsFocus)
                    {
                        // Extract the scancode from the Windows message.
                        UIntPtr lParam = (UIntPtr)(void*)m.LParam;
                        uint scancode = VNCViewerSDK.VNCViewerSDK.WMKeyToUSBScancode(lParam.ToUInt32());

                        // uint.MaxValue marks a key the SDK cannot map; such keys always fall
                        // through and go out by the normal keysym path.
                        if (scancode != uint.MaxValue)
                        {
                            VNCKeyEventType eventType = VNCKeyEventType.Up;
                            if (m.Msg == WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN)
                            {
                                eventType = VNCKeyEventType.Down;
                            }
                            byte result = viewerControl.viewer.SendUSBKeyEvent(eventType, scancode);
                            // Only Success swallows the message; any other result lets
                            // Windows Forms deliver the key as usual, so the viewer sends it as a
                            // keysym instead.
                            if (result == (byte)VNCUSBKeyEventResponse.Success)
                            {
                                // The message should not be passed on any further;
                                return true;
                            }
                        }
                        // Drop through and send X11Keysym, rather than USB scancode:
                    }

                    // Key messages that were not consumed as USB scancodes are passed on so the
                    // normal keyboard handling still sees them, including F8 after it has toggled
                    // the mode.
                    return false;
                }

                // All messages except key events can be passed on, so this returns false.
                return false;
            }
        }

        /// <summary>
        /// Static, so the flag is shared by every instance of the control in the process.
        /// </summary>
        public static bool relativePointerMode = false;

        public static readonly bool runningUnderWindows = (Environment.OSVersion.Platform == PlatformID.Win32NT);
        public static readonly bool runningUnderMono = (Type.GetType("System.MonoType", false) != null);


        private IContainer components;
        private System.Windows.Forms.Timer resizeTimer;
        private System.Windows.Forms.Timer invalidationTimer;

        private IVNCViewer viewer;
        private PixelBuffer pixelBuffer;
        private PixelBufferPixelBox pixelBufferPictureBox;

        private ViewerPixelFormat desiredPixelFormat = DefaultPixelFormat;
        private ViewerPixelFormat currentPixelFormat;
        private Size serverDesktopSize = new Size(0, 0);
        private int resizeTimeout;
        private Rectangle invalidRectangle = Rectangle.Empty;

        private bool relativePointerMonitor;
        public bool useScancodeExtension;

        private string lastClipboardText;

        private int invalidationTimeout;

        private VNCViewerControl.WMKeyMessageFilter filter;

        /// <summary>
        /// Clean up any resources being used
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Cleanup();

            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.resizeTimer = new System.Windows.Forms.Timer(this.components);
            this.invalidationTimer = new System.Windows.Forms.Timer(this.components);

            this.SuspendLayout();

            this.resizeTimer.Tick += new System.EventHandler(this.resizeTimer_Tick);
            this.invalidationTimer.Interval = 10;
            this.invalidationTimer.Tick += new System.EventHandler(this.invalidationTimer_Tick);

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Create a new instance of the VNC viewer control
        /// </summary>
        public VNCViewerControl()
        {
            InitializeComponent();

            viewer = VNCViewerSDK.VNCViewerSDK.CreateViewer(false);
            viewer.SetPixelFormat(PixelBuffer.SupportedPixelFormats[desiredPixelFormat]);

            viewer.OnStatusCallback += new VNCViewerStatusCallbackHandler(StatusCallback);
            viewer.OnServerInitCallback += new VNCViewerServerInitCallbackHandler(ServerInitCallback);
            viewer.OnPixelFormatChangedCallback += new VNCViewerPixelFormatChangedCallbackHandler(PixelFormatChangedCallback);
            viewer.OnDesktopResizeCallback += new VNCViewerDesktopResizeCallbackHandler(DesktopResizeCallback);
            viewer.OnColorMapChangedCallback += new VNCViewerColorMapChangedCallbackHandler(ColorMapChangedCallback);
            viewer.OnImageRectangleCallback += new VNCViewerImageRectangleCallbackHandler(ImageRectangleCallback);
            viewer.OnCopyRectangleCallback += new VNCViewerCopyRectangleCallbackHandler(CopyRectangleCallback);
            viewer.OnFillRectangleCallback += new VNCViewerFillRectangleCallbackHandler(FillRectangleCallback);
            viewer.OnServerCutTextCallback += new VNCViewerServerCutTextCallbackHandler(ServerCutTextCallback);
            viewer.OnRotationCallback += new VNCViewerRotationCallbackHandler(RotationCallback);

            viewer.SetParameter("UseLocalCursor", "0");
            filter = new VNCViewerControl.WMKeyMessageFilter(this);
        }

        /// <summary>
        /// Refresh the VNCViewerControl
        /// </summary>
        public void RefreshScreen()
        {
            DisplayUpdatesEnabled = true;
            pixelBufferPictureBox.Invalidate();
        }

        /// <summary>
        /// Used to rotate Server Desktop
        /// </summary>
        public void RotateDesktop()
        {
            // Steps through the four rotations in order and wraps from the fourth back to
            // Rotation0; the viewer reports the result through RotationCallback.
            VNCRotation rotation = PixelBufferPixelBox.currentRotation;
            rotation++;
            if (rotation > VNCRotation.Rotation270) rotation = VNCRotation.Rotation0;
            viewer.RotateDesktop(rotation);
        }

        /// <summary>
        /// Obtain this control's interface for registering callbacks.
        /// </summary>
        public IVNCViewerEvents ViewerEvents
        {
            get { return viewer; }
        }

        /// <summary>
        /// Obtain the viewer interface.
        /// </summary>
        public IVNCViewer Viewer
        {
            get { return viewer; }
        }

        /// <summary>
        /// Get the default Viewer Pixel format
        /// </summary>
        public static ViewerPixelFormat DefaultPixelFormat
        {
            get { return PixelBuffer.DefaultPixelFormat; }
        }

        /// <summary>
        /// Turn on or off screen refresh
        /// </summary>
        public bool DisplayUpdatesEnabled
        {
            get { return viewer.DisplayUpdatesEnabled; }
            set { viewer.DisplayUpdatesEnabled = value; }
        }

        /// <summary>
        /// Connect to the specified server.
        /// </summary>
        /// <param name="serverName">A server name, which is either a hostname or an IP address,
        /// with an optional ":port" suffix.</param>
        public void Connect(string serverName)
        {
            viewer.Start(serverName);
        }

        /// <summary>
        /// Disconnect the VNC viewer
        /// </summary>
        public void Disconnect()
        {
            this.viewer.Stop();
        }

        /// <summary>
        /// Set the value of the specified named parameter
        /// </summary>
        /// <param name="name">The name of the parameter</param>
        /// <param name="value">The value of the parameter as a null-terminated string of ASCII characters</param>
        public void SetParameter(string name, string value)
        {
            viewer.SetParameter(name, value);
        }

        /// <summary>
        /// Get the Value of the named parameter
        /// </summary>
        /// <param name="name">The name of the parameter</param>
        /// <returns>The value of the specified parameter</returns>
        public string GetParameter(string name)
        {
            return viewer.GetParameter(name);
        }

        /// <summary>
        /// Get the Value of the specified VNC Viewer Property
        /// </summary>
        /// <param name="property">The property whose value is tobe returned</param>
        /// <returns>The value of the specified property</returns>
        public int GetProperty(VNCViewerProperty property)
        {
            return viewer.GetProperty(property);
        }

        /// <summary>
        /// Set the pixel format that is desired by the VNC Viewer
        /// </summary>
        /// <param name="pixelFormat">One of the ViewerPixel formats available.</param>
        public void SetPixelFormat(ViewerPixelFormat pixelFormat)
        {
            // Unsupported formats are rejected before the viewer is told, so the desired format
            // always names a supported entry.
            if (!PixelBuffer.SupportedPixelFormats.ContainsKey(pixelFormat))
            {
                throw new UnsupportedPixelFormatException(pixelFormat);
            }
            viewer.SetPixelFormat(PixelBuffer.SupportedPixelFormats[pixelFormat]);
            this.desiredPixelFormat = pixelFormat;
        }

        /// <summary>
        /// Obtain an array containing all supported pixel formats. The first entry in the array
        /// (if any entries exist) corresponds to the lowest color depth supported.
        /// </summary>
        public static ViewerPixelFormat[] SupportedPixelFormats
        {
            get
            {
                List<ViewerPixelFormat> formats = new List<ViewerPixelFormat>(PixelBuffer.SupportedPixelFormats.Keys);
                formats.Sort(new Comparison<ViewerPixelFormat>(ComparePixelFormats));

                return formats.ToArray();
            }
        }

        /// <summary>
        /// Get the ServerDesktopDisplaySize of the Viewer
        /// </summary>
        public Size ServerDesktopDisplaySize
        {
            get
            {
                if (pixelBufferPictureBox != null)
                {
                    return pixelBufferPictureBox.Size;
                }
                else
                {
                    return new Size(0, 0);
                }
            }
        }

        /// <summary>
        /// Synchronise the server's clipboard with this client
        /// </summary>
        public void CheckLocalClipboard()
        {
            if (Clipboard.ContainsText())
            {
                string text = Clipboard.GetText();
                // Text is only sent when it differs from what was last sent, so polling this
                // method does not resend an unchanged clipboard.
                if (text != lastClipboardText)
                {
                    viewer.SendClientCutText(text);
                    lastClipboardText = text;
                }
            }
            else
            {
                // Forgetting the last text when the clipboard holds none means the same text
                // copied again later is sent again.
                lastClipboardText = null;
            }
        }

        public int InvalidationTimeout
        {
            get { return invalidationTimeout; }
            set 
            { 
                invalidationTimeout = value;
                // While a batch is pending the running timer keeps its interval; the new value is
                // applied when the next batch starts.
                if (value > 0 && !invalidationTimer.Enabled)
                {
                    invalidationTimer.Interval = value;
                }
            }
        }

        /// <summary>
        /// Turn relative pointer mode on or off by setting the viewer's "RelativePtr" parameter.
        /// </summary>
        /// <param name="enable">pass true to turn on relative pointer mode, false to turn it off</param>
        public void EnableRelativePointerMode(bool enable)
        {
            if (enable)
            {
                relativePointerMode = true;
                viewer.SetParameter("RelativePtr", "1");
            }
            else
            {
                relativePointerMode = false;
                viewer.SetParameter("RelativePtr", "0");
            }
        }

        /// <summary>
        /// Driven by the parameter stored in the viewer rather than the static flag, so the two
        /// stay in step even if the parameter was set elsewhere.
        /// </summary>
        public void ToggleRelativePointerMode()
        {
            string relativePtr = viewer.GetParameter("RelativePtr");
            // Any value other than "0", including null or an unset parameter, is treated as on, so
            // the first toggle from an unknown state turns the mode off.
            if (relativePtr == "0")
            {
                relativePointerMode = true;
                viewer.SetParameter("RelativePtr", "1");
                System.Windows.Forms.MessageBox.Show("Relative Mouse motion is enabled", "Relative Pointer", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                relativePointerMode = false;
                viewer.SetParameter("RelativePtr", "0");
                System.Windows.Forms.MessageBox.Show("Relative Mouse motion is disabled", "Relative Pointer", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Turn on or off relative pointer mode monitoring. This allows the use of F8 to toggle Relative Pointer Mode on or off.
        /// The key filter is only installed while the pixelbuffer is active - i.e. no filtering occurs when not connected.
        /// </summary>
        public bool RelativePointerMonitor
        {
            get { return relativePointerMonitor; }
            set 
            { 
                relativePointerMonitor = value; 
                EnableRelativePointerMode(value);
            }
        }

        public bool UseScancodeExtension
        {
            get { return useScancodeExtension; }
            set
            {
                useScancodeExtension = value;
                if (useScancodeExtension)
                {
                    viewer.SetParameter("UseScancode", "1");
                }
                else
                {
                    viewer.SetParameter("UseScancode", "0");
                }
            }
        }

        public int ResizeTimeout
        {
            get { return resizeTimeout; }
            set { resizeTimeout = value; }
        }

        /// <summary>
        /// With a resize timeout, layout is recalculated only after resizing has paused for that
        /// many milliseconds.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (resizeTimeout > 0)
            {
                resizeTimer.Stop();
                resizeTimer.Interval = resizeTimeout;
                resizeTimer.Start();
            }
            else
            {
                CalculatePixelBufferRectangle();
            }
        }

        private delegate void StatusDelegate(VNCViewerStatus status, string closeReason);

        /// <summary>
        /// SDK callbacks may arrive on a non-UI thread, so each handler marshals its work onto the
        /// control's thread with BeginInvoke before touching controls or buffers.
        /// </summary>
        private void StatusCallback(IVNCViewerEvents viewer, VNCViewerStatus status, string closeReason)
        {
            StatusDelegate callback = new StatusDelegate(Status);
            BeginInvoke(callback, status, closeReason);
        }

        /// <summary>
        /// Callback method for the VNCViewerStatus
        /// </summary>
        /// <param name="status">The current Viewer status</param>
        /// <param name="closeReason">The reason for a connection close</param>
        private void Status(VNCViewerStatus status, string closeReason)
        {
            // Any status change tears the display down and forgets the desktop size and format, so
            // a later ServerInit starts from a clean state.
            DestroyPixelBuffer();
            serverDesktopSize = new Size(0, 0);
            currentPixelFormat = ViewerPixelFormat.Undefined;
        }

        private delegate void ServerInitDelegate(Size size, VNCPixelFormat serverNativePixelFormat);

        private void ServerInitCallback(IVNCViewerEvents viewer, Size size, string desktopName, VNCPixelFormat serverNativePixelFormat)
        {
            ServerInitDelegate callback = new ServerInitDelegate(ServerInit);
            BeginInvoke(callback, size, serverNativePixelFormat);
        }

        /// <summary>
        /// Callback method to configure and initialise the VNC Server settings
        /// </summary>
        /// <param name="size">The server desktop size</param>
        /// <param name="serverNativePixelFormat">The native pixel format for the server</param>
        private void ServerInit(Size size, VNCPixelFormat serverNativePixelFormat)
        {
            ViewerPixelFormat nativePixelFormat = PixelBuffer.ConvertPixelFormat(serverNativePixelFormat);
            this.serverDesktopSize = size;
            PixelBufferPixelBox.serverDesktopBounds = new Rectangle(0, 0, size.Width, size.Height);

            // A buffer is only built here when the server's native format already matches the
            // desired one; otherwise the buffer waits for the PixelFormatChanged callback that
            // follows the requested format.
            if (nativePixelFormat == desiredPixelFormat)
            {
                CreatePixelBuffer(nativePixelFormat);
            }
        }

        private delegate void PixelFormatChangedDelegate(VNCPixelFormat newVncPixelFormat);

        private void PixelFormatChangedCallback(IVNCViewerEvents sender, VNCPixelFormat newVncPixelFormat)
        {
            PixelFormatChangedDelegate callback = new PixelFormatChangedDelegate(PixelFormatChanged);
            BeginInvoke(callback, newVncPixelFormat);
        }

        /// <summary>
        /// Callback method to Change the Pixel Format as requitred by the server
        /// </summary>
        /// <param name="newVncPixelFormat">The new pixel style required by the server</param>
        private void PixelFormatChanged(VNCPixelFormat newVncPixelFormat)
        {
            ViewerPixelFormat vPixelFormat = ViewerPixelFormat.Undefined;

            // A server reporting 16 bpp RGB555 while the mapped variant is desired is given the
            // mapped buffer, since both convert from the same wire format.
            if (desiredPixelFormat == ViewerPixelFormat.Format16bppRgb555Mapped && 
                    PixelBuffer.ConvertPixelFormat(newVncPixelFormat) == ViewerPixelFormat.Format16bppRgb555)
            {
                vPixelFormat = ViewerPixelFormat.Format16bppRgb555Mapped;
            }
            else
            {
                vPixelFormat = PixelBuffer.ConvertPixelFormat(newVncPixelFormat);
            }
            // A format the pixel buffer cannot represent leaves no buffer at all, and the update
            // callbacks then drop their rectangles because they check for null.
            if (vPixelFormat != ViewerPixelFormat.Undefined)
            {
                CreatePixelBuffer(vPixelFormat);
            }
            else
            {
                DestroyPixelBuffer();
            }
        }

        private delegate void DesktopResizeDelegate(Size newSize);

        private void DesktopResizeCallback(IVNCViewerEvents sender, Size size)
        {
            DesktopResizeDelegate callback = new DesktopResizeDelegate(DesktopResize);
            BeginInvoke(callback, size);
        }

        /// <summary>
        /// Callback method for whrn the server Desktop size is changed
        /// </summary>
        /// <param name="newSize">The new size of the server Desktop </param>
        private void DesktopResize(Size newSize)
        {
            PixelBufferPixelBox.serverDesktopBounds = new Rectangle(0, 0, newSize.Width, newSize.Height);
            // Take into account any potential orientation change
            serverDesktopSize = PixelBufferPixelBox.Rotator(PixelBufferPixelBox.serverDesktopBounds.Size, PixelBufferPixelBox.currentRotation);

            if (pixelBuffer != null)
            {
                // Recreate the pixelbuffer with the current rotation setting; 
                // RotateDesktop implicitly works on the new full size (non-rotated) desktop specified here
                PixelBuffer newPixelBuffer = new PixelBuffer(this, pixelBuffer, PixelBufferPixelBox.serverDesktopBounds.Size);

                // prevent F8 monitoring in the meantime....
                DestroyPixelBuffer();

                // switch to new pixelBuffer
                pixelBuffer = newPixelBuffer;

                // Restore current rotation onto pixelbuffer and pixelbuffer picturebox.
                VNCRotation rotation = PixelBufferPixelBox.currentRotation;
                // Rotation is applied to both the buffer and the picture box so that drawing and
                // input map the same way.
                pixelBuffer.RotateDesktop(rotation);
                pixelBufferPictureBox = new PixelBufferPixelBox(viewer, pixelBuffer);
                pixelBufferPictureBox.RotateDesktop(rotation);
                this.Controls.Add(pixelBufferPictureBox);
                
                // resume F8 monitoring with the new setup...
                Application.AddMessageFilter(filter);

                CalculatePixelBufferRectangle();
                RefreshScreen();
            }
        }

        /// <summary>
        /// Same rebuild as DesktopResize, but with the desktop size unchanged and the rotation
        /// taken from the server.
        /// </summary>
        private void rotateDesktop(VNCRotation rotation)
        {
            // Update the serverDesktopSize with the current orientation
            serverDesktopSize = PixelBufferPixelBox.Rotator(PixelBufferPixelBox.serverDesktopBounds.Size, rotation);
            
            if (pixelBuffer != null)
            {
                // Recreate the pixelbuffer with the current rotation setting; 
                // RotateDesktop implicitly works on the new full size (non-rotated) desktop specified here
                PixelBuffer newPixelBuffer = new PixelBuffer(this, pixelBuffer, PixelBufferPixelBox.serverDesktopBounds.Size);

                // prevent F8 monitoring in the meantime....
                DestroyPixelBuffer();

                // switch to new pixelBuffer
                pixelBuffer = newPixelBuffer;

                // Restore current rotation onto pixelbuffer and pixelbuffer picturebox.
                pixelBuffer.RotateDesktop(rotation);
                pixelBufferPictureBox = new PixelBufferPixelBox(viewer, pixelBuffer);
                pixelBufferPictureBox.RotateDesktop(rotation);
                this.Controls.Add(pixelBufferPictureBox);

                // resume F8 monitoring with the new setup...
                Application.AddMessageFilter(filter);

                CalculatePixelBufferRectangle();
                RefreshScreen();
            }
        }

        private delegate void ColorMapChangedDelegate(Color[] colorMap);

        private void ColorMapChangedCallback(IVNCViewerEvents sender, Color[] colorMap)
        {
            ColorMapChangedDelegate callback = new ColorMapChangedDelegate(colorMapChanged);
            BeginInvoke(callback, colorMap);
        }

        /// <summary>
        /// Callback method for when the colour map is changed
        /// </summary>
        /// <param name="colorMap">The current Color Map array</param>
        private void colorMapChanged(Color[] colorMap)
        {
            if (pixelBuffer != null)
            {
                pixelBuffer.colorMapChanged(colorMap);
            }
        }

        private delegate void ImageRectangleDelegate(Rectangle rectangle, byte[] pixelData);

        private void ImageRectangleCallback(IVNCViewerEvents sender, Rectangle rectangle, IntPtr pixelData, int pixelDataLength)
        {
            // The unmanaged pixel pointer is only valid during the callback, so the bytes are
            // copied before the work is queued to the UI thread.
            byte[] pixels = new byte[pixelDataLength];
            Marshal.Copy(pixelData, pixels, 0, pixelDataLength);
            ImageRectangleDelegate callback = new ImageRectangleDelegate(imageRectangle);
            BeginInvoke(callback, rectangle, pixels);
        }

        /// <summary>
        /// Callback method for image refresh requests within the ServerDesktop window
        /// </summary>
        /// <param name="rectangle">The screen area being updated</param>
        /// <param name="pixelData">the pixels which make up the above rectangle</param>
        private void imageRectangle(Rectangle rectangle, byte[] pixelData)
        {
            if (pixelBuffer != null)
            {
                pixelBuffer.imageRectangle(rectangle, pixelData);
            }
        }

        private delegate void CopyRectangleDelegate(Rectangle destination, Point source);

        private void CopyRectangleCallback(IVNCViewerEvents sender, Rectangle destination, Point source)
        {
            CopyRectangleDelegate callback = new CopyRectangleDelegate(copyRectangle);
            BeginInvoke(callback, destination, source);
        }

        /// <summary>
        /// Callback method omn the server Desktop for image copy events
        /// </summary>
        /// <param name="destination">The destination screen block where copied pixels need to go</param>
        /// <param name="source">The source screen block for the pixels being copied</param>
        private void copyRectangle(Rectangle destination, Point source)
        {
            if (pixelBuffer != null)
            {
                pixelBuffer.copyRectangle(destination, source);
            }
        }

        private delegate void FillRectangleDelegate(Rectangle rectangle, byte[] pixel);

        private void FillRectangleCallback(IVNCViewerEvents sender, Rectangle rectangle, IntPtr pixelData, int pixelDataLength)
        {
            byte[] pixel = new byte[pixelDataLength];
            Marshal.Copy(pixelData, pixel, 0, pixelDataLength);
            FillRectangleDelegate callback = new FillRectangleDelegate(fillRectangle);
            BeginInvoke(callback, rectangle, pixel);
        }

        /// <summary>
        /// Callback for screen fill events on the server Desktop
        /// </summary>
        /// <param name="rectangle">The destination screen block which will contain the pixels to be filled in</param>
        /// <param name="pixel">The block of pixels to be inserted into the above rectangle</param>
        private void fillRectangle(Rectangle rectangle, byte[] pixel)
        {
            if (pixelBuffer != null)
            {
                pixelBuffer.fillRectangle(rectangle, pixel);
            }
        }

        private delegate void ServerCutTextDelegate(string text);

        private void ServerCutTextCallback(IVNCViewerEvents sender, string text)
        {
            ServerCutTextDelegate callback = new ServerCutTextDelegate(serverCutText);
            BeginInvoke(callback, text);
        }

        private void serverCutText(string text)
        {
            // Text from the server replaces the local clipboard, and empty text clears it; it is
            // not recorded in lastClipboardText, so the next CheckLocalClipboard sends it back once.
            if (String.IsNullOrEmpty(text))
            {
                Clipboard.Clear();
            }
            else
            {
                Clipboard.SetText(text);
            }
        }

        private delegate void RotationDelegate(VNCRotation rotation);

        private void RotationCallback(IVNCViewerEvents sender, VNCRotation rotation)
        {
            RotationDelegate callback = new RotationDelegate(rotateDesktop);
            BeginInvoke(callback, rotation);
        }

        private void invalidationTimer_Tick(object sender, EventArgs e)
        {
            // The timer is one-shot: it stops on each tick and restarts only when new damage
            // arrives.
            invalidationTimer.Stop();
            InvalidateServerDesktopNow(invalidRectangle);
            invalidRectangle = Rectangle.Empty;
        }

        private void resizeTimer_Tick(object sender, EventArgs e)
        {
            resizeTimer.Stop();
            CalculatePixelBufferRectangle();
        }

        /// <summary>
        /// Destructor for the VNC Viewer connection
        /// </summary>
        ~VNCViewerControl()
        {
            Cleanup();
        }

        /// <summary>
        /// Cleanup and free up the VNC Viewer resources
        /// </summary>
        private void Cleanup()
        {
            // Called from both Dispose and the finalizer, so every step guards against having
            // already run.
            if (viewer != null)
            {
                viewer.OnStatusCallback -= new VNCViewerStatusCallbackHandler(StatusCallback);
                viewer.OnServerInitCallback -= new VNCViewerServerInitCallbackHandler(ServerInitCallback);
                viewer.OnPixelFormatChangedCallback -= new VNCViewerPixelFormatChangedCallbackHandler(PixelFormatChangedCallback);
                viewer.OnDesktopResizeCallback -= new VNCViewerDesktopResizeCallbackHandler(DesktopResizeCallback);
                viewer.OnColorMapChangedCallback -= new VNCViewerColorMapChangedCallbackHandler(ColorMapChangedCallback);
                viewer.OnImageRectangleCallback -= new VNCViewerImageRectangleCallbackHandler(ImageRectangleCallback);
                viewer.OnCopyRectangleCallback -= new VNCViewerCopyRectangleCallbackHandler(CopyRectangleCallback);
                viewer.OnFillRectangleCallback -= new VNCViewerFillRectangleCallbackHandler(FillRectangleCallback);
                viewer.OnServerCutTextCallback -= new VNCViewerServerCutTextCallbackHandler(ServerCutTextCallback);
                viewer.OnRotationCallback -= new VNCViewerRotationCallbackHandler(RotationCallback);
                // The key filter refers to this control and its viewer, so it goes with them.
                Application.RemoveMessageFilter(filter);
                viewer.Stop();
                viewer.Dispose();
                viewer = null;
            }
            if (invalidationTimer != null)
            {
                invalidationTimer.Stop();
                invalidationTimer.Dispose();
                invalidationTimer = null;
            }
            if (resizeTimer != null)
            {
                resizeTimer.Stop();
                resizeTimer.Dispose();
                resizeTimer = null;
            }
        }

        internal void InvalidateServerDesktop()
        {
            InvalidateServerDesktop(Rectangle.FromLTRB(0, 0, serverDesktopSize.Width, serverDesktopSize.Height));
        }

        internal void InvalidateServerDesktop(Rectangle r)
        {
            if (pixelBufferPictureBox != null)
            {
                if (invalidationTimeout == 0)
                {
                    InvalidateServerDesktopNow(r);
                }
                else
                {
                    // With a timeout set, damaged areas are merged into one bounding rectangle and
                    // repainted together when the timer fires, rather than once per update.
                    invalidRectangle = Rectangle.Union(invalidRectangle, r);
                    if (!invalidationTimer.Enabled)
                    {
                        invalidationTimer.Interval = invalidationTimeout;
                        invalidationTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Immediately invalidate the modified screen area of the picture box, scaled to its displayed size.
        /// </summary>
        /// <param name="r">Rectangle that indicates the modified screen area</param>
        private void InvalidateServerDesktopNow(Rectangle r)
        {
            // The server rectangle is first mapped into rotated display coordinates before it is
            // scaled.
            r = PixelBufferPixelBox.Rotate(r, PixelBufferPixelBox.serverDesktopBounds);
            if (pixelBufferPictureBox.Size != serverDesktopSize)
            {
                // One scale factor serves both axes because the picture box keeps the desktop's
                // aspect ratio; for example a 1920-wide desktop shown 960 wide gives 0.5.
                double scale = (double)pixelBufferPictureBox.Width / serverDesktopSize.Width;
                // The rectangle is widened by a pixel on each side to cover rounding in zoomed
                // drawing; for example x 101 at scale 0.5 becomes 49 and width 10 becomes 7.
                r.X = Math.Max((int)(r.X * scale) - 1, 0);
                r.Y = Math.Max((int)(r.Y * scale) - 1, 0);
                r.Width = Math.Min((int)Math.Ceiling(r.Width * scale) + 2, pixelBufferPictureBox.Width);
                r.Height = Math.Min((int)Math.Ceiling(r.Height * scale) + 2, pixelBufferPictureBox.Height);
            }
            pixelBufferPictureBox.Invalidate(r);
        }
        
        private void CreatePixelBuffer(ViewerPixelFormat pixelFormat)
        {
            // Any old buffer, picture box and key filter are removed first, so the filter is never
            // added twice.
            DestroyPixelBuffer();
            currentPixelFormat = pixelFormat;
            if (currentPixelFormat != ViewerPixelFormat.Undefined)
            {
                pixelBuffer = new PixelBuffer(this, currentPixelFormat, serverDesktopSize);
                // we need to reset the pixelBufferPictureBox size when the container size changes.
                pixelBufferPictureBox = new PixelBufferPixelBox(this.viewer, pixelBuffer);
                // The picture box is rebuilt for each buffer, and its size is set by
                // CalculatePixelBufferRectangle whenever the container changes.
                this.Controls.Add(pixelBufferPictureBox);

                // install a filter to monitor key events
                Application.AddMessageFilter(filter);
                
                CalculatePixelBufferRectangle();
            }
        }

        private void DestroyPixelBuffer()
        {
            if (pixelBufferPictureBox != null)
            {
                this.Controls.Remove(pixelBufferPictureBox);
                pixelBufferPictureBox.Image = null;
                pixelBufferPictureBox.Dispose();
                pixelBufferPictureBox = null;

                // clean up the key filter while no pixelbuffer is active
                Application.RemoveMessageFilter(this.filter);
            }
            if (pixelBuffer != null)
            {
                pixelBuffer.Dispose();
                pixelBuffer = null;
            }
            // Pending repaint and resize work is cancelled because it would refer to the buffer
            // just released.
            invalidationTimer.Stop();
            
            resizeTimer.Stop();
            
            currentPixelFormat = ViewerPixelFormat.Undefined;
        }

        private void CalculatePixelBufferRectangle()
        {
            if (pixelBufferPictureBox != null)
            {
                Point newLocation = new Point();
                Size newSize = new Size();
                // A desktop that fits is shown at its real size and centred; for example 800x600
                // in a 1000x700 panel sits at (100, 50).
                if (this.Width >= serverDesktopSize.Width && this.Height >= serverDesktopSize.Height)
                {
                    newLocation.X = (this.Width - serverDesktopSize.Width) / 2;
                    newLocation.Y = (this.Height - serverDesktopSize.Height) / 2;
                    newSize = serverDesktopSize;
                    pixelBufferPictureBox.SizeMode = PictureBoxSizeMode.Normal;
                }
                else
                {
                    double desktopRatio = (double)serverDesktopSize.Width / serverDesktopSize.Height;
                    double panelRatio = (double)this.Width / this.Height;
                    // A desktop narrower in shape than the panel fills the height and is centred
                    // across; for example 1600x900 in a 800x600 panel fills the width at 800x450
                    // with y 75.
                    if (desktopRatio < panelRatio)
                    {
                        newSize.Width = (int)(this.Height * desktopRatio);
                        newSize.Height = this.Height;
                        newLocation.X = (this.Width - newSize.Width) / 2;
                        newLocation.Y = 0;
                    }
                    else
                    {
                        newSize.Width = this.Width;
                        newSize.Height = (int)(this.Width / desktopRatio);
                        newLocation.X = 0;
                        newLocation.Y = (this.Height - newSize.Height) / 2;
                    }
                    pixelBufferPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
                }
                // Location and size are only set when they change, to avoid needless layout and
                // repaint.
                if (!newLocation.Equals(pixelBufferPictureBox.Location) || !newSize.Equals(pixelBufferPictureBox.Size))
                {
                    pixelBufferPictureBox.Location = newLocation;
                    pixelBufferPictureBox.Size = newSize;
                }
            }
        }

        private static int ComparePixelFormats(ViewerPixelFormat lhs, ViewerPixelFormat rhs)
        {
            VNCPixelFormat lhsPF = PixelBuffer.SupportedPixelFormats[lhs];
            VNCPixelFormat rhsPF = PixelBuffer.SupportedPixelFormats[rhs];

            // Compare the lowest color depth as the primary key:
            if (lhsPF.depth != rhsPF.depth)
                return lhsPF.depth.CompareTo(rhsPF.depth);

            // At the same color depth, compare other attributes to determine ordering:

            if (lhsPF.trueColorFlag != rhsPF.trueColorFlag)
                return lhsPF.trueColorFlag.CompareTo(rhsPF.trueColorFlag);

            if (lhsPF.redMax != rhsPF.redMax)
                return lhsPF.redMax.CompareTo(rhsPF.redMax);

            if (lhsPF.greenMax != rhsPF.greenMax)
                return lhsPF.greenMax.CompareTo(rhsPF.greenMax);

            if (lhsPF.blueMax != rhsPF.blueMax)
                return lhsPF.blueMax.CompareTo(rhsPF.blueMax);

            return 0;
        }
    }

    public class VNCViewerControlException : ApplicationException
    {
        public VNCViewerControlException(string reason) : base(reason)
        {
        }

        public VNCViewerControlException(string reason, Exception inner) : base(reason, inner)
        {
        }
    }

    public class AuthenticationRequiredException : VNCViewerControlException
    {
        private const string text = "The VNC server requires you to authenticate yourself.";
        public AuthenticationRequiredException() : base(text) {}
        public AuthenticationRequiredException(Exception inner) : base(text, inner) {}
    }

    public class UnsupportedPixelFormatException : VNCViewerControlException
    {
        private const string text = "VNCViewerControl does not support the pixel format {0}.";
        public UnsupportedPixelFormatException(ViewerPixelFormat pixelFormat) : base(String.Format(text, pixelFormat)) {}
        public UnsupportedPixelFormatException(ViewerPixelFormat pixelFormat, Exception inner) : base(String.Format(text, pixelFormat), inner) {}
        public UnsupportedPixelFormatException(VNCPixelFormat pixelFormat) : base(String.Format(text, pixelFormat)) {}
        public UnsupportedPixelFormatException(VNCPixelFormat pixelFormat, Exception inner) : base(String.Format(text, pixelFormat), inner) {}
    }

    public class NoSupportedPixelFormatsException : VNCViewerControlException
    {
        private const string text = "The System.Drawing.Bitmap implementation does not support any pixel formats that are usable by the RFB protocol.";
        public NoSupportedPixelFormatsException() : base(text) {}
        public NoSupportedPixelFormatsException(Exception inner) : base(text, inner) {}
    }

    public class IllegalOperationWhileRunningException : VNCViewerControlException
    {
        private const string text = "This operation is not allowed while the VNC viewer is running.";
        public IllegalOperationWhileRunningException() : base(text) {}
        public IllegalOperationWhileRunningException(Exception inner) : base(text, inner) {}
    }
}
