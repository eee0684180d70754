using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BradeVan;
using Xunit;

// FSX is static with one loop, and the working directory is the process's: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BradeVan.Tests
{
    /// <summary>
    /// The program as Main joins it, in a working directory of the test's own, with the stand-in
    /// simulator file fsuipc.sim and its log fsuipc.log.
    /// </summary>
    static class Rig
    {
        static bool started;

        /// <summary>
        /// Moves to a new working directory whose simulator has the given version byte, and waits
        /// until the loop is connected to it.
        /// </summary>
        public static void Enter(byte version = 8)
        {
            string dir = Path.Combine(Path.GetTempPath(), "bradevan-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            if (FSX.status() == Connected(version))
                MakeSim(Path.Combine(dir, "fsuipc.sim"), version);
            Directory.SetCurrentDirectory(dir);
            if (!started)
            {
                started = true;
                Start();
            }
            Reconnect(version);
        }

        /// <summary>
        /// Runs the main window as Program does, on a thread of its own, and waits until its
        /// OnLoad has loaded the panels and started the simulator loop.
        /// </summary>
        static void Start()
        {
            Main main = null;
            Thread ui = new Thread(() =>
            {
                main = new Main();
                Application.Run(main);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            WaitFor(() => main != null && main.IsHandleCreated, "the window");
            // Runs after OnLoad, which the window's thread finishes before it takes messages.
            main.Invoke((Action)(() => { }));
        }

        /// <summary>
        /// Runs on the window's thread, as its Add and Remove buttons do.
        /// </summary>
        public static void OnWindow(Action action)
        {
            Application.OpenForms[0].Invoke(action);
        }

        static void MakeSim(string path, byte version)
        {
            byte[] memory = new byte[65536];
            memory[0x3308] = version;
            // Whole at once, so that the loop never reads half a file.
            File.WriteAllBytes(path + ".new", memory);
            File.Move(path + ".new", path);
        }

        public static string Connected(byte version)
        {
            return "Connected to " + (version == 13 ? "MSFS 2020" : version.ToString());
        }

        /// <summary>
        /// Takes the simulator away until the loop notices, then brings it back with the version.
        /// </summary>
        public static void Reconnect(byte version)
        {
            if (FSX.status() != Connected(version))
            {
                File.Delete("fsuipc.sim");
                WaitFor(() => FSX.status().StartsWith("Not connected: "), "disconnect");
                MakeSim("fsuipc.sim", version);
            }
            WaitFor(() => FSX.status() == Connected(version), Connected(version));
        }

        public static void Poke(int address, params byte[] bytes)
        {
            using (FileStream fs = new FileStream("fsuipc.sim", FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                fs.Seek(address, SeekOrigin.Begin);
                fs.Write(bytes, 0, bytes.Length);
            }
            // Lets the loop read it back before a knob or button uses it.
            Thread.Sleep(400);
        }

        /// <summary>
        /// Turns the avionics power on, without which the loop blanks every panel.
        /// </summary>
        public static void PowerOn()
        {
            Poke(0x2E80, 1, 0, 0, 0);
        }

        public static string Peek(int address, int length)
        {
            using (FileStream fs = new FileStream("fsuipc.sim", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] bytes = new byte[length];
                fs.Seek(address, SeekOrigin.Begin);
                fs.Read(bytes, 0, length);
                return BitConverter.ToString(bytes).Replace('-', ' ');
            }
        }

        /// <summary>
        /// Waits until the file holds these bytes at the address, written as in fsuipc.log.
        /// </summary>
        public static void Holds(int address, string bytes)
        {
            WaitFor(() => Peek(address, bytes.Length / 3 + 1) == bytes, bytes + " at " + address.ToString("X4"));
        }

        public static string[] Log()
        {
            if (!File.Exists("fsuipc.log")) return new string[0];
            // Shared for writing, or Mono refuses the simulator's next log line while this reads.
            using (FileStream fs = new FileStream("fsuipc.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(fs).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static int Count(string line)
        {
            return Log().Count(l => l == line);
        }

        /// <summary>
        /// Waits until the log holds the line the given number of times.
        /// </summary>
        public static void Logged(string line, int times = 1)
        {
            WaitFor(() => Count(line) >= times, line);
            Assert.Equal(times, Count(line));
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("waited for " + what);
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// A stand-in panel: a socat pseudo-terminal at the port name, opened by a real Panel.
    /// </summary>
    class FakePanel : IDisposable
    {
        public readonly Panel Panel;
        readonly string port;
        Process socat;
        readonly List<string> lines = new List<string>();
        int seen;

        public FakePanel(string port, string id = null, bool plugged = true)
        {
            this.port = port;
            if (plugged) Plug();
            Panel = new Panel(port);
            Rig.OnWindow(() => Panel.Add(Panel));
            if (!plugged) return;
            Rig.WaitFor(() => Panel.Status == "Open, waiting for ID", "port open");
            if (id == null) return;
            Send(id);
            Rig.WaitFor(() => Panel.Status != "Open, waiting for ID", "ID");
        }

        public void Plug()
        {
            socat = Process.Start(new ProcessStartInfo("socat", "PTY,link=" + port + ",raw,echo=0,cr STDIO")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            socat.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            socat.BeginOutputReadLine();
            Rig.WaitFor(() => File.Exists(port), "pty");
        }

        public void Send(params string[] rx)
        {
            foreach (string line in rx)
                socat.StandardInput.WriteLine(line);
            socat.StandardInput.Flush();
        }

        /// <summary>
        /// Waits for a line sent to the panel after the last one expected.
        /// </summary>
        public void Expect(string line)
        {
            Rig.WaitFor(() =>
            {
                lock (lines)
                {
                    int i = lines.IndexOf(line, seen);
                    if (i >= 0) seen = i + 1;
                    return i >= 0;
                }
            }, "panel line " + line);
        }

        public bool Saw(string line, int times = 1)
        {
            lock (lines) return lines.Count(l => l == line) >= times;
        }

        public void Dispose()
        {
            Rig.OnWindow(() => Panel.Remove(Panel));
            if (socat != null) socat.Kill();
        }
    }
}
