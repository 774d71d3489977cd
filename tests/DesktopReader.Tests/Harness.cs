using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The stand-in devices are found through one process-wide environment variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DesktopReader.Tests
{
    /// <summary>
    /// Stand-in devices (stubs/FTD2XX_NET) in a folder of their own, named by FTDI_STUB_DIR.
    /// </summary>
    sealed class Devices : IDisposable
    {
        public const string READER = "USBDesktopReader";
        public const string RECEIVER = "USBEroneReceiver";

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "desktopreader-" + Guid.NewGuid().ToString("N"));

        public Devices(string reader = "0=1\n2=259\n", string receiver = "1001=0\n")
        {
            Directory.CreateDirectory(Dir);
            if (reader != null)
                File.WriteAllText(FileOf(READER), reader);
            if (receiver != null)
                File.WriteAllText(FileOf(RECEIVER), receiver);
            Environment.SetEnvironmentVariable("FTDI_STUB_DIR", Dir);
        }

        public string FileOf(string device)
        {
            return Path.Combine(Dir, device + ".txt");
        }

        public int Get(string device, int register)
        {
            string line = File.ReadAllLines(FileOf(device)).FirstOrDefault(l => l.StartsWith(register + "="));
            return (line == null) ? 0 : int.Parse(line.Split('=')[1]);
        }

        /// <summary>
        /// Sets registers (or "exception") in the given order.
        /// </summary>
        public void Set(string device, params object[] pairs)
        {
            List<string> lines = File.ReadAllLines(FileOf(device)).ToList();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                lines.RemoveAll(l => l.StartsWith(pairs[i] + "="));
                lines.Add(pairs[i] + "=" + pairs[i + 1]);
            }
            File.WriteAllLines(FileOf(device), lines);
        }

        /// <summary>
        /// Puts a card with a 4-byte UID and the given status flags on the reader.
        /// </summary>
        public void PresentCard(uint uid, int flags = 1)
        {
            Set(READER, 5, 4, 6, uid >> 16, 7, uid & 0xFFFF, 1, flags);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// The stand-in central (stubs/CentralStub) run as the README runs it, on a free port, with a
    /// copy of its data file; Output is what it prints.
    /// </summary>
    sealed class CentralServer : IDisposable
    {
        public readonly string Address;
        public readonly string DataFile = Path.GetTempFileName();
        private readonly StringBuilder output = new StringBuilder();
        private readonly Process process;

        public CentralServer(string replace = "", string with = "")
        {
            string data = File.ReadAllText("central.txt");
            File.WriteAllText(DataFile, (replace == "") ? data : data.Replace(replace, with));
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = "127.0.0.1:" + port;
            ManualResetEvent started = new ManualResetEvent(false);
            process = new Process();
            process.StartInfo = new ProcessStartInfo("mono", "CentralStub.exe " + port + " " + DataFile)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            process.OutputDataReceived += (sender, e) =>
            {
                lock (output) output.AppendLine(e.Data);
                started.Set();
            };
            process.Start();
            process.BeginOutputReadLine();
            Assert.True(started.WaitOne(20000), "the stand-in central did not start");
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            File.Delete(DataFile);
        }
    }

    /// <summary>
    /// Every line the program writes to its debug output.
    /// </summary>
    sealed class Log : TraceListener
    {
        private static readonly List<string> lines = new List<string>();

        static Log()
        {
            Trace.Listeners.Add(new Log());
        }

        public static int Count
        {
            get { lock (lines) return lines.Count; }
        }

        public static int Occurrences(string text, int from)
        {
            lock (lines) return lines.Skip(from).Count(l => l.Contains(text));
        }

        /// <summary>
        /// Waits for a line holding text written from line number from on.
        /// </summary>
        public static void WaitFor(string text, int from = 0, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (Occurrences(text, from) == 0)
            {
                Assert.True(DateTime.Now < end, "no line with \"" + text + "\" in:\n" + string.Join("\n", Tail(from)));
                Thread.Sleep(50);
            }
        }

        private static IEnumerable<string> Tail(int from)
        {
            lock (lines) return lines.Skip(Math.Max(from, lines.Count - 60)).ToList();
        }

        public override void Write(string message)
        {
            WriteLine(message);
        }

        public override void WriteLine(string message)
        {
            lock (lines) lines.Add(message);
        }
    }

    /// <summary>
    /// The program's main window on a UI thread of its own, started as Program.Main starts it,
    /// with the user settings reset and then set by the test. Dispose quits with the Exit link.
    /// </summary>
    sealed class App : IDisposable
    {
        private const BindingFlags ANY = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public readonly int Start = Log.Count;
        public MainWindow Window;
        private readonly Thread ui;

        public App(Action<Properties.Settings> settings = null)
        {
            foreach (System.Configuration.SettingsProperty setting in Properties.Settings.Default.Properties)
                Properties.Settings.Default[setting.Name] = System.ComponentModel.TypeDescriptor.GetConverter(setting.PropertyType)
                    .ConvertFromInvariantString((string)setting.DefaultValue);
            Properties.Settings.Default.setShowNotification = false;
            settings?.Invoke(Properties.Settings.Default);
            // One process runs a window after another: the Exit link of the last one stopped them.
            foreach (string name in new[] { "running", "EroneThreadRunning", "mCheckForCard" })
                typeof(MainWindow).GetField(name, ANY).SetValue(null, true);
            typeof(MainWindow).GetField("CheckSessionValid", ANY).SetValue(null, false);

            ManualResetEvent loaded = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                // Mono posts every BackgroundWorker event through one control made on the first UI
                // thread of the process, which the last window's quitting ended: make one here.
                Control marshal = new Control();
                marshal.CreateControl();
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", ANY).SetValue(null, marshal);
                Window = new MainWindow();
                Window.Load += (sender, e) => loaded.Set();
                Application.Run(Window);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(loaded.WaitOne(30000), "the main window did not load");
        }

        /// <summary>
        /// Runs a member of the window on its UI thread.
        /// </summary>
        public object Call(string method, params object[] args)
        {
            return Window.Invoke(new Func<object>(() => typeof(MainWindow).GetMethod(method, ANY).Invoke(Window, args)));
        }

        public T Field<T>(string name)
        {
            return (T)typeof(MainWindow).GetField(name, ANY).GetValue(Window);
        }

        public T OnUI<T>(Func<T> func)
        {
            return (T)Window.Invoke(func);
        }

        /// <summary>
        /// Waits until the reader thread has made its first pass, which ignores the card.
        /// </summary>
        public void WaitForReaderThread()
        {
            Log.WaitFor("Reader thread has started", Start);
            Thread.Sleep(700);
        }

        public void Dispose()
        {
            // The window never unsubscribes from the settings; the next window gets them.
            Properties.Settings.Default.PropertyChanged -= (System.ComponentModel.PropertyChangedEventHandler)
                Delegate.CreateDelegate(typeof(System.ComponentModel.PropertyChangedEventHandler), Window, "Default_PropertyChanged");
            Properties.Settings.Default.SettingChanging -= (System.Configuration.SettingChangingEventHandler)
                Delegate.CreateDelegate(typeof(System.Configuration.SettingChangingEventHandler), Window, "Default_SettingChanging");
            if (ui.IsAlive)
            {
                // Exit joins the device threads on the window's thread: a card message that is
                // still being handled (SendKeys pumps messages) would wait for it for ever.
                Thread.Sleep(1000);
                Quit("llExit_LinkClicked", null, null);
            }
            else
            {
                // quit otherwise than with the Exit link: the device threads are still running
                foreach (string name in new[] { "running", "EroneThreadRunning" })
                    typeof(MainWindow).GetField(name, ANY).SetValue(null, false);
                Thread.Sleep(500);
            }
        }

        public void Quit(string method, params object[] args)
        {
            Call(method, args);
            Assert.True(ui.Join(20000), "the program did not quit");
        }
    }
}
