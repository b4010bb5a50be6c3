/*
 * Wraps one native viewer handle behind IVNCViewer. The constructor creates a delegate for each of
 * twelve native callbacks and keeps it in a field. It writes the delegates' function pointers into
 * a Callbacks table and asks the SDK object to create the viewer. Public methods forward to the
 * SDK's native entry points with the stored handle. The native callbacks turn raw pointers,
 * lengths and structures into managed strings, arrays and System.Drawing types, then raise the
 * matching events. Dispose, also run from the finalizer, destroys the handle once and zeroes it.
 * After that, methods such as Start and GetParameter do nothing or return a default.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using EldaLio.VNCViewerSDK.Native;
using System.Drawing;
using System.IO;

namespace EldaLio.VNCViewerSDK
{
    /// <summary>
    /// Not public, and its constructor is internal. Callers outside the assembly see instances only
    /// as IVNCViewer.
    /// </summary>
    class VNCViewer : IVNCViewer
    {
        /// <summary>
        /// Native handle. It is IntPtr.Zero if creation failed or after Dispose, and several
        /// methods treat zero as "no viewer".
        /// </summary>
        IntPtr nativeViewer = IntPtr.Zero;
	/// <summary>
	/// Code page 1252 with replacement fallbacks, used in both directions for clipboard text.
	/// Characters outside the code page encode as '?', and undecodable bytes decode to '?', instead
	/// of throwing.
	/// </summary>
	System.Text.Encoding cutTextEncoding = System.Text.Encoding.GetEncoding(1252, new System.Text.EncoderReplacementFallback(), new System.Text.DecoderReplacementFallback());
        /// <summary>
        /// Each event keeps its handlers in a private multicast field like this one. The matching
        /// native callback tests the field for null and invokes it directly, so a handler added at
        /// any time is seen on the next callback.
        /// </summary>
        VNCViewerStatusCallbackHandler statusCallback = null;
        public event VNCViewerStatusCallbackHandler OnStatusCallback
        {
            add { statusCallback += value; }
            remove { statusCallback -= value; }
        }

        VNCViewerCredentialsCallbackHandler credentialsCallback = null;
        public event VNCViewerCredentialsCallbackHandler OnCredentialsCallback
        {
            add { credentialsCallback += value; }
            remove { credentialsCallback -= value; }
        }

        VNCViewerServerSignatureCallbackHandler serverSignatureCallback = null;
        public event VNCViewerServerSignatureCallbackHandler OnServerSignatureCallback
        {
            add { serverSignatureCallback += value; }
            remove { serverSignatureCallback -= value; }
        }

        VNCViewerServerInitCallbackHandler serverInitCallback = null;
        public event VNCViewerServerInitCallbackHandler OnServerInitCallback
        {
            add { serverInitCallback += value; }
            remove { serverInitCallback -= value; }
        }

        VNCViewerPixelFormatChangedCallbackHandler pixelFormatChangedCallback = null;
        public event VNCViewerPixelFormatChangedCallbackHandler OnPixelFormatChangedCallback
        {
            add { pixelFormatChangedCallback += value; }
            remove { pixelFormatChangedCallback -= value; }
        }

        VNCViewerColorMapChangedCallbackHandler colorMapChangedCallback = null;
        public event VNCViewerColorMapChangedCallbackHandler OnColorMapChangedCallback
        {
            add { colorMapChangedCallback += value; }
            remove { colorMapChangedCallback -= value; }
        }

        VNCViewerImageRectangleCallbackHandler imageRectangleCallback = null;
        public event VNCViewerImageRectangleCallbackHandler OnImageRectangleCallback
        {
            add { imageRectangleCallback += value; }
            remove { imageRectangleCallback -= value; }
        }

        VNCViewerCopyRectangleCallbackHandler copyRectangleCallback = null;
        public event VNCViewerCopyRectangleCallbackHandler OnCopyRectangleCallback
        {
            add { copyRectangleCallback += value; }
            remove { copyRectangleCallback -= value; }
        }

        VNCViewerFillRectangleCallbackHandler fillRectangleCallback = null;
        public event VNCViewerFillRectangleCallbackHandler OnFillRectangleCallback
        {
            add { fillRectangleCallback += value; }
            remove { fillRectangleCallback -= value; }
        }

        VNCViewerDesktopResizeCallbackHandler desktopResizeCallback = null;
        public event VNCViewerDesktopResizeCallbackHandler OnDesktopResizeCallback
        {
            add { desktopResizeCallback += value; }
            remove { desktopResizeCallback -= value; }
        }

        VNCViewerServerCutTextCallbackHandler serverCutTextCallback = null;
        public event VNCViewerServerCutTextCallbackHandler OnServerCutTextCallback
        {
            add { serverCutTextCallback += value; }
            remove { serverCutTextCallback -= value; }
        }

        VNCViewerRotationCallbackHandler rotationCallback = null;
        public event VNCViewerRotationCallbackHandler OnRotationCallback
        {
            add { rotationCallback += value; }
            remove { rotationCallback -= value; }
        }

        /// <summary>
        /// These fields keep the delegates alive as long as this object. Native code holds only the
        /// raw function pointers, and a delegate reachable only through such a pointer could be
        /// collected, leaving native code calling a freed thunk.
        /// </summary>
        private NativeStatusCallbackDelegate nativeStatusCallbackDelegate;
        private NativeCredentialsCallbackDelegate nativeCredentialsCallbackDelegate;
        private NativeServerSignatureCallbackDelegate nativeServerSignatureCallbackDelegate;
        private NativeServerInitCallbackDelegate nativeServerInitCallbackDelegate;
        private NativePixelFormatChangedCallbackDelegate nativePixelFormatChangedCallbackDelegate;
        private NativeColorMapChangedCallbackDelegate nativeColorMapChangedCallbackDelegate;
        private NativeImageRectangleCallbackDelegate nativeImageRectangleCallbackDelegate;
        private NativeCopyRectangleCallbackDelegate nativeCopyRectangleCallbackDelegate;
        private NativeFillRectangleCallbackDelegate nativeFillRectangleCallbackDelegate;
        private NativeDesktopResizeCallbackDelegate nativeDesktopResizeCallbackDelegate;
        private NativeServerCutTextCallbackDelegate nativeServerCutTextCallbackDelegate;
        private NativeRotationCallbackDelegate nativeRotationCallbackDelegate;

        /// <summary>
        /// Source of the native entry points and string helpers. Dispose also uses it, including
        /// when Dispose runs from the finalizer.
        /// </summary>
        private VNCViewerSDK sdk;

        /// <summary>
        /// createDesktopWindow reaches native code as 1 or 0. If creation returns a null handle, an
        /// ApplicationException is thrown and the handle stays zero, so a later finalizer run skips
        /// the native destroy.
        /// </summary>
        internal VNCViewer(VNCViewerSDK sdk, bool createDesktopWindow)
        {
            this.sdk = sdk;
            // Starts with every slot zeroed. Only the twelve slots assigned below receive function
            // pointers.
            Callbacks callbacks = new Callbacks();

            nativeStatusCallbackDelegate = new NativeStatusCallbackDelegate(nativeStatusCallback);
            callbacks.pStatusCallback = Marshal.GetFunctionPointerForDelegate(nativeStatusCallbackDelegate);

            nativeCredentialsCallbackDelegate = new NativeCredentialsCallbackDelegate(nativeCredentialsCallback);
            callbacks.pCredentialsCallback = Marshal.GetFunctionPointerForDelegate(nativeCredentialsCallbackDelegate);

            nativeServerSignatureCallbackDelegate = new NativeServerSignatureCallbackDelegate(nativeServerSignatureCallback);
            callbacks.pServerSignatureCallback = Marshal.GetFunctionPointerForDelegate(nativeServerSignatureCallbackDelegate);

            nativeServerInitCallbackDelegate = new NativeServerInitCallbackDelegate(nativeServerInitCallback);
            callbacks.pServerInitCallback = Marshal.GetFunctionPointerForDelegate(nativeServerInitCallbackDelegate);

            nativePixelFormatChangedCallbackDelegate = new NativePixelFormatChangedCallbackDelegate(nativePixelFormatChangedCallback);
            callbacks.pPixelFormatChangedCallback = Marshal.GetFunctionPointerForDelegate(nativePixelFormatChangedCallbackDelegate);

            nativeColorMapChangedCallbackDelegate = new NativeColorMapChangedCallbackDelegate(nativeColorMapChangedCallback);
            callbacks.pColorMapChangedCallback = Marshal.GetFunctionPointerForDelegate(nativeColorMapChangedCallbackDelegate);

            nativeImageRectangleCallbackDelegate = new NativeImageRectangleCallbackDelegate(nativeImageRectangleCallback);
            callbacks.pImageRectangleCallback = Marshal.GetFunctionPointerForDelegate(nativeImageRectangleCallbackDelegate);

            nativeCopyRectangleCallbackDelegate = new NativeCopyRectangleCallbackDelegate(nativeCopyRectangleCallback);
            callbacks.pCopyRectangleCallback = Marshal.GetFunctionPointerForDelegate(nativeCopyRectangleCallbackDelegate);
 
            nativeFillRectangleCallbackDelegate = new NativeFillRectangleCallbackDelegate(nativeFillRectangleCallback);
            callbacks.pFillRectangleCallback = Marshal.GetFunctionPointerForDelegate(nativeFillRectangleCallbackDelegate);

            nativeDesktopResizeCallbackDelegate = new NativeDesktopResizeCallbackDelegate(nativeDesktopResizeCallback);
            callbacks.pDesktopResizeCallback = Marshal.GetFunctionPointerForDelegate(nativeDesktopResizeCallbackDelegate);

            nativeServerCutTextCallbackDelegate = new NativeServerCutTextCallbackDelegate(nativeServerCutTextCallback);
            callbacks.pServerCutTextCallback = Marshal.GetFunctionPointerForDelegate(nativeServerCutTextCallbackDelegate);

            nativeRotationCallbackDelegate = new NativeRotationCallbackDelegate(nativeRotationCallback);
            callbacks.pRotationCallback = Marshal.GetFunctionPointerForDelegate(nativeRotationCallbackDelegate);

            // The table goes by reference together with its marshaled byte size from
            // Marshal.SizeOf.
            nativeViewer = sdk.nativeViewerCreate(ref callbacks, (uint)Marshal.SizeOf(callbacks), createDesktopWindow ? 1 : 0);
            if (nativeViewer == IntPtr.Zero)
                throw new ApplicationException("VNCViewerCreate() failed");
        }

        /// <summary>
        /// Lets a viewer that is never disposed still destroy its native handle when collected.
        /// This runs on the finalizer thread.
        /// </summary>
        ~VNCViewer()
        {
            Dispose();
        }

        /// <summary>
        /// Repeatable. The handle is zeroed after the destroy call, so a second call, or the
        /// finalizer after an explicit call, skips the native destroy.
        /// </summary>
        public void Dispose()
        {
            if (nativeViewer != IntPtr.Zero)
            {
                sdk.nativeViewerDestroy(nativeViewer);
                nativeViewer = IntPtr.Zero;
            }
        }

        public void Start(string serverName)
        {
            if (nativeViewer != IntPtr.Zero)
                sdk.nativeViewerStart(nativeViewer, new StringParameter(serverName));
        }

        public void Stop()
        {
            if (nativeViewer != IntPtr.Zero)
                sdk.nativeViewerStop(nativeViewer);
        }

        /// <summary>
        /// Returns "" when there is no handle. Otherwise the native result goes straight to the
        /// SDK's ConvertAndFreeString to become the managed return value.
        /// </summary>
        public string GetParameter(string name)
        {
            if (nativeViewer == IntPtr.Zero)
                return "";
            return sdk.ConvertAndFreeString(sdk.nativeViewerGetParameter(nativeViewer, new StringParameter(name)));
        }

        public void SetParameter(string name, string newValue)
        {
            if (nativeViewer != IntPtr.Zero)
                sdk.nativeViewerSetParameter(nativeViewer, new StringParameter(name), new StringParameter(newValue));
        }

        /// <summary>
        /// Returns 0 when there is no handle, which DisplayUpdatesEnabled reads as false.
        /// </summary>
        public int GetProperty(VNCViewerProperty id)
        {
            if (nativeViewer == IntPtr.Zero)
                return 0;
            return sdk.nativeViewerGetProperty(nativeViewer, id);
        }

        /// <summary>
        /// The by-value parameter is passed by reference, so native code reads this copy. Any
        /// change it makes does not reach the caller's struct.
        /// </summary>
        public void SetPixelFormat(VNCPixelFormat pixelFormat)
        {
            if (nativeViewer != IntPtr.Zero)
                sdk.nativeViewerSetPixelFormat(nativeViewer, ref pixelFormat);
        }

        /// <summary>
        /// Coordinates are cast to ushort in an unchecked context. X = -1 arrives as 65535, and X =
        /// 70000 arrives as 4464 (70000 - 65536).
        /// </summary>
        public void SendPointerEvent(VNCPointerDeviceButton buttonMask, Point location)
        {
            sdk.nativeViewerSendPointerEvent(nativeViewer, buttonMask, (ushort)location.X, (ushort)location.Y);
        }

        /// <summary>
        /// The length passed is license.Length, the count of UTF-16 characters. A null license
        /// throws NullReferenceException before native code is reached.
        /// </summary>
        public void SetLicense(string license)
        {
            sdk.nativeViewerSetLicense(nativeViewer, license, (uint)license.Length);
        }

        /// <summary>
        /// Get goes through GetProperty, so a zero handle reads as false. Set sends the flag as a
        /// single byte, 1 or 0.
        /// </summary>
        public bool DisplayUpdatesEnabled
        {
            get { return GetProperty(VNCViewerProperty.DisplayUpdatesEnabled) != 0; }
            set { sdk.nativeViewerEnableDisplayUpdates(nativeViewer, (byte)(value ? 1 : 0)); }
        }

        /// <summary>
        /// The event type is narrowed to a byte: Up is 0 and Down is 1.
        /// </summary>
        public void SendKeyEvent(VNCKeyEventType eventType, uint keySymbol)
        {
            sdk.nativeViewerSendKeyEvent(nativeViewer, (byte)eventType, keySymbol);
        }

        /// <summary>
        /// Returns the native byte unchanged.
        /// </summary>
        public byte SendUSBKeyEvent(VNCKeyEventType eventType, uint usbScancode)
        {
            return sdk.nativeViewerSendUSBKeyEvent(nativeViewer, (byte)eventType, usbScancode);
        }

        /// <summary>
        /// Line breaks are sent as the text holds them. A null text throws at text.Length.
        /// </summary>
        public unsafe void SendClientCutText(string text)
        {
            // Code page 1252 writes one byte per character and has no preamble, so "abc" yields
            // exactly 3 bytes. The initial capacity of text.Length is therefore the final size.
            using (MemoryStream stream = new MemoryStream(text.Length))
            using (StreamWriter writer = new StreamWriter(stream, cutTextEncoding))
            {
                writer.Write(text);
                writer.Flush();

                // GetBuffer can be longer than the written data, so stream.Length is passed as the
                // byte count. The buffer is pinned only during the native call; empty text gives
                // an empty buffer and a null pointer with a count of 0.
                fixed (byte* ptr = stream.GetBuffer())
                    sdk.nativeViewerSendClientCutText(nativeViewer, (IntPtr)ptr, (uint)stream.Length);
            }
        }

        public void RotateDesktop(VNCRotation rotation)
        {
            sdk.nativeViewerRotateDesktop(nativeViewer, rotation);
        }

        /// <summary>
        /// Always returns 0 to native code. When no handler is attached, pMoreStatus is never read.
        /// </summary>
        private int nativeStatusCallback(IntPtr pViewer, IntPtr pContext, VNCViewerStatus status, IntPtr pMoreStatus)
        {
            if (statusCallback != null)
            {
                string closeReason = null;
                // For ConnectionClosed, pMoreStatus points to a VNCConnClose, and its reasonString
                // is read as ANSI text. Its alertUser byte is not passed on. For
                // AuthenticationFailure, pMoreStatus is itself the ANSI text. Every other status
                // reaches handlers with a null reason.
                if (status == VNCViewerStatus.ConnectionClosed)
                {
                    VNCConnClose connClose = (VNCConnClose)Marshal.PtrToStructure(pMoreStatus, typeof(VNCConnClose));
                    closeReason = Marshal.PtrToStringAnsi(connClose.reasonString);
                }
                else if (status == VNCViewerStatus.AuthenticationFailure)
                    closeReason = Marshal.PtrToStringAnsi(pMoreStatus);
                    
                statusCallback(this, status, closeReason);
            }

            return 0;
        }

        /// <summary>
        /// Returns 1 when there is no handler or the handler throws, and 0 after the output slots
        /// are filled. With no handler, neither slot is written.
        /// </summary>
        private int nativeCredentialsCallback(IntPtr pViewer, IntPtr pContext, IntPtr pUsername, IntPtr pPassword)
        {
            if (credentialsCallback == null)
                return 1;

            try {
                // A non-null slot pointer from native code is what marks a value as required.
                // Handlers learn this through the two flags.
                bool usernameRequired = pUsername != IntPtr.Zero;
                bool passwordRequired = pPassword != IntPtr.Zero;
                string username, password;
                credentialsCallback(this, usernameRequired, out username, passwordRequired, out password);

                // Each requested value is copied into a native string by sdk.AllocString, and that
                // pointer is written into the slot.
                if (pUsername != IntPtr.Zero)
                    Marshal.WriteIntPtr(pUsername, sdk.AllocString(username));

                if (pPassword != IntPtr.Zero)
                    Marshal.WriteIntPtr(pPassword, sdk.AllocString(password));

                return 0;
            }
            catch
            {
                // On any exception, each supplied slot is set to IntPtr.Zero before 1 is returned.
                if (pUsername != IntPtr.Zero)
                    Marshal.WriteIntPtr(pUsername, IntPtr.Zero);

                if (pPassword != IntPtr.Zero)
                    Marshal.WriteIntPtr(pPassword, IntPtr.Zero);

                return 1;
            }
        }

        /// <summary>
        /// Handlers return nothing, so throwing is their only way to make this callback return 0. A
        /// normal return gives 1, and a missing handler also gives 1.
        /// </summary>
        private int nativeServerSignatureCallback(IntPtr pViewer, IntPtr pContext, IntPtr serverName, IntPtr fingerprint, uint fingerprintLength, IntPtr signature, uint signatureLength)
        {
            if (serverSignatureCallback == null)
                return 1;

            // Fingerprint and signature are copied into managed arrays before the handler runs, so
            // handlers may keep the arrays. A length of 0 gives an empty array.
            byte[] fingerprintBytes = new byte[fingerprintLength];
            Marshal.Copy(fingerprint, fingerprintBytes, 0, (int)fingerprintLength);
            byte[] signatureBytes = new byte[signatureLength];
            Marshal.Copy(signature, signatureBytes, 0, (int)signatureLength);

            try
            {
                serverSignatureCallback(this, Marshal.PtrToStringAnsi(serverName), fingerprintBytes, signatureBytes);
                return 1;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Width and height become a Size. The pixel format, received by reference, is passed on as
        /// a copy.
        /// </summary>
        private void nativeServerInitCallback(IntPtr pViewer, IntPtr pContext, ushort width, ushort height, IntPtr desktopName, ref VNCPixelFormat pServerNativePixelFormat)
        {
            if (serverInitCallback != null)
                serverInitCallback(this, new Size(width, height), Marshal.PtrToStringAnsi(desktopName), pServerNativePixelFormat);
        }

        private void nativePixelFormatChangedCallback(IntPtr pViewer, IntPtr pContext, ref VNCPixelFormat pNewPixelFormat)
        {
            if (pixelFormatChangedCallback != null)
                pixelFormatChangedCallback(this, pNewPixelFormat);
        }

        /// <summary>
        /// The map is read as 4-byte entries in VNCColor order: red, green, blue, then a padding
        /// byte that is skipped. FromArgb(r, g, b) gives each colour an alpha of 255.
        /// </summary>
        private void nativeColorMapChangedCallback(IntPtr pViewer, IntPtr pContext, IntPtr colorMap, uint colorMapSize)
        {
            if (colorMapChangedCallback != null)
            {
                Color[] cols = new Color[colorMapSize];
                int pos = 0;
                // Example: entry j = 2 starts at byte 8, so red, green and blue are read from
                // bytes 8, 9 and 10, and pos moves on to 12.
                for (uint j = 0; j < colorMapSize; j++)
                {
                    cols[j] = Color.FromArgb(Marshal.ReadByte(colorMap, pos), Marshal.ReadByte(colorMap, pos+1), Marshal.ReadByte(colorMap, pos+2));
                    pos += 4;
                }

                colorMapChangedCallback(this, cols);
            }
        }

        /// <summary>
        /// The rectangle is converted by an explicit cast. pixelData is handed on as the native
        /// pointer with its length, not copied, so any copy is up to the handler.
        /// </summary>
        private void nativeImageRectangleCallback(IntPtr pViewer, IntPtr pContext, ref VNCRectangle pRectangle, IntPtr pixelData, int pixelDataLength)
        {
            if (imageRectangleCallback != null)
                imageRectangleCallback(this, (Rectangle)pRectangle, pixelData, pixelDataLength);

        }

        /// <summary>
        /// Destination and source are converted by explicit casts to Rectangle and Point before the
        /// event is raised.
        /// </summary>
        private void nativeCopyRectangleCallback(IntPtr pViewer, IntPtr pContext, ref VNCRectangle pDestination, ref VNCPoint pSource)
        {
            if (copyRectangleCallback != null)
                copyRectangleCallback(this, (Rectangle)pDestination, (Point)pSource);
        }


        /// <summary>
        /// Same shape as the image callback: the native pixel pointer and length go to handlers
        /// unchanged.
        /// </summary>
        private void nativeFillRectangleCallback(IntPtr pViewer, IntPtr pContext, ref VNCRectangle pRectangle, IntPtr pixelData, int pixelDataLength)
        {
            if (fillRectangleCallback != null)
                fillRectangleCallback(this, (Rectangle)pRectangle, pixelData, pixelDataLength);
        }

        /// <summary>
        /// The two ushort dimensions become a Size.
        /// </summary>
        private void nativeDesktopResizeCallback(IntPtr pViewer, IntPtr pContext, ushort width, ushort height)
        {
            if (desktopResizeCallback != null)
                desktopResizeCallback(this, new Size(width, height));
        }

        /// <summary>
        /// No handler means the native text is never read.
        /// </summary>
        private unsafe void nativeServerCutTextCallback(IntPtr pViewer, IntPtr pContext, IntPtr clipboardText, uint clipboardTextLength)
        {
            if (serverCutTextCallback != null)
            {
		// Decodes exactly clipboardTextLength bytes with code page 1252, one character per byte,
		// so no terminator is needed.
		string text = new string((sbyte*)clipboardText, 0, (int)clipboardTextLength, cutTextEncoding);
		// On Windows NT platforms every "\n" becomes "\r\n", so the 3 bytes "a\nb" reach handlers
		// as "a\r\nb". Elsewhere the text passes through unchanged.
		if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			text = text.Replace("\n", "\r\n");
                serverCutTextCallback(this, text);
            }
        }

        private void nativeRotationCallback(IntPtr pViewer, IntPtr pContext, VNCRotation rotation)
        {
            if (rotationCallback != null)
                rotationCallback(this, rotation);
        }

        /// <summary>
        /// Private signatures for the twelve callbacks. With no UnmanagedFunctionPointer attribute,
        /// the pointers from GetFunctionPointerForDelegate use the platform's default calling
        /// convention, and native code must call them that way.
        /// </summary>
        private delegate int NativeStatusCallbackDelegate(IntPtr pViewer, IntPtr pContext, VNCViewerStatus status, IntPtr unused);
        private delegate int NativeCredentialsCallbackDelegate(IntPtr pViewer, IntPtr pContext, IntPtr pUsername, IntPtr pPassword);
        private delegate int NativeServerSignatureCallbackDelegate(IntPtr pViewer, IntPtr pContext, IntPtr serverName, IntPtr fingerprint, uint fingerprintLength, IntPtr signature, uint signatureLength);
        private delegate void NativeServerInitCallbackDelegate(IntPtr pViewer, IntPtr pContext, ushort width, ushort height, IntPtr desktopName, ref VNCPixelFormat pServerNativePixelFormat);
        private delegate void NativePixelFormatChangedCallbackDelegate(IntPtr pViewer, IntPtr pContext, ref VNCPixelFormat pNewPixelFormat);
        private delegate void NativeColorMapChangedCallbackDelegate(IntPtr pViewer, IntPtr pContext, IntPtr colorMap, uint colorMapSize);
        private delegate void NativeImageRectangleCallbackDelegate(IntPtr pViewer, IntPtr pContext, ref VNCRectangle pRectangle, IntPtr pixelData, int pixelDataLength);
        private delegate void NativeCopyRectangleCallbackDelegate(IntPtr pViewer, IntPtr pContext, ref VNCRectangle pDestination, ref VNCPoint pSource);
        private delegate void NativeFillRectangleCallbackDelegate(IntPtr pViewer, IntPtr pContext, ref VNCRectangle pRectangle, IntPtr pixelData, int pixelDataLength);
        private delegate void NativeDesktopResizeCallbackDelegate(IntPtr pViewer, IntPtr pContext, ushort width, ushort height);
        private delegate void NativeServerCutTextCallbackDelegate(IntPtr pViewer, IntPtr pContext, IntPtr clipboardText, uint clipboardTextLength);
        private delegate void NativeRotationCallbackDelegate(IntPtr pViewer, IntPtr pContext, VNCRotation rotation);
    }
}
