using System;
using System.Runtime.InteropServices;
using System.Drawing;
using EldaLio.VNCViewerSDK.Native;

namespace EldaLio.VNCViewerSDK
{
    /// <summary>
    /// Members up to Format32bppArgb have the same names and values as
    /// System.Drawing.Imaging.PixelFormat, so a cast between the two keeps their meaning.
    /// </summary>
    public enum ViewerPixelFormat
    {
        /// <summary>
        /// A pixel format is undefined. This constant means that the specified pixel format should 
        /// be determined from other arguments passed to the Bitmap constructor. This value is used 
        /// only in situations where a pixel format is required but not specified.
        /// </summary>
        Undefined = 0,
        Format16bppRgb555 = 135173,
        /// <summary>
        /// The pixel data contains color information for 32 distinct shades of red and
        /// blue and 64 distinct shades of green.
        /// </summary>
        Format16bppRgb565 = 135174,
        /// <summary>
        /// The pixel data contains color information for 256 distinct shades of red,
        /// green, and blue.
        /// </summary>
        Format24bppRgb = 137224,
        /// <summary>
        /// The pixel data contains color information for 256 distinct shades of red,
        /// green, and blue. The 1 unused byte is ignored.
        /// </summary>
        Format32bppRgb = 139273,
        /// <summary>
        /// The pixel data contains indexed color information wherein each pixel is one bit in length
        /// giving the pixel a choice of two colors. Typically the first color in the palette is 'background'
        /// and the second color is 'foreground'.
        /// </summary>
        Format1bppIndexed = 196865,
        /// <summary>
        /// The pixel data contains indexed color information which means that indexed color is used. 16 colors.
        /// </summary>
        Format4bppIndexed = 197634,
        /// <summary>
        /// The pixel data contains indexed color information which means that indexed color is used. 256 colors.
        /// </summary>
        Format8bppIndexed = 198659,
        Format16bppArgb1555 = 397319,
        Format32bppArgb = 2498570,
        Format8bppRgb111 = 5197634,
        Format16bppRgb555Mapped = 5197934,
    }

    /// <summary>
    /// Members are numbered from 0 in declaration order and passed to the native property getter as
    /// that number. Reordering them changes which property is read, for example
    /// DisplayUpdatesEnabled is 9.
    /// </summary>
    public enum VNCViewerProperty
    {
        IsRunning,
        IsConnected,
        RFBVersionMajor,
        RFBVersionMinor,
        ServerDesktopWidth,
        ServerDesktopHeight,
        LineSpeedEstimate,
        SecurityType,
        LastUsedEncoding,
        DisplayUpdatesEnabled,
        Rotation
    };

    /// <summary>
    /// Numbered 0 to 12 in declaration order. The native library reports status as these numbers,
    /// so the order must stay fixed.
    /// </summary>
    public enum VNCViewerStatus
    {
        None,
        DNSFailure,
        NetworkUnreachable,
        HostUnreachable,
        ConnectionTimedOut,
        ConnectionRefused,
        ServerUnsupported,
        AuthenticationFailure,
        ServerSignatureFailure,
        Disconnected,
        Exited,
        Stopped,
        ConnectionClosed
    };

    public enum VNCViewerTransportStatus
    {
        VNCViewerTransportStatusReadReady = 1,
        VNCViewerTransportStatusWriteReady = 2,
        VNCViewerTransportStatusClose = 3
    };

    public enum VNCEncoding
    {
        Raw = 0,
        CopyRect = 1,
        RRE = 2,
        Hextile = 5,
        TRLE = 15,
        ZRLE = 16
    };

    public enum VNCKeyEventType
    {
        Up = 0,
        Down = 1
    };

    public enum VNCSecurityType
    {
        Invalid = 0,
        None = 1,
        VncAuth = 2,
        RA2ne = 6
    };

    public enum VNCUSBKeyEventResponse
    {
        NotSupported = 0,
        Success = 1,
        Failed = 2,
    }

    /// <summary>
    /// The layout must match the native struct byte for byte: a pointer immediately followed by one
    /// byte, with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VNCConnClose
    {
        public IntPtr reasonString;
        public byte alertUser;
    };

    /// <summary>
    /// This 4-byte layout is the stride the color map reader assumes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VNCColor
    {
        public byte red;
        public byte green;
        public byte blue;
        public byte padding;
    };

    /// <summary>
    /// Aliases share bits: Left equals Button1 and WheelUp equals Button4. Buttons combine by OR,
    /// so Left|Right is 0x05.
    /// </summary>
    [Flags]
    public enum VNCPointerDeviceButton
    {
        Left   = 0x01,
        Middle = 0x02,
        Right  = 0x04,
        Button1   = 0x01,
        Button2   = 0x02,
        Button3   = 0x04,

