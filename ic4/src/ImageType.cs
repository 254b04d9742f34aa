/*
 * Plain mutable holder of pixel format, width and height, converted to and from IC4_IMAGE_TYPE for
 * native calls such as ImagebufferWrapMemory and ImagebufferGetImageType.
 */
using System;

namespace ic4
{
    /// <summary>
    /// Pixel format and size of an image.
    /// </summary>
    public class ImageType
    {
        public PixelFormat PixelFormat { get; set; }

        public Int32 Width { get; set; }

        public Int32 Height { get; set; }

        public ImageType(PixelFormat pixelFormat, Int32 width, Int32 height)
        {
            PixelFormat = pixelFormat;
            Width = width;
            Height = height;
        }

        internal static ImageType FromNative(NativeInterface.IC4_IMAGE_TYPE imageType)
        {
            // The native width and height are unsigned and the pixel format an int; FromNative
            // casts them to Int32 and PixelFormat, and ToNative does the reverse.
            return new ImageType((PixelFormat)imageType.pixel_format, (Int32)imageType.width, (Int32)imageType.height);
        }

        internal NativeInterface.IC4_IMAGE_TYPE ToNative()
        {
            return new NativeInterface.IC4_IMAGE_TYPE
            {
                pixel_format = (int)PixelFormat,
                width = (uint)Width,
                height = (uint)Height,
            };
        }
    }
}
