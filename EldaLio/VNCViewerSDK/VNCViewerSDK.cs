using System;
using System.Security;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Collections.Generic;

[assembly:CLSCompliant(false)]

namespace EldaLio.VNCViewerSDK
{
	/// <summary>
	/// This class provides static methods to initialize the SDK
	/// and create instances of IVNCViewer.
	/// </summary>
	public class VNCViewerSDK
	{
		/// <summary>
		/// Return value of SpecialKeyToXKeySymbol and
		/// UnicodeToXKeySymbol when the key cannot be
		/// converted to an X key symbol.
		/// </summary>
		public const uint UnconvertibleKey = 0xffffffff;

		private static VNCViewerSDK instance = null;

		[DllImport("vncamt.dll", EntryPoint = "VNCViewerSDKInitialize")]
		private static extern int VNCViewerSDKInitialize(ref EldaLio.VNCViewerSDK.Native.SDK pNativeSDK,
													     int nativeSDKSize);

		private System.Version version = new System.Version();

		/// <summary>
		/// Filled once in the constructor and read only by SpecialKeyToXKeySymbol; a sorted list
		/// gives ordered lookup by key code.
		/// </summary>
		private IDictionary<uint, uint> specialXKeySymbols = new SortedList<uint, uint>();

		private bool useReplacementSpecialKeyToXKeySymbol = true;

		/// <summary>
		/// The version of the VNC Viewer SDK
		/// </summary>
		public static System.Version Version
		{
			// Reading Version forces SDK initialization, so it can throw if the native library
			// fails to load or initialize.
			get { return GetInstance().version; }
		}

		// The properties of this class are read-only, and must be,
		// at all times, the equivalent to the native SDK properties
		// stored in native memory (this is required because the parts
		// of the SDK that are written in C# will consume the C#
		// properties, and the parts written in native C++ will
		// consume the native properties).
		//
		// Therefore all calls that change the SDK properties must
		// be wrapped in Native.Property calls. This does not
		// apply to the SDK delegate properties: these just
		// copy the native versions into C# delegates.
		internal Native.ViewerCreate        nativeViewerCreate = stubViewerCreate;
		internal Native.ViewerDestroy       nativeViewerDestroy = stubViewerDestroy;
		internal Native.ViewerStart         nativeViewerStart = stubViewerStart;
		internal Native.ViewerStop          nativeViewerStop = stubViewerStop;
		internal Native.ViewerGetProperty   nativeViewerGetProperty = stubViewerGetProperty;
		internal Native.ViewerGetParameter  nativeViewerGetParameter = stubViewerGetParameter;
		internal Native.ViewerSetParameter  nativeViewerSetParameter = stubViewerSetParameter;
		internal Native.ViewerSetPixelFormat nativeViewerSetPixelFormat = stubViewerSetPixelFormat;
		internal Native.ViewerSendKeyEvent  nativeViewerSendKeyEvent = stubViewerSendKeyEvent;
		internal Native.ViewerSendUSBKeyEvent nativeViewerSendUSBKeyEvent = stubViewerSendUSBKeyEvent;
		internal Native.ViewerSendPointerEvent nativeViewerSendPointerEvent = stubViewerSendPointerEvent;
		internal Native.ViewerEnableDisplayUpdates nativeViewerEnableDisplayUpdates = stubViewerEnableDisplayUpdates;
		internal Native.ViewerSendClientCutText nativeViewerSendClientCutText = stubViewerSendClientCutText;
		internal Native.ViewerRotateDesktop nativeViewerRotateDesktop = stubViewerRotateDesktop;
		internal Native.ViewerTransportEvent nativeViewerTransportEvent = stubViewerTransportEvent;
		internal Native.ViewerSetLicense    nativeViewerSetLicense = stubViewerSetLicense;
		private Native.GenerateRSAKeys  nativeGenerateRSAKeys = stubGenerateRSAKeys;
		private Native.AllocString      nativeAllocString = stubAllocString;
		private Native.FreeString       nativeFreeString = stubFreeString;
		private Native.SpecialKeyToXKeySymbol nativeSpecialKeyToXKeySymbol = stubSpecialKeyToXKeySymbol;
		private Native.UnicodeToXKeySymbol nativeUnicodeToXKeySymbol = stubUnicodeToXKeySymbol;
		private Native.WMKeyToUSBScancode nativeWMKeyToUSBScancode = stubWMKeyToUSBScancode;
		private Native.ViewerSDKUninitialize nativeViewerSDKUninitialize = stubViewerSDKUninitialize;