        Button4   = 0x08,
        WheelUp   = 0x08,

        Button5   = 0x10,
        WheelDown = 0x10,

        Button6   = 0x20,
        Button7   = 0x40,
        Button8   = 0x80,
    };

    /// <summary>
    /// Numbered 0 to 3 in declaration order for the native calls.
    /// </summary>
    public enum VNCRotation
    {
        Rotation0,
        Rotation90,
        Rotation180,
        Rotation270,
    }

    /// <summary>
    /// closeReason is null for every status except ConnectionClosed and AuthenticationFailure.
    /// </summary>
    public delegate void VNCViewerStatusCallbackHandler(IVNCViewerEvents sender, VNCViewerStatus status, string closeReason);
    /// <summary>
    /// A handler refuses by throwing. The native side then gets null for both fields and result 1.
    /// </summary>
    public delegate void VNCViewerCredentialsCallbackHandler(IVNCViewerEvents sender, bool usernameRequired, out string username, bool passwordRequired, out string password);
    /// <summary>
    /// If the handler returns normally the native library gets 1. If it throws, the native library
    /// gets 0.
    /// </summary>
    public delegate void VNCViewerServerSignatureCallbackHandler(IVNCViewerEvents sender, string serverName, byte[] fingerprint, byte[] signature);
    public delegate void VNCViewerServerInitCallbackHandler(IVNCViewerEvents sender, Size desktopSize, string desktopName, VNCPixelFormat serverNativePixelFormat);
    public delegate void VNCViewerPixelFormatChangedCallbackHandler(IVNCViewerEvents sender, VNCPixelFormat newPixelFormat);
    public delegate void VNCViewerColorMapChangedCallbackHandler(IVNCViewerEvents sender, Color[] colorMap);
    /// <summary>
    /// pixelData points into native memory and is not copied.
    /// </summary>
    public delegate void VNCViewerImageRectangleCallbackHandler(IVNCViewerEvents sender, Rectangle rectangle, IntPtr pixelData, int pixelDataLength);
    public delegate void VNCViewerCopyRectangleCallbackHandler(IVNCViewerEvents sender, Rectangle destination, Point source);
    public delegate void VNCViewerFillRectangleCallbackHandler(IVNCViewerEvents sender, Rectangle destination, IntPtr pixelData, int pixelDataLength);
    public delegate void VNCViewerDesktopResizeCallbackHandler(IVNCViewerEvents sender, Size size);
    public delegate void VNCViewerServerCutTextCallbackHandler(IVNCViewerEvents sender, string clipboardText);
    public delegate void VNCViewerRotationCallbackHandler(IVNCViewerEvents sender, VNCRotation rotation);

    public interface IVNCViewerEvents
    {
        event VNCViewerStatusCallbackHandler OnStatusCallback;
        event VNCViewerCredentialsCallbackHandler OnCredentialsCallback;
        event VNCViewerServerSignatureCallbackHandler OnServerSignatureCallback;
        event VNCViewerServerInitCallbackHandler OnServerInitCallback;
        event VNCViewerPixelFormatChangedCallbackHandler OnPixelFormatChangedCallback;
        event VNCViewerColorMapChangedCallbackHandler OnColorMapChangedCallback;
        event VNCViewerImageRectangleCallbackHandler OnImageRectangleCallback;
        event VNCViewerCopyRectangleCallbackHandler OnCopyRectangleCallback;
        event VNCViewerFillRectangleCallbackHandler OnFillRectangleCallback;
        event VNCViewerDesktopResizeCallbackHandler OnDesktopResizeCallback;
        event VNCViewerServerCutTextCallbackHandler OnServerCutTextCallback;
        event VNCViewerRotationCallbackHandler OnRotationCallback;
    };

    /// <summary>
    /// Start, Stop and the parameter, property and pixel-format calls do nothing after Dispose.
    /// </summary>
    public interface IVNCViewer : IVNCViewerEvents, IDisposable
    {
        void Start(string serverName);
        void Stop();
        string GetParameter(string name);
        void SetParameter(string name, string value);
        int GetProperty(VNCViewerProperty id);
        void SetPixelFormat(VNCPixelFormat pixelFormat);

        void SendPointerEvent(VNCPointerDeviceButton buttonMask, Point location);
        void SendKeyEvent(VNCKeyEventType eventType, uint keySymbol);
        byte SendUSBKeyEvent(VNCKeyEventType eventType, uint usbScancode);
        void SendClientCutText(string text);
        void SetLicense(string license);
        void RotateDesktop(VNCRotation rotation);

        bool DisplayUpdatesEnabled { get; set; }
    }
};
