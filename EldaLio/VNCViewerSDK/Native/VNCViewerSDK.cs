/*
 * Declares the structures and delegate types that mirror native SDK tables. Callbacks carries one
 * function pointer per viewer event; VNCViewer's constructor fills it and passes it by reference,
 * with its byte size, to the native create call. SDK holds four version integers followed by
 * native entry points stored as raw pointers. Both use sequential layout with one-byte packing, so
 * field order and field types are the binary contract. The delegates at the end give managed
 * signatures for a few of those entry points.
 */
using System;
using System.Runtime.InteropServices;
using EldaLio.VNCViewerSDK.Native;

namespace EldaLio.VNCViewerSDK.Native
{
    /// <summary>
    /// Sixteen pointer slots in a fixed order. Marshal.SizeOf gives 128 bytes in a 64-bit process
    /// and 64 in a 32-bit one, and VNCViewer passes that size with the struct. Inserting, removing
    /// or reordering a field shifts every later slot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Callbacks
    {
        public IntPtr pStatusCallback;
        public IntPtr pCredentialsCallback;
        public IntPtr pServerSignatureCallback;
        public IntPtr pServerInitCallback;
        public IntPtr pPixelFormatChangedCallback;
        public IntPtr pColorMapChangedCallback;
        public IntPtr pImageRectangleCallback;
        public IntPtr pCopyRectangleCallback;
        public IntPtr pFillRectangleCallback;
        public IntPtr pDesktopResizeCallback;
        public IntPtr pPreKeyEventCallback;
        public IntPtr pPrePointerEventCallback;
        public IntPtr pExtensionMessageCallback;
        public IntPtr pRectangleDecodeCallback;
        public IntPtr pServerCutTextCallback;
        public IntPtr pRotationCallback;
    };

    /// <summary>
    /// The four 32-bit version numbers come first, so with Pack = 1 the first pointer starts at
    /// byte offset 16. Each later pointer follows at pointer-size steps, so the field order must
    /// not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SDK
    {
        public int versionMajor;
        public int versionMinor;
        public int versionPatch;
        public int versionBuild;

        // VNC Viewer SDK functionality
        public IntPtr vncViewerSDKUninitialize;

        // Other utility functions
        public IntPtr vncAllocString;
        public IntPtr vncFreeString;
        public IntPtr vncGenerateRSAKeys;

        // VNC Viewer Access Interface
        public IntPtr vncViewerCreate;
        public IntPtr vncViewerDestroy;
        public IntPtr vncViewerStart;
        public IntPtr vncViewerStop;
        public IntPtr vncViewerGetProperty;
        public IntPtr vncViewerGetParameter;
        public IntPtr vncViewerSetParameter;
        public IntPtr vncViewerIterateParameterNames;
        public IntPtr vncViewerSetContext;
        public IntPtr vncViewerGetContext;

        public IntPtr vncViewerSetPixelFormat;

        // VNC Viewer Input Interface
        public IntPtr vncSpecialKeyToXKeySymbol;
        public IntPtr vncXKeySymbolToSpecialKey;
        public IntPtr vncUnicodeToXKeySymbol;
        public IntPtr vncXKeySymbolToUnicode;
        public IntPtr vncWMKeyToUSBScancode;
        public IntPtr vncViewerSendKeyEvent;
        public IntPtr vncViewerSendUSBKeyEvent;
        public IntPtr vncViewerSendPointerEvent;

        // VNC Viewer Display Interface
        public IntPtr vncViewerEnableDisplayUpdates;

        // VNC Viewer Protocol Extension Interface
        public IntPtr vncViewerRegisterProtocolExtension;
        public IntPtr vncViewerUnregisterProtocolExtension;
        public IntPtr vncViewerGetProtocolExtensionByName;
        public IntPtr vncViewerSendExtensionMessage;

        // VNC Viewer Rectangle Decoding Interface
        public IntPtr vncViewerRegisterRectangleDecoder;

        // VNC Viewer Clipboard Interface
        public IntPtr vncViewerSendClientCutText;

        public IntPtr vncViewerRotateDesktop;

        // VNC Viewer Transport Interface
        public IntPtr vncViewerTransportEvent;

        public IntPtr vncViewerSetLicense;
    };

    /// <summary>
    /// Managed signatures with the default calling convention for delegate marshaling. A function
    /// pointer from the table can be called through one of these only if the native function has
    /// the same parameters and return type.
    /// </summary>
    internal delegate IntPtr AllocString(IntPtr s, uint length);
    internal delegate void FreeString(IntPtr s);
    internal delegate IntPtr GenerateRSAKeys();
    internal delegate UInt32 SpecialKeyToXKeySymbol(UInt32 platformSpecificKeySymbol);
};
