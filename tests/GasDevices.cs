using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Threading;

namespace Tests
{
    /// <summary>
    /// Runs stubs/gasdevices (the serial gas devices' stand-in) for one test, and pumps the test
    /// thread's dispatcher so that EnvironmentControl's timers tick.
    /// </summary>
    public sealed class GasDevices : IDisposable
    {
        private readonly Process process;
        private readonly List<string> received = new List<string>();
        private readonly ManualResetEventSlim ready = new ManualResetEventSlim();

        public GasDevices(double volume = 1000)
        {
            Directory = TestFolder.Create();
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!System.IO.Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            process = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(root, "stubs", "gasdevices", "gasdevices.py")}\" \"{Directory}\" {volume}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data == "ready") ready.Set();
                else if (e.Data != null) lock (received) received.Add(e.Data);
            };
            process.BeginOutputReadLine();
            if (!ready.Wait(10000)) throw new Exception("The gas devices' stand-in did not start.");
        }

        /// <summary>
        /// Folder holding the links SNC1, SNO1, GVB1 and GVB1.2 to the devices' ports.
        /// </summary>
        public string Directory { get; }

        /// <summary>
        /// Whether a device received this line, as "NAME &lt; line".
        /// </summary>
        public bool Received(string line)
        {
            lock (received) return received.Contains(line);
        }

        public void Control(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        public void Dispose()
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(2000)) process.Kill();
        }

        /// <summary>
        /// Pumps this thread's dispatcher until the condition holds or the time is up.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, double seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                var frame = new DispatcherFrame();
                var timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(100) };
                timer.Tick += (sender, e) => { timer.Stop(); frame.Continue = false; };
                timer.Start();
                Dispatcher.PushFrame(frame);
            }
            return true;
        }
    }
}
