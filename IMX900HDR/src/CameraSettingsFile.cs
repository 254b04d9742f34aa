/*
 * Wraps an opaque device-state byte array in a small versioned XML document and reads it back.
 * Save base64-encodes the bytes under an Imx900CameraSettings root with version "1". It writes to
 * a uniquely named temp file beside the target, then swaps it in with File.Replace or File.Move.
 * Load checks the same root name, version and encoding attribute before decoding, so a layout
 * change in one method must be mirrored in the other.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace IMX900_HDR
{
    /// <summary>デバイス全体の機能状態だけをXMLへ保存する。ImageBufferは保存しない。</summary>
    internal static class CameraSettingsFile
    {
        /// <summary>
        /// A null or empty state is refused here, matching Load, which also rejects a zero-length
        /// payload.
        /// </summary>
        public static void Save(string path, byte[] deviceState)
        {
            if (deviceState == null || deviceState.Length == 0)
                throw new ArgumentException("カメラ設定データが空です。", "deviceState");

            var document = new XDocument(
                new XElement("Imx900CameraSettings",
                    new XAttribute("version", "1"),
                    new XElement("DeviceState",
                        new XAttribute("encoding", "base64"),
                        Convert.ToBase64String(deviceState))));

            string fullPath = Path.GetFullPath(path);
            // The GUID suffix keeps concurrent saves to one path from sharing a temp file, and the
            // finally block deletes it if writing, replacing or moving fails.
            string tempPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                document.Save(tempPath);
                if (File.Exists(fullPath))
                    File.Replace(tempPath, fullPath, null);
                else
                    File.Move(tempPath, fullPath);
            }
            finally
            {
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }

        public static byte[] Load(string path)
        {
            // DTDs and external resolution are disabled, and reading fails once the document
            // exceeds 16,777,216 characters.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 16777216
            };

            using (XmlReader reader = XmlReader.Create(path, settings))
            {
                XElement root = XDocument.Load(reader).Root;
                if (root == null || root.Name != "Imx900CameraSettings" || (string)root.Attribute("version") != "1")
                    throw new InvalidDataException("このアプリのSave XMLで保存した設定ファイルを選択してください。");

                XElement deviceState = root.Element("DeviceState");
                if (deviceState == null || (string)deviceState.Attribute("encoding") != "base64")
                    throw new InvalidDataException("XMLにカメラ設定データがありません。");

                byte[] bytes = Convert.FromBase64String(deviceState.Value);
                if (bytes.Length == 0)
                    throw new InvalidDataException("カメラ設定データが空です。");
                return bytes;
            }
        }
    }
}
