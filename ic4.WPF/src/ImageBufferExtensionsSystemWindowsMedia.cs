/*
 * Converts ic4 image buffers into WPF imaging types. The extension methods either copy a buffer
 * into an existing WriteableBitmap, create an empty WriteableBitmap whose format suits a buffer,
 * or produce a standalone BitmapSource. CreateBitmapSourceCopy uses a direct byte copy for four
 * formats that WPF can hold unchanged. For other formats it creates a compatible WriteableBitmap
 * and fills it through CopyTo, where the library's CopyFrom converts the pixels. Two private maps
 * work in opposite directions: TranslatePixelFormat maps a WPF destination format to ic4, and
 * SelectMatchingFormat maps an ic4 source format to WPF.
 */
using ic4.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ic4
{
    public static class ImageBufferExtensionsSystemWindowsMedia
    {

        /// <summary>
        /// Gives the ic4 format that describes a bitmap's back buffer. Only four WPF formats are
        /// recognized. Any other format yields null, and CopyTo then throws NotSupportedException.
        /// </summary>
        private static PixelFormat? TranslatePixelFormat(System.Windows.Media.PixelFormat fmt)
        {
            // Test for PixelFormats
            if (fmt == PixelFormats.Bgr24)
                return PixelFormat.BGR8;

            if (fmt == PixelFormats.Bgra32)
                return PixelFormat.BGRa8;

            if (fmt == PixelFormats.Gray8)
                return PixelFormat.Mono8;

            if (fmt == PixelFormats.Gray16)
                return PixelFormat.Mono16;

            return null;
        }

        /// <summary>
        /// Copy the entire contents of this image into the destination WriteableBitmap.
        /// 
        /// The destination bitmap must have exactly the same width and height as this image,
        /// and be of a compatible PixelFormat
        /// </summary>
        /// <param name="bmp">Destination WritableBitmap</param>
        public static void CopyTo(this ImageBuffer buffer, WriteableBitmap bmp)
        {
            if (buffer is null)
                throw new ArgumentNullException(nameof(buffer));
            if (bmp is null)
                throw new ArgumentNullException(nameof(bmp));

            int w = buffer.ImageType.Width;
            int h = buffer.ImageType.Height;
            // Sizes must match exactly, because no cropping or scaling is done. For example, a
            // 640x480 buffer copied into a 640x481 bitmap throws.
            if (buffer.ImageType.Width != bmp.PixelWidth)
            {
                throw new ArgumentException($"The destination bitmap's pixel width {bmp.PixelWidth} does not match this image buffer's width ({w})", nameof(bmp));
            }
            if (buffer.ImageType.Height != bmp.PixelHeight)
            {
                throw new ArgumentException($"The destination bitmap's pixel height {bmp.PixelHeight} does not match this image buffer's height ({h})", nameof(bmp));
            }

            // The bitmap's format, not the source buffer's, decides the format of the wrapper
            // built below. Any pixel conversion therefore happens in CopyFrom.
            var fmt = TranslatePixelFormat(bmp.Format);
            if (!fmt.HasValue)
            {
                throw new NotSupportedException($"The destination bitmap's format {bmp.Format} is not supported");
            }

            var imageType = new ImageType(0, 0, 0)
            {
                PixelFormat = fmt.Value,
                Width = w,
                Height = h,
            };

            // Lock makes BackBuffer writable for the copy. The finally block runs Unlock even when
            // FromMemory or CopyFrom throws, so the bitmap is not left locked.
            bmp.Lock();
            try
            {
                // Wraps the bitmap's back buffer as an ImageBuffer so CopyFrom can write into it
                // directly. The size is computed in ulong so that stride times height cannot
                // overflow int. For example, stride 7680 and height 1080 give 8,294,400 bytes.
                var buf = ImageBuffer.FromMemory(bmp.BackBuffer,
                    (ulong)bmp.BackBufferStride * (ulong)h,
                    bmp.BackBufferStride,
                    imageType,
                    null
                    );
                // The wrapper is disposed before Unlock, so it is not used after the back buffer
                // is released.
                using (buf)
                {
                    // Converts from the source buffer's format into the bitmap's format, using the
                    // ScaleContrast option.
                    buf.CopyFrom(buffer, ImageBuffer.CopyOptions.ScaleContrast);
                }

                // Marks the whole image dirty so that WPF redraws all of it after Unlock.
                var updateRect = new Int32Rect(0, 0, w, h);
                bmp.AddDirtyRect(updateRect);
            }
            finally
            {
                bmp.Unlock();
            }
        }

        /// <summary>
        /// Try to determine a matching .NET PixelFormat for the given IC4 PixelFormat.
        /// 
        /// Most PixelFormats have a 1:1 correspondence, however the "Mono*" formats
        /// are simply *Gray*
        /// </summary>
        private static System.Windows.Media.PixelFormat? SelectMatchingFormat(PixelFormat fmt)
        {
            // Picks the WPF format a new bitmap should use. Any format that this switch does not
            // list returns null.
            switch (fmt)
            {
                // Formats with 1:1 match
                case PixelFormat.BGR8:
                    return PixelFormats.Bgr24;
                case PixelFormat.BGRa8:
                    return PixelFormats.Bgra32;

                // Formats named Mono (gray)
                case PixelFormat.Mono8:
                    return PixelFormats.Gray8;
                case PixelFormat.Mono10p:
                case PixelFormat.Mono12Packed:
                case PixelFormat.Mono12p:
                case PixelFormat.Mono16:
                    // Gray16 stores 16 bits per pixel, so 10-bit and 12-bit mono values fit after
                    // CopyFrom unpacks them.
                    return PixelFormats.Gray16;

                // Families of formats with complex bit structures
                case PixelFormat.BayerGR8:
                case PixelFormat.BayerRG8:
                case PixelFormat.BayerGB8:
                case PixelFormat.BayerBG8:
                case PixelFormat.BayerBG10p:
                case PixelFormat.BayerGB10p:
                case PixelFormat.BayerGR10p:
                case PixelFormat.BayerRG10p:
                case PixelFormat.BayerGR12Packed:
                case PixelFormat.BayerRG12Packed:
                case PixelFormat.BayerGB12Packed:
                case PixelFormat.BayerBG12Packed:
                case PixelFormat.BayerBG12p:
                case PixelFormat.BayerGB12p:
                case PixelFormat.BayerGR12p:
                case PixelFormat.BayerRG12p:
                case PixelFormat.BayerGR16:
                case PixelFormat.BayerRG16:
                case PixelFormat.BayerGB16:
                case PixelFormat.BayerBG16:
                case PixelFormat.YCbCr411_8_CbYYCrYY:
                case PixelFormat.YCbCr411_8:
                case PixelFormat.YUV422_8:
                case PixelFormat.YCbCr422_8:
                case PixelFormat.BGRa16:
                    // These formats have no WPF equivalent. They get 8-bit BGRA, which CopyTo
                    // fills by converting, so BGRa16 drops to 8 bits per channel.
                    return PixelFormats.Bgra32;
            }

            // Anything else is problematic
            return null;
        }

        /// <summary>
        /// Create a WriteableBitmap that is compatible with the current buffer
        /// </summary>
        /// <param name="dpiY">vertical resolution that the WriteableBitmap should record</param>
        /// <param name="dpiX">horizontal resolution that the WriteableBitmap should record</param>
        public static WriteableBitmap CreateCompatibleWritableBitmap(this ImageBuffer buffer, double dpiX = 96, double dpiY = 96)
        {

            if (buffer is null)
                throw new ArgumentNullException(nameof(buffer));

            // The bitmap is only allocated here, not filled. A caller must follow with CopyTo, as
            // CreateBitmapSourceCopy does.
            var destFormatNullable = SelectMatchingFormat(buffer.ImageType.PixelFormat);
            if (!destFormatNullable.HasValue)
            {
                throw new NotSupportedException($"There is no known WritableBitmap format to convert this image buffer's PixelFormat {buffer.ImageType.PixelFormat} into");
            }

            return new WriteableBitmap(
                buffer.ImageType.Width,
                buffer.ImageType.Height,
                dpiX,
                dpiY,
                destFormatNullable.Value,
                null
            );
        }

        /// <summary>
        /// These are exactly the formats whose byte layout equals the WPF format
        /// SelectMatchingFormat returns for them, so the bytes can be used without conversion.
        /// </summary>
        private static Boolean IsDirectCopySupported(ImageBuffer buffer)
        {
            switch (buffer.ImageType.PixelFormat)
            {
                case PixelFormat.Mono8:
                case PixelFormat.Mono16:
                case PixelFormat.BGR8:
                case PixelFormat.BGRa8:
                    return true;
            }

            return false;

        }

        /// <summary>
        /// Attempt to copy the entire buffer contents directly to the destination format
        /// </summary>
        private static BitmapSource CreateBitmapSourceCopyDirect(ImageBuffer buffer, double dpiX = 96, double dpiY = 96)
        {
            // Every format admitted by IsDirectCopySupported has a mapping, so this check only
            // guards the nullable.
            var destFormatNullable = SelectMatchingFormat(buffer.ImageType.PixelFormat);
            if (!destFormatNullable.HasValue)
            {
                // Can't happen
                throw new NotImplementedException($"Failed to determine the destination format for direct copy from {buffer.ImageType.PixelFormat}");
            }

            // nothing cares about extremely wide and tall images... no..
            if (buffer.BufferSize > Int32.MaxValue)
            {
                // BitmapSource.Create takes the buffer size as int, so a larger buffer is rejected
                // instead of being truncated by the cast below.
                throw new OverflowException($"BufferSize {buffer.BufferSize} would overflow Int32");
            }

            // The stride is also passed as int. Pitch is checked against both int bounds before
            // the cast.
            if (buffer.Pitch > Int32.MaxValue)
            {
                throw new OverflowException($"Pitch {buffer.Pitch} would overflow Int32");
            }
            if (buffer.Pitch < Int32.MinValue)
            {
                throw new OverflowException($"Pitch {buffer.Pitch} would overflow Int32");
            }

            int bufferSizeInt = (int)buffer.BufferSize;
            int pitch = (int)buffer.Pitch;

            // Builds a new BitmapSource from the bytes at buffer.Ptr, using the buffer's own pitch
            // and size.
            return BitmapSource.Create(
                buffer.ImageType.Width,
                buffer.ImageType.Height,
                dpiX,
                dpiY,
                destFormatNullable.Value,
                null,
                buffer.Ptr,
                bufferSizeInt,
                pitch
                );

        }

        /// <summary>
        /// Produces a BitmapSource holding the buffer's pixels. It chooses a direct byte copy or
        /// conversion through a WriteableBitmap depending on the pixel format.
        /// </summary>
        public static BitmapSource CreateBitmapSourceCopy(this ImageBuffer buffer, double dpiX = 96, double dpiY = 96)
        {
            if (buffer is null)
                throw new ArgumentNullException(nameof(buffer));

            // A format outside both the direct list and SelectMatchingFormat makes
            // CreateCompatibleWritableBitmap throw NotSupportedException.
            if (IsDirectCopySupported(buffer))
            {
                return CreateBitmapSourceCopyDirect(buffer, dpiX, dpiY);
            }
            else
            {
                // General path: convert via intermediate buffer
                var wb = buffer.CreateCompatibleWritableBitmap(dpiX, dpiY);
                // Each format SelectMatchingFormat can return (Bgr24, Bgra32, Gray8, Gray16) is
                // one that TranslatePixelFormat accepts. CopyTo's format check therefore passes
                // for any bitmap created here.
                buffer.CopyTo(wb);
                // A WriteableBitmap is a BitmapSource, so the converted bitmap is returned as it
                // is.
                return wb;
            }

        }

    }
}
