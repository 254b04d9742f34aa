/*
 * Tests that CameraSettingsFile and ImageSaveSettings save and load their XML files, and that they
 * reject files and arguments they do not accept. Each test instance gets its own empty temporary
 * folder, created when the instance is built and removed with all its contents in Dispose.
 * Hand-written XML is placed in that folder through Write, so that Load can be fed malformed
 * input.
 */
using System;
using System.IO;
using IMX900_HDR;
using Xunit;

namespace Tests
{
    public class SettingsFileTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Writes the given text unchanged to a file in this test's folder and returns its full
        /// path, so a call can be passed straight to Load.
        /// </summary>
        private string Write(string name, string xml)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, xml);
            return path;
        }

        [Fact]
        public void CameraSettingsRoundTripAndReplaceAnOlderFile()
        {
            string path = Path.Combine(_dir, "s.xml");
            CameraSettingsFile.Save(path, new byte[] { 1, 2, 3 });
            CameraSettingsFile.Save(path, new byte[] { 4, 5 });
            Assert.Equal(new byte[] { 4, 5 }, CameraSettingsFile.Load(path));
            // A second save to the same path must replace the first file and leave no extra file,
            // such as a copy or temporary file, in the folder.
            Assert.Single(Directory.GetFiles(_dir));
        }

        [Fact]
        public void CameraSettingsFilesOfAnotherFormatAreRefused()
        {
            // A settings file is only written for a non-empty device state; an empty array is
            // refused as an argument.
            Assert.Throws<ArgumentException>(() => CameraSettingsFile.Save(Path.Combine(_dir, "e.xml"), new byte[0]));
            // These cases reject, in turn, a wrong root element, version 2, a hex encoding and an
            // empty DeviceState, all as InvalidDataException.
            Assert.Throws<InvalidDataException>(() => CameraSettingsFile.Load(Write("a.xml", "<Other version=\"1\"><DeviceState encoding=\"base64\">AQ==</DeviceState></Other>")));
            Assert.Throws<InvalidDataException>(() => CameraSettingsFile.Load(Write("b.xml", "<Imx900CameraSettings version=\"2\"><DeviceState encoding=\"base64\">AQ==</DeviceState></Imx900CameraSettings>")));
            Assert.Throws<InvalidDataException>(() => CameraSettingsFile.Load(Write("c.xml", "<Imx900CameraSettings version=\"1\"><DeviceState encoding=\"hex\">01</DeviceState></Imx900CameraSettings>")));
            Assert.Throws<InvalidDataException>(() => CameraSettingsFile.Load(Write("d.xml", "<Imx900CameraSettings version=\"1\"><DeviceState encoding=\"base64\"></DeviceState></Imx900CameraSettings>")));
            // Content that is not valid base64 comes out as FormatException, not
            // InvalidDataException.
            Assert.Throws<FormatException>(() => CameraSettingsFile.Load(Write("f.xml", "<Imx900CameraSettings version=\"1\"><DeviceState encoding=\"base64\">*not base64*</DeviceState></Imx900CameraSettings>")));
        }

        [Fact]
        public void ImageSaveSettingsRememberAnExistingFolder()
        {
            string settings = Path.Combine(_dir, "sub", "image-save-settings.xml");
            // Neither the file nor its "sub" folder exists yet, so Load gives null; the Save that
            // follows is expected to succeed all the same.
            Assert.Null(ImageSaveSettings.Load(settings));
            ImageSaveSettings.Save(settings, _dir);
            Assert.Equal(_dir, ImageSaveSettings.Load(settings));
        }

        [Fact]
        public void ImageSaveSettingsRefuseBadFilesAndMissingFolders()
        {
            // A Directory element holding only whitespace counts as no folder saved.
            Assert.Null(ImageSaveSettings.Load(Write("blank.xml", "<ImageSaveSettings><Directory>  </Directory></ImageSaveSettings>")));
            Assert.Throws<InvalidDataException>(() => ImageSaveSettings.Load(Write("root.xml", "<Other><Directory>/tmp</Directory></Other>")));
            string settings = Path.Combine(_dir, "s.xml");
            // Saving a folder that does not exist throws and must leave no settings file behind.
            Assert.Throws<DirectoryNotFoundException>(() => ImageSaveSettings.Save(settings, Path.Combine(_dir, "missing")));
            Assert.False(File.Exists(settings));
        }
    }
}
