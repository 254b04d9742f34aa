/*
 * Checks Imx900HdrProcessor on small hand-made Mono8 frames, without a camera. The tests show it
 * splitting a frame into four row/column parity groups, an average image and the RAW frame. They
 * also show that a dark frame is subtracted from the derived images only. The static constructor
 * initialises the library before any buffer is created.
 */
using System;
using System.Runtime.InteropServices;
using ic4;
using IMX900_HDR;
using Xunit;

namespace Tests
{
    public class ProcessorTests
    {
        static ProcessorTests()
        {
            Library.Init();
        }

        private static ImageBuffer Frame(Func<int, int, int> pixel, int width = 8, int height = 6)
        {
            // Builds an unpadded frame whose pitch equals its width, filled from pixel(row,
            // column); the callback frees the memory when the buffer is released.
            IntPtr memory = Marshal.AllocHGlobal(width * height);
            for (int r = 0; r < height; ++r)
                for (int c = 0; c < width; ++c)
                    Marshal.WriteByte(memory, r * width + c, (byte)pixel(r, c));
            return ImageBuffer.FromMemory(memory, (ulong)(width * height), width, new ImageType(PixelFormat.Mono8, width, height), () => Marshal.FreeHGlobal(memory));
        }

        private static int Pixel(ImageBuffer image, int row, int column)
        {
            return Marshal.ReadByte(image.Ptr, (int)(row * image.Pitch + column));
        }

        [X64Fact]
        public void GroupsTakeEveryOtherRowAndColumnAndAverageRoundsHalfUp()
        {
            // Each pixel holds row*10 + column, plus 1 on odd rows and odd columns, so every group
            // pixel and every average can be predicted.
            using (var processor = new Imx900HdrProcessor())
            using (var frame = Frame((r, c) => r * 10 + c + (r % 2 == 1 && c % 2 == 1 ? 1 : 0)))
            using (var set = processor.Process(frame))
            {
                Assert.Equal(6, set.Images.Count);
                // Group g takes rows 2y + g/2 and columns 2x + g%2, so the 8 by 6 frame gives 4 by
                // 3 groups; e.g. group 2 at (1,3) reads frame (3,6).
                for (int group = 0; group < 4; ++group)
                {
                    Assert.Equal(4, set.Images[group].ImageType.Width);
                    for (int y = 0; y < 3; ++y)
                        for (int x = 0; x < 4; ++x)
                            Assert.Equal(Pixel(frame, 2 * y + group / 2, 2 * x + group % 2), Pixel(set.Images[group], y, x));
                }
                // (20 + 21 + 30 + 32) / 4 = 25.75 and (0 + 1 + 10 + 12) / 4 = 5.75 round to 26 and 6;
                // an average of 0.5 rounds up to 1.
                Assert.Equal(26, Pixel(set.Images[4], 1, 0));
                Assert.Equal(6, Pixel(set.Images[4], 0, 0));
                // Only two pixels of the first 2 by 2 block are 1, giving an average of exactly
                // 0.5.
                using (var halves = Frame((r, c) => r == 0 && c < 2 ? 1 : 0))
                using (var halvesSet = processor.Process(halves))
                {
                    Assert.Equal(1, Pixel(halvesSet.Images[4], 0, 0));
                }
                // RAW keeps the full width and every pixel unchanged.
                Assert.Equal(8, set.Images[5].ImageType.Width);
                Assert.Equal(Pixel(frame, 5, 7), Pixel(set.Images[5], 5, 7));
            }
        }

        [X64Fact]
        public void TheDarkFrameIsSubtractedWithSaturationButNotFromRaw()
        {
            using (var processor = new Imx900HdrProcessor())
            using (var dark = Frame((r, c) => c < 4 ? 30 : 200))
            using (var frame = Frame((r, c) => 100))
            {
                processor.SetDarkFrame(dark);
                using (var set = processor.Process(frame))
                {
                    // Group 0 at (0,0) gives 100 - 30 = 70. Group 3 at (2,3) reads frame column 7,
                    // where 100 - 200 saturates at 0. RAW stays 100.
                    Assert.Equal(70, Pixel(set.Images[0], 0, 0));
                    Assert.Equal(0, Pixel(set.Images[3], 2, 3));
                    Assert.Equal(100, Pixel(set.Images[5], 0, 7));
                }
                // After a reset the same group pixel reads the unsubtracted 100 again.
                processor.ResetDarkFrame();
                using (var set = processor.Process(frame))
                {
                    Assert.Equal(100, Pixel(set.Images[3], 2, 3));
                }
            }
        }
    }
}
