using System;
using System.Runtime.InteropServices;

namespace EldaLio.VNCViewerSDK.Native {
  /// <summary>
  /// A native ANSI copy of a managed string, freed when this object is collected. It converts to
  /// IntPtr where a native string pointer is passed.
  /// </summary>
  internal class StringParameter {
    private IntPtr pointer;

    public StringParameter(string s) {
      pointer = Marshal.StringToHGlobalAnsi(s);
    }

    ~StringParameter() {
      Marshal.FreeHGlobal(pointer);
    }

    public static implicit operator IntPtr(StringParameter parameter) {
      return parameter.pointer;
    }
  }
} // namespace EldaLio.VNCViewerSDK.Native
