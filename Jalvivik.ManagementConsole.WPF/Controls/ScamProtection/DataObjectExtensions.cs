/*
 * Extracts WPF bitmaps from drag-and-drop or clipboard data objects in two ways: from a raw pixel
 * block stored under the "DragImageBits" format, and from an encoded image stream under a
 * caller-named format. Each public extension checks its inputs, pulls the payload out as a Stream
 * and passes it to a private overload that decodes it. Both decoders catch every exception and
 * return null, so callers get either a frozen bitmap or null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Reflection.Emit;
using System.IO;
namespace Jalvivik.ManagementConsole.WPF.Controls.ScamProtection
{
    public static class DataObjectExtensions
    {
        private const string DragImageBitsFormat = "DragImageBits";

        public static BitmapSource GetDragImageBitsBitmap(this IDataObject data)
        {
            if (data == null)
                return null;

            if (!data.GetDataPresent(DragImageBitsFormat, false))
                return null;

            Stream stream = data.GetData(DragImageBitsFormat, false) as Stream;
            if (stream == null)
                return null;

            return GetDragImageBitsBitmap(stream);
        }
        private static BitmapSource GetDragImageBitsBitmap(Stream stream)
        {
            if (stream == null)
                return null;

            try
            {
                // Rewinds so a stream that was already read still yields its header; a
                // non-seekable stream is read from wherever it stands.
                if (stream.CanSeek)
                    stream.Position = 0;

                // Disposing the reader also closes the stream taken from the data object.
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    int width = reader.ReadInt32();
                    int height = reader.ReadInt32();
                    // Four more 32-bit header values follow the size and are read only to skip
                    // past them to the pixel rows.
                    reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt32();

                    if (width <= 0 || height <= 0)
                        return null;

                    // With both sides capped at 4096, the buffer is at most 4096 * 4 * 4096 bytes
                    // (64 MiB), so stride * height cannot overflow an int.
                    const int maxDimension = 4096;
                    if (width > maxDimension || height > maxDimension)
                        return null;

                    // Four bytes per pixel to match Bgra32; for example, width 100 gives a
                    // 400-byte row.
                    int stride = width * 4;
                    byte[] pixels = new byte[stride * height];

                    // GDI formatındaki pixel'lar alttan üste gider
                    for (int y = height - 1; y >= 0; y--)
                    {
                        int yOffset = y * stride;

                        // The first row in the stream lands at offset (height - 1) * stride, which
                        // gives the top-down order BitmapSource.Create expects; a short read
                        // returns null.
                        if (!ReadExact(reader, pixels, yOffset, stride))
                            return null;
                    }

                    BitmapSource bitmap = BitmapSource.Create(
                        width,
                        height,
                        96,
                        96,
                        System.Windows.Media.PixelFormats.Bgra32,
                        null,
                        pixels,
                        stride);

                    // Freezing lets the bitmap be used from threads other than the one that built
                    // it.
                    if (bitmap.CanFreeze)
                        bitmap.Freeze();

                    return bitmap;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only after exactly count bytes have filled buffer from offset; Read may
        /// deliver fewer bytes per call, and a zero return means the stream ended first.
        /// </summary>
        private static bool ReadExact(BinaryReader reader, byte[] buffer, int offset, int count)
        {
            int read = 0;

            while (read < count)
            {
                int r = reader.Read(buffer, offset + read, count - read);
                if (r == 0)
                    return false;

                read += r;
            }

            return true;
        }

        /// <summary>
        /// There is no GetDataPresent check here; anything that does not come back as a Stream
        /// yields null.
        /// </summary>
        public static BitmapSource GetBitmapFromStream(this IDataObject data, string format)
        {
            if (data == null || string.IsNullOrEmpty(format))
                return null;

            Stream stream = data.GetData(format, false) as Stream;
            if (stream == null)
                return null;

            return GetBitmapFromStream(stream);
        }
        private static BitmapSource GetBitmapFromStream(Stream stream)
        {
            if (stream == null)
                return null;

            try
            {
                Stream source = stream;
                MemoryStream copied = null;

                try
                {
                    // A non-seekable stream is copied into memory first, so the decoder gets a
                    // seekable source starting at position zero.
                    if (stream.CanSeek)
                    {
                        stream.Position = 0;
                    }
                    else
                    {
                        copied = new MemoryStream();
                        stream.CopyTo(copied);
                        copied.Position = 0;
                        source = copied;
                    }

                    // OnLoad makes the decoder read all image data now, which is why the temporary
                    // copy can be disposed in the finally block while the bitmap stays usable.
                    BitmapDecoder decoder = BitmapDecoder.Create(
                        source,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);

                    if (decoder.Frames.Count == 0)
                        return null;

                    // Only the first frame is returned, such as the first image of a multi-frame
                    // GIF or TIFF.
                    BitmapSource bitmap = decoder.Frames[0];

                    if (bitmap.CanFreeze)
                        bitmap.Freeze();

                    return bitmap;
                }
                finally
                {
                    if (copied != null)
                        copied.Dispose();
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
