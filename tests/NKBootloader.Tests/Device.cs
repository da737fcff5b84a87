/*
 * Runs the Python device stub as a child process for the length of one test. The constructor waits
 * for the stub's first output line before returning. Dispose kills the process and waits for it to
 * exit.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace NKBootloader.Tests
{
    /// <summary>
    /// The Kestrel device's stand-in, stubs/kestrel.py, run as a process on a link of its own.
    /// </summary>
    sealed class Device : IDisposable
    {
        public const string Port = "/dev/ttyUSB80";
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public readonly string Output = Path.Combine(Path.GetTempPath(), "kestrel-out.bin");
        readonly Process process;

        public Device(string settings = "")
        {
            // Removes the previous run's output, so a stale file cannot pass for this run's
            // result.
            File.Delete(Output);
            process = Process.Start(new ProcessStartInfo("python3", Path.Combine(Root, "stubs/kestrel.py") + " " + Port + " " + Output + " " + settings)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The constructor returns only after the stub has written a line, which gives it time
            // to start before the test uses Port.
            process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Sends the default kill signal, then waits for the process to end, so the next Device
            // can reuse the same Port and Output.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit();
        }
    }
}
