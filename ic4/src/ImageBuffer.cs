/*
 * Wraps a native image buffer handle released through ImagebufferUnref and exposes its type,
 * memory pointer, pitch and size, each read from the native side on access. SaveAsBitmap and
 * CopyFrom forward to native calls and throw through IC4Exception.ThrowLastError on failure.
 * FromMemory ties the release of caller-owned memory to a delegate that stays reachable until the
 * native side calls it.
 */
using System;
using System.Runtime.InteropServices;

namespace ic4
{
    /// <summary>
    /// An image in memory owned by the native library; disposing releases this reference.
    /// </summary>
    public class ImageBuffer : HandleObject
    {
        [Flags]
        public enum CopyOptions
        {
            /// <summary>
            /// Values combine with |; CopyFrom casts the set to uint for the native flags, and
            /// default(CopyOptions) is 0, meaning no option.
            /// </summary>
            ScaleContrast = 1,
        }

        internal ImageBuffer(IntPtr handle)
            : base(handle, NativeInterface.ImagebufferUnref)
        {
        }

        /// <summary>
        /// Every get makes a new native query and a new ImageType, so a caller reading several
        /// fields should keep one result.
        /// </summary>
        public ImageType ImageType
        {
            get
            {
                var nativeImageType = new NativeInterface.IC4_IMAGE_TYPE();
                if (!NativeInterface.ImagebufferGetImageType(Handle, ref nativeImageType))
                {
                    IC4Exception.ThrowLastError();
                }
                return ImageType.FromNative(nativeImageType);
            }
        }

        /// <summary>
        /// Ptr, Pitch and BufferSize have no success flag and do not throw here; Pitch is the byte
        /// step between row starts that SixPanelView.ToBitmap adds per row.
        /// </summary>
        public IntPtr Ptr => NativeInterface.ImagebufferGetPtr(Handle);

        public Int64 Pitch => NativeInterface.ImagebufferGetPitch(Handle);

        public UInt64 BufferSize => NativeInterface.ImagebufferGetBufferSize(Handle);

        public void SaveAsBitmap(string path, bool storeBayerRawDataAsMonochrome = false)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            if (!NativeInterface.ImagebufferSaveAsBmpX(Handle, path, storeBayerRawDataAsMonochrome))
            {
                IC4Exception.ThrowLastError();
            }
        }

        public void CopyFrom(ImageBuffer source, CopyOptions options = default)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            if (!NativeInterface.ImagebufferCopy(source.Handle, Handle, (uint)options))
            {
                IC4Exception.ThrowLastError();
            }
        }

        /// <summary>
        /// Wraps memory the caller owns without copying it; release runs once the native side
        /// drops its last reference. The callback pins itself until then.
        /// </summary>
        public static ImageBuffer FromMemory(IntPtr data, UInt64 bufferSize, Int64 pitch, ImageType imageType, Action release)
        {
            if (imageType == null)
            {
                throw new ArgumentNullException(nameof(imageType));
            }
            var nativeImageType = imageType.ToNative();
            // self is declared before the lambda so the lambda captures the variable and sees the
            // handle assigned after it; the handle keeps onRelease reachable after
            // ImagebufferWrapMemory returns, because the marshaller alone keeps a delegate alive
            // only for the duration of the call.
            GCHandle self = default;
            NativeInterface.ReleaseMemoryDelegate onRelease = (ptr, size, user) =>
            {
                // The handle is freed before release runs, so a release that throws still leaves
                // no handle behind; a null release is allowed.
                self.Free();
                release?.Invoke();
            };
            self = GCHandle.Alloc(onRelease);
            if (!NativeInterface.ImagebufferWrapMemory(out var handle, data, bufferSize, pitch, ref nativeImageType, onRelease, IntPtr.Zero))
            {
                // On failure release is not invoked, so the caller keeps ownership of data;
                // Imx900HdrProcessor.Process disposes its remaining Mats in its catch for this
                // case.
                self.Free();
                IC4Exception.ThrowLastError();
            }
            return new ImageBuffer(handle);
        }
    }
}
