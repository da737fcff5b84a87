using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CSharpFormsLoader;
using Xunit;

// All tests share one display and the WinForms state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NKBootloader.Tests
{
    /// <summary>
    /// Drives Form1 as a user does: clicks its menu items and controls, and answers its modal
    /// dialogs (the file dialog with NextFile, a message box by recording its text) from a timer.
    /// </summary>
    static class Ui
    {
        public static string NextFile;
        public static readonly List<string> Messages = new List<string>();
        static System.Windows.Forms.Timer answerer;
        static int fileDialogTicks;

        public static Form1 Show()
        {
            Messages.Clear();
            answerer = new System.Windows.Forms.Timer { Interval = 50 };
            answerer.Tick += Answer;
            answerer.Start();
            Form1 form = new Form1();
            form.Show();
            return form;
        }

        static void Answer(object sender, EventArgs e)
        {
            foreach (Form dialog in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (dialog is Form1 || !(dialog.AcceptButton is Button accept))
                {
                    continue;
                }
                FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text != null)
                {
                    Messages.Add((string)text.GetValue(dialog));
                }
                else if (++fileDialogTicks < 10)
                {
                    // Mono's file dialog makes thumbnails of its folder's pictures on a thread of
                    // its own, and deadlocks when closed before that is done.
                    continue;
                }
                else
                {
                    fileDialogTicks = 0;
                    dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = NextFile;
                }
                accept.PerformClick();
            }
        }

        public static void Click(Form1 form, string name)
        {
            Control control = form.Controls[name];
            if (control != null)
            {
                ((Button)control).PerformClick();
            }
            else
            {
                MenuItem(form, name).PerformClick();
            }
        }

        /// <summary>
        /// An item of the File menu.
        /// </summary>
        public static ToolStripItem MenuItem(Form1 form, string name)
        {
            return ((ToolStripMenuItem)form.MainMenuStrip.Items[0]).DropDownItems[name];
        }

        public static void Open(Form1 form, string path)
        {
            NextFile = path;
            Click(form, "openBinFileMenuItem");
        }

        public static T Get<T>(Form1 form, string name) where T : Control
        {
            return (T)form.Controls[name];
        }

        public static void WaitFor(Func<bool> done, int seconds = 30)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Closes what a test left open, so that a failed test leaves no window to the next.
        /// </summary>
        public static void CloseAll()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                form.Close();
            }
            answerer?.Dispose();
        }

        /// <summary>
        /// A link in /dev that Mono's SerialPort.GetPortNames lists; removed when disposed.
        /// </summary>
        public sealed class PortLink : IDisposable
        {
            public readonly string Name;

            public PortLink(string name)
            {
                Name = name;
                Process.Start("ln", "-sfn /dev/null " + name).WaitForExit();
            }

            public void Dispose()
            {
                System.IO.File.Delete(Name);
            }
        }
    }
}
