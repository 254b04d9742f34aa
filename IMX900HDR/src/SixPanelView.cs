using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ic4;

namespace IMX900_HDR
{
    /// <summary>
    /// Shows the six images of an ExposureFrameSet in a 3 x 2 grid, each scaled to fit its cell
    /// with its aspect ratio kept and captioned.
    /// </summary>
    public class SixPanelView : Control
    {
        private static readonly string[] Captions =
        {
            "Even / Even", "Even / Odd", "Odd / Even", "Odd / Odd", "Average", "RAW"
        };

        private const int Columns = 3;
        private const int Rows = 2;

        private readonly Bitmap[] _bitmaps = new Bitmap[6];
        /// <summary>
        /// The memory each bitmap is made over; a bitmap does not own it.
        /// </summary>
        private readonly IntPtr[] _pixels = new IntPtr[6];

        public SixPanelView()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.Black;
        }

        /// <summary>
        /// Copies the images into bitmaps of this view; the set itself is not kept and may be
        /// disposed as soon as this returns.
        /// </summary>
        public void ShowFrames(ExposureFrameSet frames)
        {
            if (frames == null) throw new ArgumentNullException("frames");
            if (frames.Images.Count != _bitmaps.Length)
                throw new ArgumentException("6枚の画像が必要です。", "frames");

            Bitmap[] copies = new Bitmap[_bitmaps.Length];
            IntPtr[] pixels = new IntPtr[_bitmaps.Length];
            try
            {
                for (int i = 0; i < copies.Length; i++) copies[i] = ToBitmap(frames.Images[i], out pixels[i]);
            }
            catch
            {
                for (int i = 0; i < copies.Length; i++) Release(copies[i], pixels[i]);
                throw;
            }

            DisposeBitmaps();
            Array.Copy(copies, _bitmaps, copies.Length);
            Array.Copy(pixels, _pixels, pixels.Length);
            Invalidate();
        }

        public void ClearImages()
        {
            DisposeBitmaps();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int cellWidth = ClientSize.Width / Columns;
            int cellHeight = ClientSize.Height / Rows;
            int captionHeight = Font.Height + 4;

            for (int i = 0; i < _bitmaps.Length; i++)
            {
                Rectangle cell = new Rectangle((i % Columns) * cellWidth, (i / Columns) * cellHeight, cellWidth, cellHeight);
                g.DrawString(Captions[i], Font, Brushes.White, cell.X + 4, cell.Y + 2);

                Bitmap bitmap = _bitmaps[i];
                int areaWidth = cell.Width - 8;
                int areaHeight = cell.Height - captionHeight - 4;
                if (bitmap == null || areaWidth <= 0 || areaHeight <= 0) continue;

                double scale = Math.Min((double)areaWidth / bitmap.Width, (double)areaHeight / bitmap.Height);
                int width = Math.Max(1, (int)(bitmap.Width * scale));
                int height = Math.Max(1, (int)(bitmap.Height * scale));
                g.DrawImage(bitmap, new Rectangle(cell.X + 4 + (areaWidth - width) / 2,
                    cell.Y + captionHeight + (areaHeight - height) / 2, width, height));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) DisposeBitmaps();
            base.Dispose(disposing);
        }

        private void DisposeBitmaps()
        {
            for (int i = 0; i < _bitmaps.Length; i++)
            {
                Release(_bitmaps[i], _pixels[i]);
                _bitmaps[i] = null;
                _pixels[i] = IntPtr.Zero;
            }
        }

        private static void Release(Bitmap bitmap, IntPtr pixels)
        {
            bitmap?.Dispose();
            if (pixels != IntPtr.Zero) Marshal.FreeHGlobal(pixels);
        }

        /// <summary>
        /// Copies a Mono8 image row by row into memory of this view and makes an 8-bit indexed
        /// bitmap with a grey palette over it. pixels must be freed after the bitmap is disposed.
        /// </summary>
        private static Bitmap ToBitmap(ImageBuffer image, out IntPtr pixels)
        {
            if (image == null) throw new ArgumentException("表示する画像がそろっていません。");
            ImageType type = image.ImageType;
            if (type.PixelFormat != ic4.PixelFormat.Mono8)
                throw new NotSupportedException("表示できるのはMono8の画像だけです (受け取った形式: " + type.PixelFormat + ")。");

            // Not LockBits: libgdiplus converts an indexed bitmap on every LockBits/UnlockBits,
            // about 20 ms for the RAW frame. Rows of a bitmap start on 4-byte boundaries.
            int width = type.Width;
            int height = type.Height;
            int stride = (width + 3) & ~3;
            pixels = Marshal.AllocHGlobal(new IntPtr((long)stride * height));
            Bitmap bitmap = null;
            try
            {
                byte[] row = new byte[width];
                IntPtr source = image.Ptr;
                long pitch = image.Pitch;
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(new IntPtr(source.ToInt64() + y * pitch), row, 0, width);
                    Marshal.Copy(row, 0, new IntPtr(pixels.ToInt64() + (long)y * stride), width);
                }

                bitmap = new Bitmap(width, height, stride, System.Drawing.Imaging.PixelFormat.Format8bppIndexed, pixels);
                ColorPalette palette = bitmap.Palette;
                for (int i = 0; i < 256; i++) palette.Entries[i] = Color.FromArgb(i, i, i);
                bitmap.Palette = palette;
                return bitmap;
            }
            catch
            {
                bitmap?.Dispose();
                Marshal.FreeHGlobal(pixels);
                pixels = IntPtr.Zero;
                throw;
            }
        }
    }
}
