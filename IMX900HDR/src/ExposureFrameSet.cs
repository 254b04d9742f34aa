using System;
using System.Collections.Generic;
using System.Threading;
using ic4;

namespace IMX900_HDR
{
    /// <summary>
    /// The six Mono8 images made from one camera frame, in SixFrameExporter's file order:
    /// EvenRowEvenColumn, EvenRowOddColumn, OddRowEvenColumn, OddRowOddColumn, Average, RAW.
    /// The set owns the images.
    /// </summary>
    public sealed class ExposureFrameSet : IDisposable
    {
        private int _disposed = 0;

        internal ExposureFrameSet(ImageBuffer[] images)
        {
            if (images == null) throw new ArgumentNullException("images");
            if (images.Length != 6) throw new ArgumentException("6枚の画像が必要です。", "images");
            Images = Array.AsReadOnly(images);
        }

        public IReadOnlyList<ImageBuffer> Images { get; private set; }

        public void Dispose()
        {
            // The sink thread and the UI thread hand sets to each other, so a second Dispose from
            // either side must not release the images again.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            foreach (ImageBuffer image in Images)
            {
                image?.Dispose();
            }
        }
    }
}
