/*
 * Checks whether Form1 accepts or refuses an opened file, judged only by the message boxes it
 * shows.
 */
using System;
using System.Windows.Forms;
using CSharpFormsLoader;
using Xunit;

namespace NKBootloader.Tests
{
    public class OpenFileTests : IDisposable
    {
        public void Dispose()
        {
            Ui.CloseAll();
        }

        [Fact]
        public void TheCrcDecidesWhetherAnImageIsTaken()
        {
            byte[] image = Images.Make(102, 2 * 550);
            Form1 form = Ui.Show();

            Ui.Open(form, Images.Write("good.bin", image));
            Assert.Empty(Ui.Messages);

            // Flipping one bit in the main program breaks the CRC. The refused file leaves no
            // image loaded, so Start asks for a file.
            image[500] ^= 0x01;
            Ui.Open(form, Images.Write("flipped.bin", image));
            Ui.Click(form, "btnStartDownload");
            Assert.Equal(new[] { "Input file contains errors", "Please select a binary file to download." }, Ui.Messages);
        }

        [Fact]
        public void RejectedFilesAreNamed()
        {
            Form1 form = Ui.Show();
            // A flasher of 100 bytes or a main program of 551 bytes, where the other images use
            // multiples of 102 and 550, each gives "Input file contains errors".
            Ui.Open(form, Images.Write("flasher.bin", Images.Make(100, 550)));
            Ui.Open(form, Images.Write("main.bin", Images.Make(102, 551)));
            Ui.Open(form, Images.Write("empty.bin", new byte[0]));
            Ui.Open(form, Images.Write("short.bin", new byte[3]));
            // A well-formed image with a .txt name is refused for its type alone.
            Ui.Open(form, Images.Write("image.txt", Images.Make(102, 550)));
            Assert.Equal(new[] { "Input file contains errors", "Input file contains errors", "Incompatible file size!", "Incompatible file size!", "Incompatible file type" }, Ui.Messages);
        }
    }
}
