/*
 * Unit tests pin down the viewer library's rotation arithmetic and its pixel-format tables. The
 * rotation tests call the static Rotator overloads, which take the rotation as an argument. They
 * call Rotate and Unrotate only after Turn has set the shared static rotation fields, and then
 * turn back to Rotation0 so later tests start unturned. The pixel-format tests check the
 * RGB555-to-32-bit channel layout, lookup of formats by value, and the depth order of the
 * control's supported-format list.
 */
using System.Drawing;
using EldaLio.VNCViewerControl;
using EldaLio.VNCViewerSDK;
using Xunit;

// The rotation state of the viewer library is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class RotationTests
    {
        /// <summary>
        /// Sets both static fields that the bound-relative calls read. A quarter turn is paired
        /// with the opposite quarter turn for unrotation, while Rotation0 and Rotation180 are their
        /// own inverses.
        /// </summary>
        static void Turn(VNCRotation rotation)
        {
            PixelBufferPixelBox.currentRotation = rotation;
            PixelBufferPixelBox.currentUnrotation = rotation == VNCRotation.Rotation90 ? VNCRotation.Rotation270
                : rotation == VNCRotation.Rotation270 ? VNCRotation.Rotation90 : rotation;
        }

        [Fact]
        public void QuarterTurnsSwapSizesAndHalfTurnsKeepThem()
        {
            Size s = new Size(4, 3);
            Assert.Equal(new Size(3, 4), PixelBufferPixelBox.Rotator(s, VNCRotation.Rotation90));
            Assert.Equal(new Size(4, 3), PixelBufferPixelBox.Rotator(s, VNCRotation.Rotation180));
            Assert.Equal(new Size(3, 4), PixelBufferPixelBox.Rotator(s, VNCRotation.Rotation270));
            Assert.Equal(s, PixelBufferPixelBox.Rotator(s, VNCRotation.Rotation0));
        }

        [Fact]
        public void PointsTurnAsPixelIndices()
        {
            Point p = new Point(1, 2);
            // Points count as pixel cells, not corners, so turns are off by one: at 90, (1,2)
            // becomes (-2-1, 1) = (-3,1), and at 180 it becomes (-1-1, -2-1) = (-2,-3).
            Assert.Equal(new Point(-3, 1), PixelBufferPixelBox.Rotator(p, VNCRotation.Rotation90));
            Assert.Equal(new Point(-2, -3), PixelBufferPixelBox.Rotator(p, VNCRotation.Rotation180));
            Assert.Equal(new Point(2, -2), PixelBufferPixelBox.Rotator(p, VNCRotation.Rotation270));
        }

        [Fact]
        public void BoundRelativePointsLandInsideTheTurnedBoundAndMapBack()
        {
            Rectangle bound = new Rectangle(0, 0, 4, 3);
            Turn(VNCRotation.Rotation90);
            // The documented example: (0,0) of a 4x3 bound goes to (2,0).
            Assert.Equal(new Point(2, 0), PixelBufferPixelBox.Rotate(new Point(0, 0), bound));
            // As a cell, (3,1) turns to (-2,3). Shifting by the turned bound's width of 3 brings
            // it to (1,3), inside the 3x4 result.
            Point turned = PixelBufferPixelBox.Rotate(new Point(3, 1), bound);
            Assert.Equal(new Point(1, 3), turned);
            // Unrotate is given the turned 3x4 bound, and Turn has set the inverse to Rotation270,
            // so the original point comes back.
            Assert.Equal(new Point(3, 1), PixelBufferPixelBox.Unrotate(turned, new Rectangle(0, 0, 3, 4)));
            Turn(VNCRotation.Rotation0);
        }

        [Fact]
        public void RectanglesKeepTheirEdgesOrderedAndStayInsideTheBound()
        {
            Rectangle r = new Rectangle(1, 0, 2, 1);
            // The rectangle covers cells (1,0) and (2,0), which turn at 90 to (-1,1) and (-1,2).
            // The expected rectangle covers exactly those cells, with Left below Right and Top
            // below Bottom.
            Assert.Equal(Rectangle.FromLTRB(-1, 1, 0, 3), PixelBufferPixelBox.Rotator(r, VNCRotation.Rotation90));
            Assert.Equal(Rectangle.FromLTRB(-3, -1, -1, 0), PixelBufferPixelBox.Rotator(r, VNCRotation.Rotation180));
            Assert.Equal(Rectangle.FromLTRB(0, -3, 1, -1), PixelBufferPixelBox.Rotator(r, VNCRotation.Rotation270));

            Rectangle bound = new Rectangle(0, 0, 4, 3);
            Turn(VNCRotation.Rotation90);
            // Shifting by the turned bound's width of 3 moves x from -1 to 2, giving the 1x2
            // rectangle at (2,1).
            Assert.Equal(new Rectangle(2, 1, 1, 2), PixelBufferPixelBox.Rotate(r, bound));
            Assert.Equal(r, PixelBufferPixelBox.Unrotate(new Rectangle(2, 1, 1, 2), new Rectangle(0, 0, 3, 4)));
            Turn(VNCRotation.Rotation180);
            // At 180 the cells go to (-2,-1) and (-3,-1). The shift by the 4x3 bound lands them at
            // (2,2) and (1,2), so the rectangle starts at (1,2).
            Assert.Equal(new Rectangle(1, 2, 2, 1), PixelBufferPixelBox.Rotate(r, bound));
            Turn(VNCRotation.Rotation0);
            Assert.Equal(r, PixelBufferPixelBox.Rotate(r, bound));
        }
    }

    public class PixelFormatTests
    {
        [Fact]
        public void Rgb555ScalesEachChannelToEightBitsBlueInTheTopByte()
        {
            // Bits 10-14 fill byte 1, bits 5-9 fill byte 2 and bits 0-4 fill the top byte, while
            // the low byte stays zero. A full 5-bit value of 31 becomes 0xFF.
            Assert.Equal(0xFFFFFF00u, PixelBuffer.convertRGB16to32(0x7FFF));
            Assert.Equal(0x0000FF00u, PixelBuffer.convertRGB16to32(0x7C00));
            Assert.Equal(0x00FF0000u, PixelBuffer.convertRGB16to32(0x03E0));
            Assert.Equal(0xFF000000u, PixelBuffer.convertRGB16to32(0x001F));
            // 16 of 31 gives 131; the top bit is ignored.
            Assert.Equal(0x83000000u, PixelBuffer.convertRGB16to32(0x8010));
        }

        [Fact]
        public void ConvertPixelFormatFindsSupportedFormatsByValue()
        {
            // Several entries may share one wire format, so the lookup may return a different key.
            // The check therefore compares the table values, not the keys.
            foreach (var pair in PixelBuffer.SupportedPixelFormats)
            {
                VNCPixelFormat copy = pair.Value;
                ViewerPixelFormat found = PixelBuffer.ConvertPixelFormat(copy);
                // The mapped format shares the RGB555 wire format and stands for it.
                Assert.Equal(pair.Value, PixelBuffer.SupportedPixelFormats[found]);
            }
            // Formats absent from the table, like this 32-bit depth-24 one, yield Undefined.
            VNCPixelFormat server32 = new VNCPixelFormat(32, 24, false, true, 255, 255, 255, 16, 8, 0);
            Assert.Equal(ViewerPixelFormat.Undefined, PixelBuffer.ConvertPixelFormat(server32));
            VNCPixelFormat bgr = new VNCPixelFormat(8, 3, false, true, 1, 1, 1, 2, 1, 0);
            Assert.Equal(ViewerPixelFormat.Undefined, PixelBuffer.ConvertPixelFormat(bgr));
        }

        [Fact]
        public void SupportedPixelFormatsStartAtTheLowestDepth()
        {
            ViewerPixelFormat[] formats = VNCViewerControl.SupportedPixelFormats;
            Assert.Equal(PixelBuffer.SupportedPixelFormats.Count, formats.Length);
            Assert.Equal(ViewerPixelFormat.Format8bppRgb111, formats[0]);
            Assert.Equal(ViewerPixelFormat.Format8bppIndexed, formats[1]);
            for (int i = 1; i < formats.Length; i++)
            {
                VNCPixelFormat lower = PixelBuffer.SupportedPixelFormats[formats[i - 1]];
                VNCPixelFormat higher = PixelBuffer.SupportedPixelFormats[formats[i]];
                // Depth must never fall between neighbours. At equal depth, the later format needs
                // a higher trueColorFlag or a greenMax at least as large.
                Assert.True(lower.depth < higher.depth || (lower.depth == higher.depth
                    && (lower.trueColorFlag < higher.trueColorFlag || lower.greenMax <= higher.greenMax)));
            }
            // The default has to be one of the listed formats.
            Assert.Contains(VNCViewerControl.DefaultPixelFormat, formats);
        }
    }
}
