using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

namespace Tests
{
    /// <summary>
    /// Runs one of the stand-ins in stubs/ for a test, and pumps the test thread's dispatcher so
    /// that EnvironmentControl's timers tick.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process process;
        private readonly List<string> printed = new List<string>();
        private readonly ManualResetEventSlim ready = new ManualResetEventSlim();

        /// <summary>
        /// Starts stubs/SCRIPT with the arguments and waits until it says it is ready.
        /// </summary>
        public StandIn(string script, params string[] arguments)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            process = Process.Start(new ProcessStartInfo("python3",
                string.Join(" ", new[] { Path.Combine(root, "stubs", script) }.Concat(arguments).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data == "ready") ready.Set();
                else if (e.Data != null) lock (printed) printed.Add(e.Data);
            };
            process.BeginOutputReadLine();
            if (!ready.Wait(10000)) throw new Exception("The stand-in " + script + " did not start.");
        }

        /// <summary>
        /// Whether the stand-in printed this line (what a device received, or where it is).
        /// </summary>
        public bool Received(string line)
        {
            lock (printed) return printed.Contains(line);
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
