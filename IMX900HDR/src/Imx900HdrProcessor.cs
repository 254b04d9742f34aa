using System;
using ic4;
using ic4.OpenCvSharp;
using OpenCvSharp;

namespace IMX900_HDR
{
    /// <summary>
    /// Turns one Mono8 camera frame into the six images of an ExposureFrameSet: the four pixel
    /// groups (W/2 x H/2 each), their average and the RAW frame.
    /// </summary>
    /// <remarks>
    /// The constructor and the field initializers must not touch OpenCvSharp: Form1 creates the
    /// processor before WinForms has initialised GTK2, and loading OpenCvSharp's native library
    /// (GTK3) first aborts the process under Mono.
    /// </remarks>
    public sealed class Imx900HdrProcessor : IDisposable
    {
        /// <summary>
        /// Guards _darkFrame: it is set on the sink thread and reset from the UI or sink thread.
        /// </summary>
        private readonly object _darkFrameLock = new object();
        private Mat _darkFrame = null;
        private volatile bool _disposed = false;

        /// <summary>
        /// Called on the sink thread. The returned set does not refer to cameraImage, which the
        /// caller may dispose right away.
        /// </summary>
        public ExposureFrameSet Process(ImageBuffer cameraImage)
        {
            if (_disposed) throw new ObjectDisposedException(GetType().FullName);
            ImageType type = CheckFrame(cameraImage, "cameraImage");

            // Order of SixFrameExporter's files: EE, EO, OE, OO, Average, RAW.
            Mat[] mats = new Mat[6];
            ImageBuffer[] images = new ImageBuffer[6];
            try
            {
                using (Mat camera = cameraImage.CreateOpenCvWrap())
                using (Mat corrected = new Mat())
                {
                    Mat source = camera;
                    lock (_darkFrameLock)
                    {
                        // A dark frame from another frame size cannot apply; it is dropped and
                        // this and later frames are processed without one.
                        if (_darkFrame != null && (_darkFrame.Cols != type.Width || _darkFrame.Rows != type.Height))
                        {
                            _darkFrame.Dispose();
                            _darkFrame = null;
                        }
                        if (_darkFrame != null)
                        {
                            // 8-bit subtraction saturates: a pixel darker than the dark frame gives 0.
                            Cv2.Subtract(camera, _darkFrame, corrected);
                            source = corrected;
                        }
                    }

                    SplitColumns(source, 0, mats, 0);
                    SplitColumns(source, 1, mats, 2);

                    using (Mat sum = new Mat())
                    using (Mat oddSum = new Mat())
                    {
                        Cv2.Add(mats[0], mats[1], sum, null, MatType.CV_16U);
                        Cv2.Add(mats[2], mats[3], oddSum, null, MatType.CV_16U);
                        Cv2.Add(sum, oddSum, sum);
                        // Rounds half up, (sum + 2) / 4 in integers: the 0.125 offset moves every
                        // quarter step off the .5 tie that ConvertTo would round to even.
                        mats[4] = new Mat();
                        sum.ConvertTo(mats[4], MatType.CV_8U, 0.25, 0.125);
                    }

                    // RAW is the frame as delivered, without the dark frame subtracted.
                    mats[5] = camera.Clone();
                }

                for (int i = 0; i < mats.Length; i++)
                {
                    Mat mat = mats[i];
                    // Every Mat here was allocated by OpenCV and is continuous, so Step * Rows
                    // bytes cover it. The buffer disposes the Mat when its last reference goes.
                    images[i] = ImageBuffer.FromMemory(mat.Data, (ulong)(mat.Step() * mat.Rows), mat.Step(),
                        new ImageType(PixelFormat.Mono8, mat.Cols, mat.Rows), mat.Dispose);
                    mats[i] = null;
                }
                return new ExposureFrameSet(images);
            }
            catch
            {
                foreach (ImageBuffer image in images) image?.Dispose();
                foreach (Mat mat in mats) mat?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Called on the sink thread. Keeps a private copy of darkFrame, subtracted from every
        /// following frame of the same size.
        /// </summary>
        public void SetDarkFrame(ImageBuffer darkFrame)
        {
            if (_disposed) throw new ObjectDisposedException(GetType().FullName);
            CheckFrame(darkFrame, "darkFrame");

            Mat copy;
            using (Mat wrap = darkFrame.CreateOpenCvWrap())
            {
                copy = wrap.Clone();
            }

            ReplaceDarkFrame(copy);
        }

        /// <summary>
        /// Called on the UI or the sink thread.
        /// </summary>
        public void ResetDarkFrame()
        {
            ReplaceDarkFrame(null);
        }

        private void ReplaceDarkFrame(Mat darkFrame)
        {
            Mat old;
            lock (_darkFrameLock)
            {
                old = _darkFrame;
                _darkFrame = darkFrame;
            }
            // Only a set dark frame is disposed, so a reset before the first frame does not load
            // OpenCvSharp.
            old?.Dispose();
        }

        public void Dispose()
        {
            _disposed = true;
            ResetDarkFrame();
        }

        private static ImageType CheckFrame(ImageBuffer image, string paramName)
        {
            if (image == null) throw new ArgumentNullException(paramName);
            ImageType type = image.ImageType;
            if (type.PixelFormat != PixelFormat.Mono8)
                throw new NotSupportedException("6画面処理はMono8の画像だけに対応しています (受け取った形式: " + type.PixelFormat + ")。");
            if (type.Width < 2 || type.Height < 2 || type.Width % 2 != 0 || type.Height % 2 != 0)
                throw new ArgumentException("6画面処理には幅と高さが2以上の偶数の画像が必要です (受け取った画像: " +
                    type.Width + "x" + type.Height + ")。", paramName);
            return type;
        }

        /// <summary>
        /// Writes the groups (row, 0) and (row, 1) of frame to mats[index] and mats[index + 1].
        /// </summary>
        private static void SplitColumns(Mat frame, int row, Mat[] mats, int index)
        {
            // A header over rows row, row + 2, ... (step of two rows) that reads each pixel pair
            // of a row as one two-channel pixel: channel 0 holds the even columns, channel 1 the
            // odd ones, and Split copies each channel into a new continuous Mat.
            long step = frame.Step();
            IntPtr first = frame.Data + (int)(row * step);
            using (Mat pairs = Mat.FromPixelData(frame.Rows / 2, frame.Cols / 2, MatType.CV_8UC2, first, step * 2))
            {
                Mat[] columns = Cv2.Split(pairs);
                mats[index] = columns[0];
                mats[index + 1] = columns[1];
            }
        }
    }
}
