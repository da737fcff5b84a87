/*
 * Runs Form1 inside a real message loop and acts on the window from a WinForms timer, because
 * Application.Run blocks until the window closes. The loop is either the program's own entry point
 * or Application.Run on an already shown form. Tests check the title and port list at start-up,
 * that Exit closes the serial port a download opened, and that rebuilding the port list keeps the
 * selection.
 */
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CSharpFormsLoader;
using Xunit;

namespace NKBootloader.Tests
{
    public class StartTests : System.IDisposable
    {
        public void Dispose()
        {
            Ui.CloseAll();
        }

        /// <summary>
        /// Runs run, which ends with Application.Run; during it, act is called on the window until
        /// it returns true. Returns false when the window had to be closed after 20 s.
        /// </summary>
        static bool RunUntilClosed(System.Action run, System.Func<Form1, bool> act)
        {
            bool acted = false;
            bool forced = false;
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            // Ticks every 100 ms on the loop that run starts. It calls act until act returns true,
            // and after 20 s it closes the window so that a stuck test still ends.
            using (Timer watcher = new Timer { Interval = 100 })
            {
                watcher.Tick += (sender, e) =>
                {
                    Form1 form = Application.OpenForms.OfType<Form1>().FirstOrDefault();
                    if (form != null && clock.Elapsed.TotalSeconds > 20)
                    {
                        forced = true;
                        form.Close();
                    }
                    else if (form != null && !acted)
                    {
                        acted = act(form);
                    }
                };
                watcher.Start();
                run();
            }
            // True only when act succeeded and the window was not closed by the time limit.
            return acted && !forced;
        }

        static void RunMain()
        {
            // Calls the entry point of the assembly that holds Form1, so the window comes up as it
            // does at program start.
            typeof(Form1).Assembly.EntryPoint.Invoke(null, null);
        }

        [Fact]
        public void StartOpensTheTitledWindowAndFillsThePortList()
        {
            using (new Ui.PortLink("/dev/ttyUSB70"))
            {
                string title = null;
                Assert.True(RunUntilClosed(RunMain, form =>
                {
                    if (Ui.Get<ComboBox>(form, "portList").Items.Contains("/dev/ttyUSB70"))
                    {
                        title = form.Text;
                        // Closing the window lets Application.Run inside RunMain return.
                        form.Close();
                        return true;
                    }
                    return false;
                }));
                Assert.Equal("BRIVEVEL Bootloader Version 0.6", title);
            }
        }

        [Fact]
        public void ExitClosesThePortAndEndsTheProgram()
        {
            using (new Device())
            {
                Form1 shown = Ui.Show();
                DownloadTests.StartDownload(shown);
                // The private port field is read by reflection, once inside the loop and once
                // after it has ended.
                FieldInfo portField = typeof(Form1).GetField("port", BindingFlags.NonPublic | BindingFlags.Instance);
                bool openBeforeExit = false;
                // StartDownload has already opened the port, and Exit is clicked from inside the
                // running loop.
                Assert.True(RunUntilClosed(() => Application.Run(shown), form =>
                {
                    openBeforeExit = ((SerialPort)portField.GetValue(form)).IsOpen;
                    Ui.Click(form, "exitMenuItem");
                    return true;
                }));
                Assert.True(openBeforeExit);
                // After Application.Run returns, the same SerialPort object must report closed.
                Assert.False(((SerialPort)portField.GetValue(shown)).IsOpen);
            }
        }

        [Fact]
        public void PortListKeepsTheSelectedPortWhenRebuilt()
        {
            using (new Ui.PortLink("/dev/ttyUSB71"))
            using (new Ui.PortLink("/dev/ttyUSB72"))
            {
                Form1 form = Ui.Show();
                ComboBox portList = Ui.Get<ComboBox>(form, "portList");
                Ui.WaitFor(() => portList.Items.Contains("/dev/ttyUSB71") && portList.Items.Contains("/dev/ttyUSB72"));
                // Not the first item, which a rebuild that loses the selection would pick.
                string chosen = portList.Items.IndexOf("/dev/ttyUSB71") == 0 ? "/dev/ttyUSB72" : "/dev/ttyUSB71";
                portList.SelectedItem = chosen;
                // A third link makes the list rebuild while an item other than the first is
                // selected.
                using (new Ui.PortLink("/dev/ttyUSB73"))
                {
                    Ui.WaitFor(() => portList.Items.Contains("/dev/ttyUSB73"));
                    Assert.Equal(chosen, portList.SelectedItem);
                }
            }
        }
    }
}
