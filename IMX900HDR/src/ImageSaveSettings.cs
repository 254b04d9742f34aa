/*
 * Stores and restores one parent folder path for image saving in a small XML file. Load returns
 * null when the file is missing or its Directory element is blank, and otherwise returns the
 * absolute path. Save requires the folder to exist, creates the settings file's own folder, and
 * writes through a temp file that then replaces or becomes the settings file.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace IMX900_HDR
{
    /// <summary>E/O/A/D/RAWの6枚の親フォルダーだけを保存する設定ファイル。</summary>
    internal static class ImageSaveSettings
    {
        public static string Load(string settingsPath)
        {
            // A missing file means no folder has been chosen yet, so callers get null rather than
            // an exception.
            if (!File.Exists(settingsPath)) return null;

            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 65536
            };

            using (XmlReader reader = XmlReader.Create(settingsPath, settings))
            {
                XElement root = XElement.Load(reader);
                if (root.Name != "ImageSaveSettings")
                    throw new InvalidDataException("画像保存先の設定形式が正しくありません。");

                string directory = (string)root.Element("Directory");
                if (string.IsNullOrWhiteSpace(directory)) return null;
                // A relative value, such as one from a hand-edited file, is resolved against the
                // process's current directory.
                return Path.GetFullPath(directory);
            }
        }

        public static void Save(string settingsPath, string directory)
        {
            string fullDirectory = Path.GetFullPath(directory);
            if (!Directory.Exists(fullDirectory))
                throw new DirectoryNotFoundException("画像の保存先フォルダーが見つかりません。");

            // The temp file is created beside settingsPath, so its folder must exist before the
            // save below.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(settingsPath)));

            var document = new XElement("ImageSaveSettings",
                new XElement("Directory", fullDirectory));

            // 設定ファイルの作成中に中断しても、既存の設定を壊さないように一時ファイルを置き換える。
            string tempPath = settingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                document.Save(tempPath);
                if (File.Exists(settingsPath))
                    File.Replace(tempPath, settingsPath, null);
                else
                    File.Move(tempPath, settingsPath);
            }
            finally
            {
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }
    }
}
