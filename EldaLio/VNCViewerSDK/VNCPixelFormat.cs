using System;
using System.Runtime.InteropServices;

namespace EldaLio.VNCViewerSDK
{
    /// <summary>
    /// The RFB pixel format, passed by reference to and from the native library, so its layout is
    /// the protocol's own: bits per pixel, depth, big-endian flag, true-colour flag, the three
    /// 16-bit maxima, the three shifts and 3 bytes of padding (16 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VNCPixelFormat
    {
        public byte bitsPerPixel;
        public byte depth;
        public byte bigEndianFlag;
        public byte trueColorFlag;
        public ushort redMax;
        public ushort greenMax;
        public ushort blueMax;
        public byte redShift;
        public byte greenShift;
        public byte blueShift;
        public byte padding1;
        public byte padding2;
        public byte padding3;

        public VNCPixelFormat(byte bitsPerPixel, byte depth, bool bigEndian, bool trueColor,
                              ushort redMax, ushort greenMax, ushort blueMax,
                              byte redShift, byte greenShift, byte blueShift)
        {
            this.bitsPerPixel = bitsPerPixel;
            this.depth = depth;
            this.bigEndianFlag = (byte)(bigEndian ? 1 : 0);
            this.trueColorFlag = (byte)(trueColor ? 1 : 0);
            this.redMax = redMax;
            this.greenMax = greenMax;
            this.blueMax = blueMax;
            this.redShift = redShift;
            this.greenShift = greenShift;
            this.blueShift = blueShift;
            this.padding1 = 0;
            this.padding2 = 0;
            this.padding3 = 0;
        }

        /// <summary>
        /// Two formats are the same when every protocol field is; the padding does not count.
        /// </summary>
        public static bool operator ==(VNCPixelFormat lhs, VNCPixelFormat rhs)
        {
            return lhs.bitsPerPixel == rhs.bitsPerPixel && lhs.depth == rhs.depth
                && lhs.bigEndianFlag == rhs.bigEndianFlag && lhs.trueColorFlag == rhs.trueColorFlag
                && lhs.redMax == rhs.redMax && lhs.greenMax == rhs.greenMax && lhs.blueMax == rhs.blueMax
                && lhs.redShift == rhs.redShift && lhs.greenShift == rhs.greenShift && lhs.blueShift == rhs.blueShift;
        }

        public static bool operator !=(VNCPixelFormat lhs, VNCPixelFormat rhs)
        {
            return !(lhs == rhs);
        }

        public override bool Equals(object obj)
        {
            return obj is VNCPixelFormat && this == (VNCPixelFormat)obj;
        }

        public override int GetHashCode()
        {
            return (bitsPerPixel << 24) ^ (depth << 16) ^ (redMax << 8) ^ greenMax ^ (blueMax << 4)
                ^ (redShift << 20) ^ (greenShift << 12) ^ blueShift ^ (trueColorFlag << 31);
        }
    }

    /// <summary>
    /// The rectangle that the native library hands to the image, copy and fill callbacks: 16-bit
    /// position and size, as in RFB.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VNCRectangle
    {
        public ushort x;
        public ushort y;
        public ushort width;
        public ushort height;

        public static explicit operator System.Drawing.Rectangle(VNCRectangle r)
        {
            return new System.Drawing.Rectangle(r.x, r.y, r.width, r.height);
        }
    }

    /// <summary>
    /// The source point of a copy-rectangle callback, 16-bit as in RFB.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VNCPoint
    {
        public ushort x;
        public ushort y;

        public static explicit operator System.Drawing.Point(VNCPoint p)
        {
            return new System.Drawing.Point(p.x, p.y);
        }
    }
}
