/*
 * Writes the images of an ExposureFrameSet as six BMP files into a new, uniquely named folder
 * under a chosen parent. The files go into a ".saving" staging folder, which is renamed to its
 * final name only after every write succeeds, so a folder without that suffix holds a complete
 * set. On failure, the staged files and folder are removed and the original exception is rethrown.
 * If that cleanup fails, an IOException naming the leftover folder is thrown instead, wrapping the
 * save error.
 */
using System;
using System.IO;
using ic4;

namespace IMX900_HDR
{
    /// <summary>
    /// E/O/A/Dの4枚、平均画像、RAW画像をBMPとして保存する。
    /// 一時フォルダーへ保存し、すべて書き終えてから最終フォルダー名へ切り替える。
    /// </summary>
    internal static class SixFrameExporter
    {
        /// <summary>
        /// Entry i is written from frames.Images[i], so this order must match the frame set's image
        /// order.
        /// </summary>
        private static readonly string[] FileNames =
        {
            "01_EvenRowEvenColumn.bmp",
            "02_EvenRowOddColumn.bmp",
            "03_OddRowEvenColumn.bmp",
            "04_OddRowOddColumn.bmp",
            "05_Average.bmp",
            "06_RAW.bmp"
        };

        public static string Save(string parentDirectory, ExposureFrameSet frames)
        {
            if (frames == null) throw new ArgumentNullException("frames");
            foreach (ImageBuffer image in frames.Images)
            {
                if (image == null)
                    throw new InvalidOperationException("保存する6枚の画像がそろっていません。");
            }
            if (!Directory.Exists(parentDirectory))
                throw new DirectoryNotFoundException("保存先フォルダーが見つかりません。");

            // The millisecond timestamp plus a GUID keeps folder names distinct even for saves in
            // the same millisecond.
            string folderName = "imx900_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N");
            string finalFolder = Path.Combine(Path.GetFullPath(parentDirectory), folderName);
            string stagingFolder = finalFolder + ".saving";

            Directory.CreateDirectory(stagingFolder);
            try
            {
                for (int index = 0; index < FileNames.Length; index++)
                {
                    frames.Images[index].SaveAsBitmap(Path.Combine(stagingFolder, FileNames[index]), false);
                }

                // すべてのファイルが書かれた後にフォルダー名を最終名へ切り替える。
                Directory.Move(stagingFolder, finalFolder);
                return finalFolder;
            }
            catch (Exception saveError)
            {
                try
                {
                    foreach (string fileName in FileNames)
                    {
                        string path = Path.Combine(stagingFolder, fileName);
                        if (File.Exists(path)) File.Delete(path);
                    }
                    // A non-recursive delete fails if anything besides the listed files remains,
                    // and that failure surfaces as the IOException below.
                    Directory.Delete(stagingFolder);
                }
                catch (Exception cleanupError)
                {
                    throw new IOException("6枚の保存に失敗しました。一時フォルダーが残っています: " + stagingFolder + " (" + cleanupError.Message + ")", saveError);
                }
                throw;
            }
        }
    }
}