		/// <summary>
		/// The private constructor calls VNCViewerSDKInitialize,
		/// which initializes the native SDK and populates
		/// the parameter structure.
		/// </summary>
		private VNCViewerSDK()
	{
	Native.SDK nativeSDK = new Native.SDK();
		// The struct size is passed so the native side can check that the managed layout of
		// Native.SDK matches what it fills in; any field added or reordered there must match the
		// native struct exactly.
		int result = VNCViewerSDKInitialize(ref nativeSDK, Marshal.SizeOf(typeof(Native.SDK)));

	// Any nonzero result is failure; the exception leaves instance null, so the next GetInstance
	// call tries initialization again.
	if (result != 0)
		{
					throw new System.ApplicationException("VNCViewerSDKInitialize failed");
		}
		
				version = new System.Version(nativeSDK.versionMajor, nativeSDK.versionMinor,
											 nativeSDK.versionPatch, nativeSDK.versionBuild);
		nativeViewerCreate = (Native.ViewerCreate) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerCreate,
											 typeof(Native.ViewerCreate));
		nativeViewerDestroy = (Native.ViewerDestroy) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerDestroy,
											 typeof(Native.ViewerDestroy));
		nativeViewerStart = (Native.ViewerStart) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerStart,
											 typeof(Native.ViewerStart));
		nativeViewerStop = (Native.ViewerStop) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerStop,
											 typeof(Native.ViewerStop));
		nativeViewerGetProperty = (Native.ViewerGetProperty) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerGetProperty,
											 typeof(Native.ViewerGetProperty));
		nativeViewerGetParameter = (Native.ViewerGetParameter) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerGetParameter,
											 typeof(Native.ViewerGetParameter));
		nativeViewerSetParameter = (Native.ViewerSetParameter) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerSetParameter,
											 typeof(Native.ViewerSetParameter));
		nativeViewerSetPixelFormat = (Native.ViewerSetPixelFormat) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerSetPixelFormat,
											 typeof(Native.ViewerSetPixelFormat));
		nativeViewerSendKeyEvent = (Native.ViewerSendKeyEvent) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerSendKeyEvent,
											 typeof(Native.ViewerSendKeyEvent));
		nativeViewerSendUSBKeyEvent = (Native.ViewerSendUSBKeyEvent) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerSendUSBKeyEvent,
											 typeof(Native.ViewerSendUSBKeyEvent));
		nativeViewerSendPointerEvent = (Native.ViewerSendPointerEvent) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerSendPointerEvent,
											 typeof(Native.ViewerSendPointerEvent));
		nativeViewerEnableDisplayUpdates = (Native.ViewerEnableDisplayUpdates) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerEnableDisplayUpdates,
											 typeof(Native.ViewerEnableDisplayUpdates));
		nativeViewerSendClientCutText = (Native.ViewerSendClientCutText) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerSendClientCutText,
											 typeof(Native.ViewerSendClientCutText));
		nativeViewerRotateDesktop = (Native.ViewerRotateDesktop) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerRotateDesktop,
											 typeof(Native.ViewerRotateDesktop));
		nativeGenerateRSAKeys = (Native.GenerateRSAKeys) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncGenerateRSAKeys,
											 typeof(Native.GenerateRSAKeys));

		nativeAllocString = (Native.AllocString) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncAllocString,
											 typeof(Native.AllocString));
		nativeFreeString = (Native.FreeString) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncFreeString,
											 typeof(Native.FreeString));
		nativeSpecialKeyToXKeySymbol = (Native.SpecialKeyToXKeySymbol) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncSpecialKeyToXKeySymbol,
											 typeof(Native.SpecialKeyToXKeySymbol));
		nativeUnicodeToXKeySymbol = (Native.UnicodeToXKeySymbol) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncUnicodeToXKeySymbol,
											 typeof(Native.UnicodeToXKeySymbol));
		nativeWMKeyToUSBScancode = (Native.WMKeyToUSBScancode) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncWMKeyToUSBScancode,
											 typeof(Native.WMKeyToUSBScancode));
		nativeViewerSDKUninitialize = (Native.ViewerSDKUninitialize) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerSDKUninitialize,
											 typeof(Native.ViewerSDKUninitialize));

		nativeViewerTransportEvent = (Native.ViewerTransportEvent) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerTransportEvent,
											 typeof(Native.ViewerTransportEvent));

		// Sets the native License version
		nativeViewerSetLicense = (Native.ViewerSetLicense) Marshal.GetDelegateForFunctionPointer(nativeSDK.vncViewerSetLicense,
											 typeof(Native.ViewerSetLicense));

	// Set up the conversion from platform-independent key symbols to X key symbols
	// each line is [special key code] = X key symbol
	specialXKeySymbols[107] = 0xffab; // XK_KP_Add
	// Keys are the platform-independent special key codes; a duplicate key here would silently
	// overwrite the earlier entry, because the indexer replaces rather than throws.
	specialXKeySymbols[93] = 0xff67; // XK_Menu
	specialXKeySymbols[8] = 0xff08; // XK_BackSpace
	specialXKeySymbols[3] = 0xff6b; // XK_Break
	specialXKeySymbols[12] = 0xff9d; // XK_KP_Begin
	specialXKeySymbols[17] = 0xffe3; // XK_Control_L
	specialXKeySymbols[110] = 0xffae; // XK_KP_Decimal
	specialXKeySymbols[46] = 0xffff; // XK_Delete
	specialXKeySymbols[111] = 0xffaf; // XK_KP_Divide
	specialXKeySymbols[40] = 0xff54; // XK_Down
	specialXKeySymbols[35] = 0xff57; // XK_End
	specialXKeySymbols[27] = 0xff1b; // XK_Escape
	specialXKeySymbols[43] = 0xff62; // XK_Execute
	specialXKeySymbols[112] = 0xffbe; // XK_F1
	specialXKeySymbols[121] = 0xffc7; // XK_F10
	specialXKeySymbols[122] = 0xffc8; // XK_F11
	specialXKeySymbols[123] = 0xffc9; // XK_F12
	specialXKeySymbols[124] = 0xffca; // XK_F13
	specialXKeySymbols[125] = 0xffcb; // XK_F14
	specialXKeySymbols[126] = 0xffcc; // XK_F15
	specialXKeySymbols[127] = 0xffcd; // XK_F16
	specialXKeySymbols[128] = 0xffce; // XK_F17
	specialXKeySymbols[129] = 0xffcf; // XK_F18
	specialXKeySymbols[130] = 0xffd0; // XK_F19
	specialXKeySymbols[113] = 0xffbf; // XK_F2
	specialXKeySymbols[131] = 0xffd1; // XK_F20
	specialXKeySymbols[132] = 0xffd2; // XK_F21
	specialXKeySymbols[133] = 0xffd3; // XK_F22
	specialXKeySymbols[134] = 0xffd4; // XK_F23
	specialXKeySymbols[135] = 0xffd5; // XK_F24
	specialXKeySymbols[114] = 0xffc0; // XK_F3
	specialXKeySymbols[115] = 0xffc1; // XK_F4
	specialXKeySymbols[116] = 0xffc2; // XK_F5
	specialXKeySymbols[117] = 0xffc3; // XK_F6
	specialXKeySymbols[118] = 0xffc4; // XK_F7
	specialXKeySymbols[119] = 0xffc5; // XK_F8
	specialXKeySymbols[120] = 0xffc6; // XK_F9
	specialXKeySymbols[47] = 0xff6a; // XK_Help
	specialXKeySymbols[36] = 0xff50; // XK_Home
	specialXKeySymbols[28] = 0xff23; // XK_Henkan
	specialXKeySymbols[29] = 0xff22; // XK_Muhenkan
	specialXKeySymbols[45] = 0xff63; // XK_Insert
	specialXKeySymbols[21] = 0xff2e; // XK_Kana_Shift
	specialXKeySymbols[25] = 0xff21; // XK_Kanji
	specialXKeySymbols[37] = 0xff51; // XK_Left
	specialXKeySymbols[91] = 0xffeb; // XK_Super_L
	specialXKeySymbols[18] = 0xffe9; // XK_Alt_L
	specialXKeySymbols[106] = 0xffaa; // XK_KP_Multiply
	specialXKeySymbols[34] = 0xff56; // XK_Next
	specialXKeySymbols[96] = 0xffb0; // XK_KP_0
	specialXKeySymbols[97] = 0xffb1; // XK_KP_1
	specialXKeySymbols[98] = 0xffb2; // XK_KP_2
	specialXKeySymbols[99] = 0xffb3; // XK_KP_3
	specialXKeySymbols[100] = 0xffb4; // XK_KP_4
	specialXKeySymbols[101] = 0xffb5; // XK_KP_5
	specialXKeySymbols[102] = 0xffb6; // XK_KP_6
	specialXKeySymbols[103] = 0xffb7; // XK_KP_7
	specialXKeySymbols[104] = 0xffb8; // XK_KP_8
	specialXKeySymbols[105] = 0xffb9; // XK_KP_9
	specialXKeySymbols[19] = 0xff13; // XK_Pause
	specialXKeySymbols[33] = 0xff55; // XK_Prior
	specialXKeySymbols[13] = 0xff0d; // XK_Return
	specialXKeySymbols[39] = 0xff53; // XK_Right
	specialXKeySymbols[92] = 0xffec; // XK_Super_R
	specialXKeySymbols[41] = 0xff60; // XK_Select
	specialXKeySymbols[108] = 0xffac; // XK_KP_Separator
	specialXKeySymbols[16] = 0xffe1; // XK_Shift_L
	specialXKeySymbols[44] = 0xff61; // XK_Print
	specialXKeySymbols[109] = 0xffad; // XK_KP_Subtract
	specialXKeySymbols[9] = 0xff09; // XK_Tab
	specialXKeySymbols[38] = 0xff52; // XK_Up
	specialXKeySymbols[240] = 0xff30; // XK_Eisu_toggle
	specialXKeySymbols[241] = 0xff26; // XK_Katakana
	specialXKeySymbols[242] = 0xff25; // XK_Hiragana
	specialXKeySymbols[243] = 0xff28; // XK_Zenkaku
	specialXKeySymbols[244] = 0xff29; // XK_Hankaku
	specialXKeySymbols[245] = 0xff24; // XK_Romaji
	}

		/// <summary>
		/// Called when this object is destroyed: currently
		/// this will happen when the application has exited.
		/// </summary>
		~VNCViewerSDK()
		{
			// Runs on the finalizer thread, and only if the constructor succeeded in binding the
			// native uninitializer; otherwise the stub does nothing.
			nativeViewerSDKUninitialize();
		}

		/// <summary>
		/// Returns a singleton object containing this SDK's
		/// parameter structure.
		/// </summary>
		/// <returns></returns>
		private static VNCViewerSDK GetInstance()
		{
			if (instance == null)
			{
				// Double-checked locking: the outer test skips the lock once the instance exists,
				// and the inner test stops two threads that both saw null from each running the
				// native initializer.
				lock(typeof(VNCViewerSDK))
				{
					if (instance == null)
						instance = new VNCViewerSDK();
				}
			}

			return instance;
		}

		/// <summary>
		/// Creates an instance of a VNC Viewer that can be used to connect
		/// to a server and render its display.
		/// </summary>
		/// <param name="createDesktopWindow">
		/// true to have the VNC Viewer create a desktop window, otherwise false.
		/// </param>
		/// <returns>
		/// Returns an IVNCViewer.
		/// </returns>
		public static IVNCViewer CreateViewer(bool createDesktopWindow)
		{
			// Each call creates a new viewer bound to the shared SDK instance, initializing the
			// SDK on first use.
			return new VNCViewer(GetInstance(), createDesktopWindow);
		}

		//! @addtogroup keysymfuncs
		//! @{

		/// <summary>
		/// Generates 1024-bit RSA encryption keys and returns the modulus as a string of hex pairs,
		/// for use with the VNC TLS_RSA security types.
		/// The key is only generated the first time that this method is called.
		/// </summary>
		/// <returns>A string of hex pairs.</returns>
		public static string GenerateRSAKeys()
		{
		GetInstance();
		// GetInstance is called first so the static instance field is set before it is read
		// directly; the returned native string is freed after copying, and a null pointer yields a
		// null string.
		return instance.ConvertAndFreeString(instance.nativeGenerateRSAKeys());
		}

		//! @}

		//! @addtogroup viewerapi
		//! @{

		/// <summary>
		/// Whether or not to use the VNC Viewer SDK's built-in Special key to
		/// X key symbol conversion. The default for this is true. 
		/// </summary>
    	public static bool UseReplacementSpecialKeyToXKeySymbol
		{
			get { return GetInstance().useReplacementSpecialKeyToXKeySymbol; }
			set { GetInstance().useReplacementSpecialKeyToXKeySymbol = value; }
		}

		/// <summary>
		/// Converts a platform-independent special key symbol into an X key symbol. 
		/// </summary>
		/// <param name="specialKey">A VNCViewerKeySpecial.
		/// </param>
		/// <returns>
		/// An X key symbol if the special key can be converted, otherwise
		/// VNCViewerSDK.UnconvertibleKey.
		/// </returns>
		public static uint SpecialKeyToXKeySymbol(uint specialKey)
		{
			// The managed table is used by default; only when this flag is turned off does the
			// call reach the native converter.
			if (GetInstance().useReplacementSpecialKeyToXKeySymbol)
				return instance.specialXKeySymbols.
					TryGetValue(specialKey, out uint xKeySymbol) ? xKeySymbol : VNCViewerSDK.UnconvertibleKey;

			// This reads the static field directly; it is safe only because GetInstance in the
			// condition above has already run.
			return instance.nativeSpecialKeyToXKeySymbol(specialKey);
		}

		/// <summary>
		/// Converts a unicode character to an X key symbol. 
		/// </summary>
		/// <param name="unicodeChar">The unicode character.
		/// </param>
		/// <returns>
		/// An X key symbol if the unicode character can be converted, otherwise
		/// VNCViewerSDK.UnconvertibleKey.
		/// </returns>
		public static uint UnicodeToXKeySymbol(uint unicodeChar)
		{
		// The result comes straight from the native converter, with no managed table in front of
		// it.
		return GetInstance().nativeUnicodeToXKeySymbol(unicodeChar);
		}

		/// <summary>
		/// Converts an X key symbol to a USB key symbol. 
		/// </summary>
		/// <param name="keySymbol">An X key symbol.
		/// </param>
		/// <returns>
		/// A USB key symbol if the key symbol can be converted, otherwise
		/// VNCViewerSDK.UnconvertibleKey. 
		/// </returns>
		public static uint WMKeyToUSBScancode(uint keySymbol)
		{
		// Like UnicodeToXKeySymbol, this always calls the native converter after ensuring
		// initialization.
		return GetInstance().nativeWMKeyToUSBScancode(keySymbol);
		}
		//! @}

		/// <summary>
		/// Converts a native null-terminated string into a .Net String, freeing
		/// the native string.
		/// </summary>
		/// <param name="nativeString"></param>
		/// <returns></returns>
		internal string ConvertAndFreeString(IntPtr nativeString)
		{
			// A null pointer from native code is passed through as a null string, and nothing is
			// freed.
			string managedString = null;

			if (nativeString != IntPtr.Zero)
			{
				// The string is copied before the native buffer is freed; reversing these two
				// lines would read released memory.
				managedString = Marshal.PtrToStringAnsi(nativeString);
				nativeFreeString(nativeString);
			}

			return managedString;
		}

		/// <summary>
		/// Allocates a block of native unmanaged memory with a string in it.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		internal IntPtr AllocString(string s)
		{
			// The length passed is the managed character count, which can differ from the native
			// byte count for characters outside ANSI; s must not be null or Length throws.
			return nativeAllocString(new Native.StringParameter(s), (uint)s.Length);
		}

		// This silliness is required because .Net code cannot
		// manage pointers directly.

		static IntPtr stubViewerCreate(ref Native.Callbacks pCallbacks, uint callbacksSize, int createDesktopWindow)
		{
			// The stubs below match the native delegate signatures so the fields above always hold
			// a callable target.
			return IntPtr.Zero;
		}

		static void stubViewerDestroy(IntPtr pViewer)
		{
		}

		static void stubViewerStart(IntPtr pViewer, IntPtr serverName)
		{
		}

		static void stubViewerStop(IntPtr pViewer)
		{
		}

		static int stubViewerGetProperty(IntPtr pViewer, VNCViewerProperty property)
		{
			return 0;
		}

		static IntPtr stubViewerGetParameter(IntPtr pViewer, IntPtr parameter)
		{
			return IntPtr.Zero;
		}

		static int stubViewerSetParameter(IntPtr pViewer, IntPtr parameter, IntPtr newValue)
		{
			return 0;
		}

		static void stubViewerSetPixelFormat(IntPtr pViewer, ref VNCPixelFormat pPixelFormat)
		{
		}

		static void stubViewerSendKeyEvent(IntPtr pViewer, byte keyDown, uint keySymbol)
		{
		}

		static byte stubViewerSendUSBKeyEvent(IntPtr pViewer, byte keyDown, uint usbScancode)
		{
			return 0;
		}
		
		static void stubViewerSendPointerEvent(IntPtr pViewer, VNCPointerDeviceButton buttonMask,
											   ushort x, ushort y)
		{
		}

		static void stubViewerEnableDisplayUpdates(IntPtr pViewer, byte enable)
		{
		}

		static void stubViewerSendClientCutText(IntPtr pViewer, IntPtr clipboardText, uint clipboardTextLength)
		{
		}

		static void stubViewerSetLicense(IntPtr pViewer, string licenseKey, uint licenseKeyLength)
		{
		}

		static void stubViewerRotateDesktop(IntPtr pViewer, VNCRotation rotation)
		{
		}

		static void stubViewerTransportEvent(IntPtr pViewer, VNCViewerTransportStatus status)
		{
		}


		static IntPtr stubGenerateRSAKeys()
		{
			return IntPtr.Zero;
		}

		static IntPtr stubAllocString(IntPtr s, uint length)
		{
			return IntPtr.Zero;
		}

		static void stubFreeString(IntPtr s)
		{
		}

		static uint stubSpecialKeyToXKeySymbol(uint platformSpecificKeySymbol)
		{
		    // The conversion stubs report UnconvertibleKey so that callers see the same failure
		    // value as a real unsupported key.
		    return UnconvertibleKey;
		}

		static uint stubUnicodeToXKeySymbol(uint unicodeCharacter)
		{
		    return UnconvertibleKey;
		}

		static uint stubWMKeyToUSBScancode(uint wmKeySymbol)
		{
		    return UnconvertibleKey;
		}

		static void stubViewerSDKUninitialize()
		{
		}
	}
}
