/*
 * Wraps a native video writer, created for the chosen codec by casting VideoWriterType to the
 * native type, so both enums must keep matching values. BeginFile, AddFrame, AddFrameCopy and
 * FinishFile check their arguments for null and forward to native calls. Each native failure is
 * raised through ThrowLastError. The writer's settings are reached through PropertyMap.
 */
using ic4.Internal;
using System;

namespace ic4
{
    public enum VideoWriterType
    {
        // ReSharper disable once InconsistentNaming
        MP4_H264 = 0,

        // ReSharper disable once InconsistentNaming
        MP4_H265 = 1,
    }

	public class VideoWriter : HandleObject
	{
		public VideoWriter(VideoWriterType type)
			: base(NativeInterface.VideowriterUnref)
		{
			if (!NativeInterface.VideowriterCreate((NativeInterface.IC4_VIDEO_WRITER_TYPE)type, out var handle))
			{
				IC4Exception.ThrowLastError();
			}
			SetHandle(handle);
		}

		public void BeginFile(string fileName, ImageType imageType, double frameRate)
		{
			if (fileName == null)
			{
				throw new ArgumentNullException(nameof(fileName));
			}
			if (imageType == null)
			{
				throw new ArgumentNullException(nameof(imageType));
			}

			// The managed image type is converted to its native struct, which the native call
			// receives by reference.
			var nativeImageType = imageType.ToNative();

			if (!NativeInterface.VideowriterBeginFileX(Handle, fileName, ref nativeImageType, frameRate))
			{
				IC4Exception.ThrowLastError();
			}

		}

		public void FinishFile()
		{
			if (!NativeInterface.VideowriterFinishFile(Handle))
			{
				IC4Exception.ThrowLastError();
			}
		}

		/// <summary>
		/// AddFrame and AddFrameCopy differ only in which native function receives the buffer
		/// handle.
		/// </summary>
		public void AddFrame(ImageBuffer buffer)
		{
			if (buffer == null)
			{
				throw new ArgumentNullException(nameof(buffer));
			}

			if (!NativeInterface.VideowriterAddFrame(Handle, buffer.Handle))
			{
				IC4Exception.ThrowLastError();
			}
		}

		public void AddFrameCopy(ImageBuffer buffer)
		{
			if (buffer == null)
			{
				throw new ArgumentNullException(nameof(buffer));
			}

			if (!NativeInterface.VideowriterAddFrameCopy(Handle, buffer.Handle))
			{
				IC4Exception.ThrowLastError();
			}
		}

		/// <summary>
		/// Each read wraps a freshly obtained native handle in a new PropertyMap object.
		/// </summary>
		public PropertyMap PropertyMap
		{
			get
			{
				if (!NativeInterface.VideowriterGetPropertyMap(Handle, out var propertyMapHandle))
				{
					IC4Exception.ThrowLastError();
				}

				return new PropertyMap(propertyMapHandle);
			}
		}
	}
}
