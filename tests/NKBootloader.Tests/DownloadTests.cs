/*
 * Runs whole downloads through Form1 against the device stub. Each test shows the form, opens an
 * image, picks the stub's port and presses Start Download. It then checks the recorded message
 * boxes and, on success, the bytes the stub wrote. Dispose closes any windows a test left open.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CSharpFormsLoader;
using Xunit;

namespace NKBootloader.Tests
{
    public class DownloadTests : IDisposable
    {
        /// <summary>
        /// Flasher of 204 bytes and main program of 1650 bytes, so the file is 2 + 204 + 1650 + 4 =
        /// 1860 bytes.
        /// </summary>
        static readonly byte[] image = Images.Make(2 * 102, 3 * 550);

        public void Dispose()
        {
            Ui.CloseAll();
        }

        /// <summary>
        /// Opens the image, picks the stand-in's port and presses Start Download.
        /// </summary>
        internal static void StartDownload(Form1 form)
        {
            Ui.Open(form, Images.Write("download.bin", image));
            ComboBox portList = Ui.Get<ComboBox>(form, "portList");
            Ui.WaitFor(() => portList.Items.Contains(Device.Port));
            portList.SelectedItem = Device.Port;
            Ui.Click(form, "btnStartDownload");
        }

        /// <summary>
        /// Starts the download and returns once it has ended with a message; the form is locked
        /// until then.
        /// </summary>
        static void Download(Form1 form)
        {
            StartDownload(form);
            ComboBox portList = Ui.Get<ComboBox>(form, "portList");
            ToolStripItem openItem = Ui.MenuItem(form, "openBinFileMenuItem");
            Assert.False(portList.Enabled || Ui.Get<Button>(form, "btnStartDownload").Enabled || openItem.Enabled);
            // Pumps events for up to 60 s until a message box has been recorded, which is taken as
            // the end of the download.
            Ui.WaitFor(() => Ui.Messages.Count > 0, 60);
            Assert.True(portList.Enabled && Ui.Get<Button>(form, "btnStartDownload").Enabled && openItem.Enabled);
        }

        [Fact]
        public void DownloadPutsTheImageOnTheDevice()
        {
            using (Device device = new Device())
            {
                Form1 form = Ui.Show();
                Download(form);
                Assert.Equal(new[] { "Download Successful." }, Ui.Messages);
                // The stub's output must be the image without its 2-byte size header and 4-byte
                // CRC: of 1860 bytes, bytes 2 to 1855, which is 1854 bytes.
                Assert.Equal(image.Skip(2).Take(image.Length - 6), File.ReadAllBytes(device.Output));
            }
        }

        [Theory]
        [InlineData("C1", "Download not allowed.")]
        [InlineData("C2", "File is not for this model of Kestrel.")]
        public void DeviceRefusalEndsTheDownload(string answer, string message)
        {
            // The stub gets --refuse and the answer code, and the matching text must be the only
            // message shown.
            using (new Device("--refuse " + answer))
            {
                Form1 form = Ui.Show();
                Download(form);
                Assert.Equal(new[] { message }, Ui.Messages);
            }
        }

        [Fact]
        public void SettingsFileShowsTheCountedChecksumError()
        {
            // Packets 1-2 are flasher blocks, 3 the jump to the flasher, 4-6 main program blocks.
            using (new Device("--spoil 5"))
            {
                Form1 form = Ui.Show();
                // Opens the settings.ini from the source tree through the same Open menu path as
                // an image.
                Ui.Open(form, Path.Combine(Device.Root, "src/NKBootloader/settings.ini"));
                Download(form);
                Assert.Equal(new[] { "Download Successful." }, Ui.Messages);
                Label checksumErrors = Ui.Get<Label>(form, "lblNumChkSumErrors");
                Assert.True(checksumErrors.Visible);
                // The one spoiled packet is counted and shown, while the download still ends as
                // successful.
                Assert.Equal("Number of checksum errors: 1", checksumErrors.Text);
            }
        }
    }
}
