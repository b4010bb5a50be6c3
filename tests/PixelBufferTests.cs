/*
 * Tests PixelBuffer directly, with no connection. imageRectangle, fillRectangle and copyRectangle
 * write server pixels into the bitmap in Image, which the test reads back with GetPixel.
 * PixelBufferPixelBox keeps the rotation and desktop bounds in static fields, so Buffer sets the
 * bounds before building each buffer and Dispose sets the rotation back for later tests.
 * ViewerSdkTests checks VNCViewerSDK's key and scancode conversions and VNCViewerControl's
 * parameters and pixel-format checks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EldaLio.VNCViewerControl;
using EldaLio.VNCViewerSDK;
using Xunit;

namespace Tests
{
    /// <summary>
    /// PixelBuffer's image, copy and fill updates in the formats that this machine's
    /// System.Drawing keeps, and under rotation.
    /// </summary>
    public class PixelBufferTests : IDisposable
    {
        readonly VNCViewerControl control = new VNCViewerControl();
        /// <summary>
        /// Two 16-bit server pixels that the tests expect to see as red, then blue.
        /// </summary>
        static readonly byte[] RedBlue555 = { 0x00, 0x7C, 0x1F, 0x00 };

        public void Dispose()
        {
            // Static fields: a rotation test left unreset would turn every later buffer.
            PixelBufferPixelBox.currentRotation = VNCRotation.Rotation0;
            PixelBufferPixelBox.currentUnrotation = VNCRotation.Rotation0;
            control.Dispose();
        }

        static Color At(PixelBuffer buffer, int x, int y)
        {
            // Alpha is dropped, so colours compare equal to Color.FromArgb(r, g, b), which has
            // alpha 255.
            Color c = ((Bitmap)buffer.Image).GetPixel(x, y);
            return Color.FromArgb(c.R, c.G, c.B);
        }

        PixelBuffer Buffer(ViewerPixelFormat format, Size size)
        {
            // An unsupported format must be refused by the constructor; the test then goes on with
            // 16-bit 555 instead.
            if (!PixelBuffer.SupportedPixelFormats.ContainsKey(format))
                Assert.Throws<UnsupportedPixelFormatException>(() => new PixelBuffer(control, format, size));
            // Static bounds, set to this buffer's size before it is built.
            PixelBufferPixelBox.serverDesktopBounds = new Rectangle(Point.Empty, size);
            return new PixelBuffer(control, PixelBuffer.SupportedPixelFormats.ContainsKey(format) ? format : ViewerPixelFormat.Format16bppRgb555Mapped, size);
        }

        [Fact]
        public void SixteenBitPixelsAreWidenedToThirtyTwoForImageCopyAndFill()
        {
            using (PixelBuffer buffer = Buffer(ViewerPixelFormat.Format16bppRgb555Mapped, new Size(8, 6)))
            {
                buffer.imageRectangle(new Rectangle(0, 0, 2, 1), RedBlue555);
                Assert.Equal(Color.FromArgb(255, 0, 0), At(buffer, 0, 0));
                Assert.Equal(Color.FromArgb(0, 0, 255), At(buffer, 1, 0));

                // A 3x2 fill at (2,2) covers x 2..4 and y 2..3, so (4,3) is inside and (5,3), just
                // outside, stays black.
                buffer.fillRectangle(new Rectangle(2, 2, 3, 2), new byte[] { 0xE0, 0x03 });
                Assert.Equal(Color.FromArgb(0, 255, 0), At(buffer, 2, 2));
                Assert.Equal(Color.FromArgb(0, 255, 0), At(buffer, 4, 3));
                Assert.Equal(Color.FromArgb(0, 0, 0), At(buffer, 5, 3));

                // Copies the 2x1 block from (4,3) to (5,5): green (4,3) lands on (5,5) and black
                // (5,3) lands on (6,5).
                buffer.copyRectangle(new Rectangle(5, 5, 2, 1), new Point(4, 3));
                Assert.Equal(Color.FromArgb(0, 255, 0), At(buffer, 5, 5));
                Assert.Equal(Color.FromArgb(0, 0, 0), At(buffer, 6, 5));
                // libgdiplus also copies a locked part into the top left corner: it stays red.
                Assert.Equal(Color.FromArgb(255, 0, 0), At(buffer, 0, 0));

                // A desktop resize keeps the whole picture, the right half of each row too.
                using (PixelBuffer resized = new PixelBuffer(control, buffer, new Size(10, 6)))
                    Assert.Equal(Color.FromArgb(0, 255, 0), At(resized, 5, 5));

                // Rejected inputs: a 3-pixel rectangle with data for only 2 pixels, and a 1-byte
                // fill colour where a pixel takes 2 bytes.
                Assert.Throws<ArgumentException>(() => buffer.imageRectangle(new Rectangle(0, 0, 3, 1), RedBlue555));
                Assert.Throws<ArgumentException>(() => buffer.fillRectangle(new Rectangle(0, 0, 1, 1), new byte[1]));
            }
        }

        [Fact]
        public void IndexedPixelsTakeTheirColoursFromTheColourMap()
        {
            using (PixelBuffer buffer = Buffer(ViewerPixelFormat.Format8bppIndexed, new Size(4, 4)))
            {
                // Pixel values are indices into this map: 1 red, 2 lime, 3 blue; fills take an
                // index too.
                buffer.colorMapChanged(new[] { Color.Black, Color.Red, Color.Lime, Color.Blue });
                buffer.imageRectangle(new Rectangle(0, 0, 2, 1), new byte[] { 1, 2 });
                Assert.Equal(Color.FromArgb(255, 0, 0), At(buffer, 0, 0));
                Assert.Equal(Color.FromArgb(0, 255, 0), At(buffer, 1, 0));
                buffer.fillRectangle(new Rectangle(0, 3, 4, 1), new byte[] { 3 });
                Assert.Equal(Color.FromArgb(0, 0, 255), At(buffer, 3, 3));
                // A new map recolours pixels already drawn: (3,3) holds index 3, which is now
                // white.
                buffer.colorMapChanged(new[] { Color.Black, Color.Black, Color.Black, Color.White });
                Assert.Equal(Color.FromArgb(255, 255, 255), At(buffer, 3, 3));
            }
        }

        [Fact]
        public void ThreeBitPixelsAreFullIntensityColours()
        {
            using (PixelBuffer buffer = Buffer(ViewerPixelFormat.Format8bppRgb111, new Size(4, 1)))
            {
                // red in bit 0, green in bit 1, blue in bit 2
                buffer.imageRectangle(new Rectangle(0, 0, 4, 1), new byte[] { 1, 2, 4, 7 });
                Assert.Equal(Color.FromArgb(255, 0, 0), At(buffer, 0, 0));
                Assert.Equal(Color.FromArgb(0, 255, 0), At(buffer, 1, 0));
                Assert.Equal(Color.FromArgb(0, 0, 255), At(buffer, 2, 0));
                Assert.Equal(Color.FromArgb(255, 255, 255), At(buffer, 3, 0));
            }
        }

        [Fact]
        public void UpdatesLandTurnedInARotatedPicture()
        {
            using (PixelBuffer buffer = Buffer(ViewerPixelFormat.Format16bppRgb555Mapped, new Size(4, 3)))
            {
                PixelBufferPixelBox.currentRotation = VNCRotation.Rotation90;
                PixelBufferPixelBox.currentUnrotation = VNCRotation.Rotation270;
                // A 4x3 desktop turned by 90 degrees gives a 3x4 picture.
                buffer.RotateDesktop(VNCRotation.Rotation90);
                Assert.Equal(new Size(3, 4), buffer.Image.Size);

                // The server's top row (red, blue) becomes the picture's right column.
                buffer.imageRectangle(new Rectangle(0, 0, 2, 1), RedBlue555);
                Assert.Equal(Color.FromArgb(255, 0, 0), At(buffer, 2, 0));
                Assert.Equal(Color.FromArgb(0, 0, 255), At(buffer, 2, 1));

                // The server's bottom right pixel (3,2) lands at picture (0,3) under this
                // rotation.
                buffer.fillRectangle(new Rectangle(3, 2, 1, 1), new byte[] { 0xE0, 0x03 });
                Assert.Equal(Color.FromArgb(0, 255, 0), At(buffer, 0, 3));

                // Copies server (3,2) to server (2,0), which is picture (2,2), so the green fill
                // follows it there.
                buffer.copyRectangle(new Rectangle(2, 0, 1, 1), new Point(3, 2));
                Assert.Equal(Color.FromArgb(0, 255, 0), At(buffer, 2, 2));
            }
        }
    }

    /// <summary>The viewer library's key and utility calls (VNCViewerSDK), native and managed.</summary>
    public class ViewerSdkTests
    {
        [Fact]
        public void SpecialKeysMapThroughTheManagedTableOrTheNativeOne()
        {
            // The managed table, in use by default, converts known special keys; a letter key
            // gives UnconvertibleKey.
            Assert.Equal(0xff0du, VNCViewerSDK.SpecialKeyToXKeySymbol((uint)Keys.Enter));
            Assert.Equal(0xffe3u, VNCViewerSDK.SpecialKeyToXKeySymbol((uint)Keys.ControlKey));
            Assert.Equal(0xffbeu, VNCViewerSDK.SpecialKeyToXKeySymbol((uint)Keys.F1));
            Assert.Equal(0xff09u, VNCViewerSDK.SpecialKeyToXKeySymbol((uint)Keys.Tab));
            Assert.Equal(VNCViewerSDK.UnconvertibleKey, VNCViewerSDK.SpecialKeyToXKeySymbol((uint)Keys.A));
            // A static switch to the native table, restored in finally so later tests use the
            // managed table again.
            VNCViewerSDK.UseReplacementSpecialKeyToXKeySymbol = false;
            try
            {
                Assert.Equal(0xffbeu, VNCViewerSDK.SpecialKeyToXKeySymbol((uint)Keys.F1));
                // Delete comes out of the native table as this value.
                Assert.Equal(0xffffu, VNCViewerSDK.SpecialKeyToXKeySymbol((uint)Keys.Delete));
                Assert.Equal(VNCViewerSDK.UnconvertibleKey, VNCViewerSDK.SpecialKeyToXKeySymbol((uint)Keys.A));
            }
            finally
            {
                VNCViewerSDK.UseReplacementSpecialKeyToXKeySymbol = true;
            }
        }

        [Fact]
        public void CharactersAndScancodesConvert()
        {
            // 'é' gives its code point, and '€' gives its code point plus 0x01000000; a newline
            // has no key symbol.
            Assert.Equal(0xe9u, VNCViewerSDK.UnicodeToXKeySymbol('é'));
            Assert.Equal(0x010020acu, VNCViewerSDK.UnicodeToXKeySymbol('€'));
            Assert.Equal(VNCViewerSDK.UnconvertibleKey, VNCViewerSDK.UnicodeToXKeySymbol('\n'));
            // lParam: scan code in bits 16-23, the extended flag in bit 24
            Assert.Equal(0x04u, VNCViewerSDK.WMKeyToUSBScancode(0x001E0001));
            Assert.Equal(0x4fu, VNCViewerSDK.WMKeyToUSBScancode(0x014D0001));
            Assert.Equal(0x5eu, VNCViewerSDK.WMKeyToUSBScancode(0x004D0001));
            Assert.Equal(VNCViewerSDK.UnconvertibleKey, VNCViewerSDK.WMKeyToUSBScancode(0x017F0001));
        }

        [Fact]
        public void VersionAndRsaKeyComeFromTheNativeLibrary()
        {
            Assert.True(VNCViewerSDK.Version.Major >= 1);
            // 256 hex digits; a second call must return the same modulus.
            string modulus = VNCViewerSDK.GenerateRSAKeys();
            Assert.Matches("^[0-9A-F]{256}$", modulus);
            Assert.Equal(modulus, VNCViewerSDK.GenerateRSAKeys());
        }

        [Fact]
        public void ParametersAndFormatsAreKeptAndUnsupportedFormatsRefused()
        {
            using (VNCViewerControl control = new VNCViewerControl())
            {
                control.SetParameter("PreferredEncoding", "RRE");
                Assert.Equal("RRE", control.GetParameter("PreferredEncoding"));
                // An unknown name gives null, not an exception.
                Assert.Null(control.GetParameter("NoSuchParameter"));
                Assert.Equal(0, control.GetProperty(VNCViewerProperty.IsConnected));
                Assert.True(control.DisplayUpdatesEnabled);
                // Every format is either accepted or refused, exactly as SupportedPixelFormats
                // lists it.
                foreach (ViewerPixelFormat format in Enum.GetValues(typeof(ViewerPixelFormat)))
                {
                    if (PixelBuffer.SupportedPixelFormats.ContainsKey(format))
                        control.SetPixelFormat(format);
                    else
                        Assert.Throws<UnsupportedPixelFormatException>(() => control.SetPixelFormat(format));
                }
            }
        }

        [Fact]
        public void WithTheScancodeExtensionKeysStillGoAsKeySymbols()
        {
            using (VNCViewerControl control = new VNCViewerControl())
            {
                control.UseScancodeExtension = true;
                // Turning the extension on sets the UseScancode parameter to "1".
                Assert.Equal("1", control.GetParameter("UseScancode"));
                // The stand-in answers that RFB has no USB key message, so the filter lets the key
                // through to the key-symbol path.
                Message keyDown = Message.Create(IntPtr.Zero, 0x0100, (IntPtr)0x41, (IntPtr)0x001E0001);
                // False means the filter did not swallow the key-down (WM_KEYDOWN, 0x0100), so it
                // goes on to normal key handling.
                Assert.False(new VNCViewerControl.WMKeyMessageFilter(control).PreFilterMessage(ref keyDown));
                Assert.Equal(0, control.Viewer.SendUSBKeyEvent(VNCKeyEventType.Down, 0x04));
            }
        }
    }
}
