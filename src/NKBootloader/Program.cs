/*
 * Starts the program on an STA thread, with Form1 as its main window.
 */
using System;
using System.Windows.Forms;
namespace NKBootloader
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new CSharpFormsLoader.Form1());
        }
    }
}
