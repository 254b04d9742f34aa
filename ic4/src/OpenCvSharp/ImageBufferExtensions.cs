using System;
using OpenCvSharp;

namespace ic4.OpenCvSharp
{
    public static class ImageBufferExtensions
    {
        /// <summary>
        /// Returns a Mat header over the buffer's memory; nothing is copied. The Mat does not keep
        /// the buffer alive: dispose it (or stop using it) before the buffer is disposed.
        /// </summary>
        public static Mat CreateOpenCvWrap(this ImageBuffer buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            ImageType imageType = buffer.ImageType;
            MatType matType;
            switch (imageType.PixelFormat)
            {
                case PixelFormat.Mono8: matType = MatType.CV_8UC1; break;
                case PixelFormat.Mono16: matType = MatType.CV_16UC1; break;
                case PixelFormat.BGR8: matType = MatType.CV_8UC3; break;
                case PixelFormat.BGRa8: matType = MatType.CV_8UC4; break;
                default:
                    throw new NotSupportedException($"Pixel format {imageType.PixelFormat} cannot be wrapped in an OpenCV Mat");
            }

            return Mat.FromPixelData(imageType.Height, imageType.Width, matType, buffer.Ptr, buffer.Pitch);
        }
    }
}
