/*
 * Keeps the viewer's copy of the server desktop in a GDI+ bitmap and writes the server's pixel
 * updates into it: raw rectangles, solid fills, copies within the bitmap and palette changes, each
 * followed by a repaint request to the owning control. When a rotation is set, a rotated copy
 * becomes the image shown and the target of later updates, with rectangles and points mapped
 * through PixelBufferPixelBox. A static constructor probes which pixel formats GDI+ can create and
 * lock, keeps those in a table of matching VNC formats, and picks a default. On Mono a mapped
 * format takes 16-bit 555 data and expands each pixel into a 32-bit bitmap; the static
 * currentPixelFormat, set by the latest constructor, tells the update methods when to expand.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using EldaLio.VNCViewerSDK;

namespace EldaLio.VNCViewerControl
{
	class PixelBuffer : IDisposable
	{
		/// <summary>
		/// Set once by the static constructor to the first format that passed the probe, with a
		/// Format32bppRgb result turned into the mapped format.
		/// </summary>
		static readonly ViewerPixelFormat defaultPixelFormat = ViewerPixelFormat.Undefined;
		/// <summary>
		/// Shared by every instance and overwritten by each constructor; the update methods compare
		/// it with the bitmap's format to decide whether 2-byte source pixels must be expanded to 4
		/// bytes.
		/// </summary>
		static ViewerPixelFormat currentPixelFormat = ViewerPixelFormat.Undefined;
		readonly VNCViewerControl control;
		Bitmap bitmap;
		/// <summary>
		/// Non-null only while a rotation other than Rotation0 is set; it then replaces bitmap both
		/// as the shown image and as the target of updates.
		/// </summary>
		Bitmap rotatedBitmap;
		/// <summary>
		/// Bytes per pixel of the incoming data, taken from the format table; for the mapped format
		/// this is 2 although its bitmap stores 4.
		/// </summary>
		readonly int bytesPerPixel;
		VNCRotation currentRotation;
				
		/// <summary>
		/// The mapped rule below matters for the copy constructor, which passes the old bitmap's
		/// own format; a mapped buffer's bitmap is Format32bppRgb, so without the rule the copy
		/// would not be treated as mapped.
		/// </summary>
		public PixelBuffer(VNCViewerControl control, ViewerPixelFormat pixelFormat, Size size)
		{
			this.control = control;
			
			
			/* The change of PixelBuffer.currentPixelFormat is to handle the conversion from server 
			 * desktop format(Format16bppRgb555Mapped) to viewer format(Format32bppRGB). 
			 * The desktop image of the client will continue to be in 32bppRRGB format, this is for
			 * RotateDesktop and for the other bitmaps creation
			 */

			if ((currentPixelFormat == ViewerPixelFormat.Format16bppRgb555Mapped) &&
				(pixelFormat == ViewerPixelFormat.Format32bppRgb))
				pixelFormat = ViewerPixelFormat.Format16bppRgb555Mapped;

			currentPixelFormat = pixelFormat;
			
			try
			{
				// The dictionary indexer throws for any format missing from the table, including
				// one removed by the static probe, and that is rethrown as
				// UnsupportedPixelFormatException. Example: Format16bppRgb565 has 16 bits, giving
				// 2.
				bytesPerPixel = supportedPixelFormats[pixelFormat].bitsPerPixel / 8;
			}
			catch (Exception ex)
			{
				throw new UnsupportedPixelFormatException(pixelFormat, ex);
			}
			if (pixelFormat == ViewerPixelFormat.Format8bppRgb111)
			{
				bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format8bppIndexed);
				ColorPalette palette = bitmap.Palette;
				// Each of the first eight entries of the bitmap's starting palette becomes a
				// full-intensity colour: a channel of 128 becomes 255 and any other value 0, so
				// (128, 0, 128) turns into (255, 0, 255).
				for (int i = 0; i < 8; ++i)
				{
					Color oldColor = palette.Entries[i];
					Color newColor = Color.FromArgb(255,
						(oldColor.R == 128) ? 255 : 0,
						(oldColor.G == 128) ? 255 : 0,
						(oldColor.B == 128) ? 255 : 0);
					palette.Entries[i] = newColor;
				}
				// The Palette getter hands back a copy, so the edited palette takes effect only
				// once it is assigned back.
				bitmap.Palette = palette;
			}
			else if (pixelFormat == ViewerPixelFormat.Format16bppRgb555Mapped)
			{
				bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppRgb);
			}
			else
			{
				bitmap = new Bitmap(size.Width, size.Height, (PixelFormat)pixelFormat);
			}
		}
		
		/// <summary>
		/// Builds a buffer of a new size holding the old buffer's pixels: only the overlapping
		/// top-left area, the smaller of both widths and of both heights, is copied. Example: going
		/// from 800x600 to 1024x768 copies the 800x600 area.
		/// </summary>
		public unsafe PixelBuffer(VNCViewerControl control, PixelBuffer other, Size size)
				: this(other.control, (ViewerPixelFormat)other.bitmap.PixelFormat, size)
		{
			Rectangle sourceBounds = new Rectangle(0, 0,
				Math.Min(this.bitmap.Size.Width, other.bitmap.Size.Width),
				Math.Min(this.bitmap.Size.Height, other.bitmap.Size.Height));
			BitmapData sourceBuffer = other.bitmap.LockBits(sourceBounds, ImageLockMode.ReadOnly, other.bitmap.PixelFormat);
			BitmapData destBuffer = this.bitmap.LockBits(sourceBounds, ImageLockMode.WriteOnly, this.bitmap.PixelFormat);
			byte* sourcePixels = (byte*)sourceBuffer.Scan0.ToPointer();
			byte* destPixels = (byte*)destBuffer.Scan0.ToPointer();
			// Rows are copied byte by byte and each pointer advances by its own stride, because
			// row padding can differ between the two bitmaps. A row's bytes come from the bitmap's
			// own format, since the mapped format keeps 4 bytes a pixel where bytesPerPixel is 2.
			int rowLength = sourceBounds.Width * (Image.GetPixelFormatSize(this.bitmap.PixelFormat) / 8);
			for (int y = 0; y < sourceBounds.Height; ++y)
			{
				for (int i = 0; i < rowLength; ++i)
					destPixels[i] = sourcePixels[i];
				destPixels += destBuffer.Stride;
				sourcePixels += sourceBuffer.Stride;
			}
			this.bitmap.UnlockBits(destBuffer);
			other.bitmap.UnlockBits(sourceBuffer);
			// Indexed bitmaps need the source palette too, or the copied indexes would show the
			// new bitmap's own colours.
			if ((this.bitmap.PixelFormat & PixelFormat.Indexed) != 0)
				this.bitmap.Palette = other.bitmap.Palette;
		}



		/// <summary>
		/// Releases both bitmaps and nulls the fields, so a second call does nothing.
		/// </summary>
		public void  Dispose()
		{
			if (bitmap != null)
			{
				bitmap.Dispose();
				bitmap = null;
			}
			if (rotatedBitmap != null)
			{
				rotatedBitmap.Dispose();
				rotatedBitmap = null;
			}
		}

		public Image Image
		{
			get {
				return (rotatedBitmap != null) ? rotatedBitmap : bitmap;
			}
		}

		public int BytesPerPixel
		{
			get {
				return bytesPerPixel;
			}
		}

		#region Desktop Rotation

		/// <summary>
		/// Replaces any earlier rotated copy with a new one built from the current bitmap's pixels
		/// and turned by RotateFlip. With Rotation0 no copy is made, so Image and the update
		/// methods go back to bitmap; updates made while rotated are written only to the rotated
		/// copy.
		/// </summary>
		public void RotateDesktop(VNCRotation rotation)
		{
			currentRotation = rotation;

			if(rotatedBitmap != null) {
				rotatedBitmap.Dispose();
				rotatedBitmap = null;
			}

			if(rotation != VNCRotation.Rotation0) {
				BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
				rotatedBitmap = new Bitmap(bitmap.Width, bitmap.Height, data.Stride, bitmap.PixelFormat, data.Scan0);
				bitmap.UnlockBits(data); 
			}
			switch(rotation) {
				case VNCRotation.Rotation90:
					rotatedBitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
					break;
				case VNCRotation.Rotation180:
					rotatedBitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
					break;
				case VNCRotation.Rotation270:
					rotatedBitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);
					break;
			}

		}

		#endregion

		/// <summary>
		/// Searches the table for an entry whose VNC format equals the given one and returns its
		/// viewer format, or Undefined when none matches, such as for a format removed by the
		/// static probe.
		/// </summary>
		public static ViewerPixelFormat ConvertPixelFormat(VNCPixelFormat vncPixelFormat)
		{
			foreach (KeyValuePair<ViewerPixelFormat,VNCPixelFormat> formatPair in SupportedPixelFormats)
			{
				if(formatPair.Value == vncPixelFormat) {
					return formatPair.Key;
				}
			}
			return ViewerPixelFormat.Undefined;
		}

		/// <summary>
		/// Expands a 555 value: bits 10-14 are red, 5-9 green, 0-4 blue, each scaled from 0-31 to
		/// 0-255. Blue goes in the top byte, then green, then red, with the low byte zero. Example:
		/// 0x7C00 gives red 31, scaled to 255, returning 0x0000FF00.
		/// </summary>
		public static uint convertRGB16to32(ushort a16)
		{
			uint a32 = 0x00000000;

			uint red16;
			uint green16;
			uint blue16; 

			uint red32;
			uint green32;
			uint blue32; 

			red16 = (uint)((a16 & 0x7C00) >> 10);
			green16 = (uint)((a16 & 0x3E0) >> 5);
			blue16 = (uint)(a16 & 0x1f);

			
			// Integer scaling rounds down: 31 gives 255, 16 gives 4080/31 = 131, 0 stays 0.
			blue32 = (blue16 * 255)/31;
			green32 = (green16 * 255)/31;
			red32 = (red16 * 255)/31;
			

			a32 = blue32 << 24 | green32 << 16 | red32 << 8;

			return a32;
		}


		static readonly IDictionary<ViewerPixelFormat, VNCPixelFormat> supportedPixelFormats =
				new Dictionary<ViewerPixelFormat, VNCPixelFormat>();

		public static IDictionary<ViewerPixelFormat, VNCPixelFormat> SupportedPixelFormats
		{
			get { return supportedPixelFormats; }
		}

		public static ViewerPixelFormat DefaultPixelFormat
		{
			get { return defaultPixelFormat; }
		}

		static unsafe PixelBuffer()
		{
			// Writing the int 1 and reading back its first byte shows the byte order: a 0 there
			// means the most significant byte comes first, so the machine is big-endian.
			byte[] probe = new byte[4];
			bool isBigEndian;
			fixed (byte *probePointer = &probe[0]) {
				IntPtr probeAddress = new IntPtr(probePointer);
				System.Runtime.InteropServices.Marshal.WriteInt32(probeAddress, 1);
				isBigEndian = (System.Runtime.InteropServices.Marshal.ReadByte(probeAddress) == 0);
			}

			supportedPixelFormats[ViewerPixelFormat.Format8bppRgb111] =               new VNCPixelFormat(8,  3, isBigEndian, true,  1,   1,   1,  0, 1, 2);
			supportedPixelFormats[ViewerPixelFormat.Format8bppIndexed] =              new VNCPixelFormat(8,  8, isBigEndian, false, 0,   0,   0,  0, 0, 0);
			supportedPixelFormats[ViewerPixelFormat.Format16bppRgb555] =              new VNCPixelFormat(16, 16, isBigEndian, true,  31,  31,  31, 10, 5, 0);
			supportedPixelFormats[ViewerPixelFormat.Format16bppRgb565] =              new VNCPixelFormat(16, 16, isBigEndian, true,  31,  63,  31, 11, 5, 0);
			
			// The mapped format is offered only under Mono and carries the same VNC description as
			// Format16bppRgb555.
			if (VNCViewerControl.runningUnderMono) 
			{
				supportedPixelFormats[ViewerPixelFormat.Format16bppRgb555Mapped] =    new VNCPixelFormat(16, 16, isBigEndian, true, 31, 31, 31, 10, 5, 0);
			}

			ViewerPixelFormat bitmapPixelFormat;
			Bitmap bitmap;
			BitmapData bitmapData;

			// Each candidate is tried in order by creating and locking a 1x1 bitmap; a failure
			// removes it from the table, and the first success sets the default.
			foreach (ViewerPixelFormat testPixelFormat in (VNCViewerControl.runningUnderMono) ?
				new ViewerPixelFormat[] {
					ViewerPixelFormat.Format16bppRgb565,
				  	ViewerPixelFormat.Format16bppRgb555,
					ViewerPixelFormat.Format16bppRgb555Mapped,
					ViewerPixelFormat.Format8bppIndexed,
					ViewerPixelFormat.Format8bppRgb111,
				} :
				new ViewerPixelFormat[] {
					ViewerPixelFormat.Format16bppRgb565,
				  	ViewerPixelFormat.Format16bppRgb555,
					ViewerPixelFormat.Format8bppIndexed,
					ViewerPixelFormat.Format8bppRgb111,
				})
			{
				bitmapPixelFormat = testPixelFormat;
				// Rgb111 is stored in an 8-bit indexed bitmap and the mapped format in a 32-bit
				// one, so those are the formats probed.
				if (testPixelFormat == ViewerPixelFormat.Format8bppRgb111)
				{
					bitmapPixelFormat = ViewerPixelFormat.Format8bppIndexed;
				}
				if (testPixelFormat == ViewerPixelFormat.Format16bppRgb555Mapped)
				{
					bitmapPixelFormat = ViewerPixelFormat.Format32bppRgb;
				}
				try
				{
					using (bitmap = new Bitmap(1, 1, (PixelFormat)bitmapPixelFormat))
					{
						bitmapData = bitmap.LockBits(new Rectangle(0, 0, 1, 1), ImageLockMode.WriteOnly, (PixelFormat)bitmapPixelFormat);
						bitmap.UnlockBits(bitmapData);
					}
					// The default holds the probed bitmap format. Example: if both 16-bit formats
					// fail under Mono but the mapped one works, the default becomes Format32bppRgb
					// here and is turned into the mapped format below.
					if (defaultPixelFormat == ViewerPixelFormat.Undefined)
						defaultPixelFormat = bitmapPixelFormat;
				}
				catch
				{
					supportedPixelFormats.Remove(testPixelFormat);
				}
			}

			if (defaultPixelFormat == ViewerPixelFormat.Format32bppRgb)
				defaultPixelFormat = ViewerPixelFormat.Format16bppRgb555Mapped;

			// With no format passing, initialising the class fails; callers see this wrapped in a
			// TypeInitializationException on first use.
			if (defaultPixelFormat == ViewerPixelFormat.Undefined)
				throw new NoSupportedPixelFormatsException();
		}

		/// <summary>
		/// Only indexed bitmaps are updated: the first entries, up to the shorter of the colour map
		/// and the palette, are replaced and the rest kept, so 16 colours change entries 0-15 of
		/// 256. The whole desktop is repainted in any case.
		/// </summary>
		internal void colorMapChanged(Color[] colorMap)
		{
			if ((bitmap != null) && ((bitmap.PixelFormat & PixelFormat.Indexed) != 0) && (bitmap.Palette != null))
			{
				ColorPalette palette = bitmap.Palette;
				Array.Copy(colorMap, palette.Entries, Math.Min(colorMap.Length, palette.Entries.Length));
				bitmap.Palette = palette;

				// The rotated copy has its own palette, so it is given the same one.
				if(rotatedBitmap != null) {
					rotatedBitmap.Palette = palette;
				}

			}
			control.InvalidateServerDesktop();
		}

		/// <summary>
		/// Writes raw server pixels, row by row from the top-left, into a rectangle given in server
		/// coordinates. With a rotated copy the rectangle is mapped to rotated coordinates and each
		/// source point is mapped through PixelBufferPixelBox.Rotate within the rectangle's own
		/// bounds.
		/// </summary>
		internal unsafe void imageRectangle(Rectangle rectangle, byte[] pixelData)
		{
			Rectangle originalRect = rectangle;
			// The product is computed as long so a huge rectangle cannot overflow int and pass the
			// check; 30x40 at 2 bytes needs at least 2400 bytes.
			if ((long)originalRect.Width * originalRect.Height * bytesPerPixel > pixelData.Length)
				throw new ArgumentException("Pixel data is shorter than the rectangle requires.", "pixelData");
			Bitmap targetBitmap = this.bitmap;
			if (this.rotatedBitmap != null) {
				targetBitmap = this.rotatedBitmap;
				rectangle = PixelBufferPixelBox.Rotate(originalRect, PixelBufferPixelBox.serverDesktopBounds);
			}
			
			int destBytesPerPixel = 0;
			// Expansion applies only when the shared format is the mapped one and the bitmap
			// really stores 32 bits.
			if (currentPixelFormat == ViewerPixelFormat.Format16bppRgb555Mapped && targetBitmap.PixelFormat == PixelFormat.Format32bppRgb)
				destBytesPerPixel = 4;
			else
				destBytesPerPixel = bytesPerPixel;

			BitmapData bitmapData;
			byte* destPixels = LockBits(targetBitmap, rectangle, ImageLockMode.WriteOnly, out bitmapData);
			int i = 0;
				
			fixed (byte* pSource = &pixelData[0]) 
			{
				Rectangle sourceBounds = new Rectangle(0, 0, originalRect.Width, originalRect.Height);
				for(int y = 0; y < originalRect.Height; y++) 
				{							
					for(int x = 0; x < originalRect.Width; x++) 
					{						
						Point p = PixelBufferPixelBox.Rotate(new Point(x, y), sourceBounds);
						// Dividing the stride by the bytes per pixel gives pixels per row.
						// Example: stride 40 at 4 bytes gives 10 per row, so point (3, 2) is pixel
						// 23, starting at byte 92.
						int rotatedDestStart = (p.Y * (bitmapData.Stride / destBytesPerPixel)) + (p.X); 
							
						// Check if what you are converting is 16bits per pixel
						if (destBytesPerPixel > bytesPerPixel)
						{
							int currentByte = rotatedDestStart * destBytesPerPixel;
							
							// Convert the 16 bits from pSource (Little Endian) to uint 32 with alpha
							ushort aux16 = (ushort)(pSource[i] | pSource[i + 1] << 8);
							uint rgb32 = convertRGB16to32(aux16);
							
							// Bytes are taken from the top of rgb32 down, so memory holds blue,
							// green, red, 0, the byte order of a 32bppRgb pixel.
							destPixels[currentByte] = (byte)((rgb32 & 0xFF000000) >> 24);
							destPixels[++currentByte] = (byte)((rgb32 & 0x00FF0000) >> 16);
							destPixels[++currentByte] = (byte)((rgb32 & 0x0000FF00) >> 8);
							destPixels[++currentByte] = (byte)(rgb32 & 0x000000FF);
							
							i += 2;
						}
						else 
						{
							for(int j = 0; j < bytesPerPixel; j++) {
								//	index of the position inside the destPixels array 
								int destPos = rotatedDestStart * bytesPerPixel + j;
								destPixels[destPos] = pSource[i++];		
							}
						}
						
					}
				}
			}
			targetBitmap.UnlockBits(bitmapData);
			// The repaint request uses the server-coordinate rectangle even when the rotated copy
			// was written.
			control.InvalidateServerDesktop(originalRect);
		}


		/// <summary>
		/// Copies an area from source to destination within one bitmap, the rotated copy when one
		/// exists. Every row is read into a temporary buffer before any is written, so overlapping
		/// areas, such as a scroll by a few rows, copy correctly.
		/// </summary>
		internal unsafe void copyRectangle(Rectangle destination, Point source)
		{
			Rectangle sourceRect = new Rectangle(source, destination.Size);
			
			Bitmap sourceBitmap = bitmap;
			Bitmap destinationBitmap = bitmap;
			
			Rectangle destRot = destination;
			Rectangle sourceRot = sourceRect;
			
			//	This check is necessary to know which bitmap is rotated
			if (rotatedBitmap != null) 
			{
				sourceBitmap = rotatedBitmap;
				destinationBitmap = rotatedBitmap;

				destRot = PixelBufferPixelBox.Rotate(destRot,PixelBufferPixelBox.serverDesktopBounds);
				sourceRot = PixelBufferPixelBox.Rotate(sourceRot, PixelBufferPixelBox.serverDesktopBounds);

			}

			int destBytesPerPixel = 0;
			if (currentPixelFormat == ViewerPixelFormat.Format16bppRgb555Mapped && sourceBitmap.PixelFormat == PixelFormat.Format32bppRgb)
				destBytesPerPixel = 4;
			else
				destBytesPerPixel = bytesPerPixel;

			//	We need to read a row for the destination rectangle
			int rowBytes = destRot.Width * bytesPerPixel;

			//	and rewrite that row with indexes greather than byte
			if (destBytesPerPixel > bytesPerPixel)
				rowBytes = destRot.Width * destBytesPerPixel;

			// Rows count stored bytes: with the mapped format a 10-pixel-wide area gives 40 bytes
			// a row, otherwise width times bytesPerPixel.
			byte[] pixelBuffer = new byte[destRot.Height * rowBytes];
			int indexBuffer = 0;

			BitmapData sourceData;
			byte* sourcePixels = LockBits(sourceBitmap, new Rectangle(sourceRot.Location, destRot.Size),
					ImageLockMode.ReadOnly, out sourceData);
			fixed (byte* pixelBufferPointer = &pixelBuffer[0])
			{
				for (int y = 0; y< destRot.Height; ++y)
				{
					for(int x = 0; x < rowBytes; ++x)
					{
						pixelBufferPointer[indexBuffer++] = sourcePixels[x];
					}
					// The source pointer steps by the bitmap's stride, while the buffer is packed
					// with no row padding.
					sourcePixels += sourceData.Stride;
				}
			}
			sourceBitmap.UnlockBits(sourceData);

			BitmapData destinationData;
			byte* destinationPixels = LockBits(destinationBitmap, destRot,
					ImageLockMode.WriteOnly, out destinationData);
			indexBuffer = 0;
			fixed (byte* rectPointer = &pixelBuffer[0])
			{
				for (int y = 0; y< destRot.Height; ++y)
				{
					for(int x = 0; x < rowBytes; ++x)
					{
						destinationPixels[x] = rectPointer[indexBuffer++];
					}
					destinationPixels += destinationData.Stride;
				}			
			}
			destinationBitmap.UnlockBits(destinationData);
			// The repaint request is made in server coordinates, so with the unrotated destination.
			control.InvalidateServerDesktop(destination);
		}


		// libgdiplus (Mono) also copies a locked part of a bitmap into the bitmap's top-left corner
		// when it is unlocked, so there the whole bitmap is locked and the pointer moved to the part.
		static unsafe byte* LockBits(Bitmap bitmap, Rectangle rectangle, ImageLockMode mode, out BitmapData data)
		{
			// Returns a pointer to the rectangle's top-left byte; callers step rows with
			// data.Stride and must use this pointer rather than data.Scan0, which on Mono points
			// at the bitmap's origin.
			if (!VNCViewerControl.runningUnderMono)
			{
				data = bitmap.LockBits(rectangle, mode, bitmap.PixelFormat);
				return (byte*)data.Scan0;
			}
			data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), mode, bitmap.PixelFormat);
			// Example: stride 400 at 32 bits with the rectangle at (5, 2) gives an offset of 2 x
			// 400 + 5 x 4 = 820 bytes.
			return (byte*)data.Scan0 + rectangle.Y * data.Stride + rectangle.X * Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
		}


		/// <summary>
		/// Fills a server-coordinate rectangle with one pixel value, repeating its first
		/// bytesPerPixel bytes across each row.
		/// </summary>
		internal unsafe void fillRectangle(Rectangle rectangle, byte[] pixel)
		{
			Rectangle originalRect = rectangle;
			if (pixel.Length < bytesPerPixel)
				throw new ArgumentException("Pixel value is shorter than one pixel.", "pixel");
			Bitmap targetBitmap = bitmap;
			if (rotatedBitmap != null) 
			{
				targetBitmap = rotatedBitmap;
				rectangle = PixelBufferPixelBox.Rotate(originalRect, PixelBufferPixelBox.serverDesktopBounds);
			}
			
			int destBytesPerPixel = 0;
			int destRectWidthBytes= 0;
			if (currentPixelFormat == ViewerPixelFormat.Format16bppRgb555Mapped && targetBitmap.PixelFormat == PixelFormat.Format32bppRgb)
				destBytesPerPixel = 4;
			else
				destBytesPerPixel = bytesPerPixel;

			// Row length of the rotated rectangle in stored bytes, used only when 16-bit values
			// are expanded.
			destRectWidthBytes = rectangle.Width * destBytesPerPixel;

			BitmapData destinationData;
			byte *destPixels = LockBits(targetBitmap, rectangle, ImageLockMode.WriteOnly, out destinationData);

			//	Need to diferenciate between rotated and not rotated rectangle in pixels to write
			int rectWidthBytes = rectangle.Width * bytesPerPixel;
				
			fixed(byte* pixelPattern = &pixel[0]) 
			{
				for(int y = 0; y < rectangle.Height; ++y) {
					// Restarting the pattern each row keeps every row starting on a pixel
					// boundary.
					int patternIndex = 0;
					if (destBytesPerPixel > bytesPerPixel)
					{
						// The index moves by four each pass, three increments inside and one in
						// the loop header, writing one expanded pixel per pass; width 3 gives 12
						// bytes and three passes.
						for(int x = 0; x < destRectWidthBytes; ++x) 
						{ 
							// Convert the 16 bits from pSource (Little Endian) to uint 32 with alpha
							ushort aux16 = (ushort)(pixelPattern[patternIndex] | pixelPattern[patternIndex + 1] << 8);
							uint rgb32 = convertRGB16to32(aux16);
							destPixels[x] = (byte)((rgb32 & 0xFF000000) >> 24);
							destPixels[++x] = (byte)((rgb32 & 0x00FF0000) >> 16);
							destPixels[++x] = (byte)((rgb32 & 0x0000FF00) >> 8);
							destPixels[++x] = (byte)(rgb32 & 0x000000FF);
							
							patternIndex += 2;
							// With 2 source bytes per pixel the pattern index returns to 0 after
							// each pixel, so every pixel gets the same colour.
							if (patternIndex == bytesPerPixel)
								patternIndex = 0;
						}
					}
					else 
					{	
						// Example: a 16-bit pixel over width 3 writes 6 bytes from pattern bytes
						// 0, 1, 0, 1, 0, 1.
						for (int x = 0; x < rectWidthBytes; ++x)
						{
							destPixels[x] = pixelPattern[patternIndex];
							if(++patternIndex == bytesPerPixel)
							{patternIndex = 0;}
						}
					}
					destPixels += destinationData.Stride;
				}
			}
			
			targetBitmap.UnlockBits(destinationData);
			control.InvalidateServerDesktop(originalRect);
		}
		
	}
}
