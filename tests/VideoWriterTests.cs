/*
 * Tests VideoWriter by taking Mono8 frames from the simulated camera and writing them to MP4
 * files. The inherited CameraTest supplies the open Camera and a temporary Folder for the output.
 * Each written file is checked with the external ffprobe tool for its codec name and its count of
 * decoded frames. A second test checks that a frame whose image type differs from the one given to
 * BeginFile is refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using ic4;
using Xunit;

namespace Tests
{
    public class VideoWriterTests : CameraTest
    {
        private static string Probe(string path)
        {
            // Runs ffprobe from PATH on the first video stream and decodes every frame. With
            // csv=p=0 the output is just "codec,count", for example "h264,5".
            var info = new ProcessStartInfo("ffprobe", "-v error -count_frames -select_streams v:0 -show_entries stream=codec_name,nb_read_frames -of csv=p=0 \"" + path + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(info))
            {
                // Standard output is read to its end before WaitForExit, so a full pipe cannot
                // block the child process while this method waits.
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }

        [Theory]
        [InlineData(VideoWriterType.MP4_H264, "h264")]
        [InlineData(VideoWriterType.MP4_H265, "hevc")]
        public void CameraFramesAreWrittenToAnMp4OfEachType(VideoWriterType type, string codec)
        {
            string path = Path.Combine(Folder, "video.mp4");
            using (var writer = new VideoWriter(type))
            using (var sink = new SnapSink(PixelFormat.Mono8))
            {
                writer.PropertyMap.SetValue("Bitrate", 2000);
                Camera.StreamSetup(sink);
                var frames = sink.SnapSequence(5, TimeSpan.FromSeconds(5));
                // The stream is stopped before encoding, so only the five snapped frames are
                // written.
                Camera.StreamStop();
                writer.BeginFile(path, frames[0].ImageType, 25.0);
                for (int i = 0; i < frames.Count; ++i)
                {
                    // Even indices use AddFrame and odd ones AddFrameCopy, so both calls are used
                    // on the same file.
                    if (i % 2 == 0) writer.AddFrame(frames[i]); else writer.AddFrameCopy(frames[i]);
                    frames[i].Dispose();
                }
                writer.FinishFile();
            }
            Assert.Equal(codec + ",5", Probe(path));
        }

        [Fact]
        public void AFrameOfAnotherImageTypeIsRefused()
        {
            using (var writer = new VideoWriter(VideoWriterType.MP4_H264))
            using (var sink = new SnapSink(PixelFormat.Mono8))
            {
                Camera.StreamSetup(sink);
                using (var frame = sink.SnapSingle(TimeSpan.FromSeconds(5)))
                {
                    Camera.StreamStop();
                    // The declared width is 32, while TestCamera.Open sets the camera to 64 by 48,
                    // so the snapped frame's type does not match.
                    writer.BeginFile(Path.Combine(Folder, "wrong.mp4"), new ImageType(PixelFormat.Mono8, 32, 48), 25.0);
                    var error = Assert.Throws<IC4Exception>(() => writer.AddFrame(frame));
                    Assert.Equal(ErrorCode.ImageTypeMismatch, error.ErrorCode);
                }
            }
        }
    }
}
