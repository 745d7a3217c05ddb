using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using DalteZa.Stubs;
using GalviNix.Legacy.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalteZa.Tests
{
    /// <summary>One data folder, the three stand-ins on free loopback ports, and the settings that point the program at them.</summary>
    public abstract class Env
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "dalteza-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string PrinterOut = Path.Combine(Dir, "printer.bin");
        public static int ApiPort, TerminalPort, PrinterPort, PeerPort;
        static bool _ready;

        protected Env()
        {
            if (_ready) return;
            _ready = true;
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
            Db.Init();
            ApiPort = FreePort(); TerminalPort = FreePort(); PrinterPort = FreePort(); PeerPort = FreePort();
            string seed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json");
            new CloudStub(ApiPort, seed).Start();
            new TerminalStub(TerminalPort, 10000).Start(); // refuse au-delà de 100,00 €
            new PrinterStub(PrinterPort, PrinterOut).Start();
            foreach (var kv in new Dictionary<string, string> {
                { "api.url", "http://127.0.0.1:" + ApiPort }, { "pos_token", "token-A" },
                { "payterm.host", "127.0.0.1" }, { "payterm.port", TerminalPort.ToString() },
                { "printer.type", "escpos" }, { "printer.interface", "tcp" }, { "printer.address", "127.0.0.1:" + PrinterPort },
                { "peer.address", "127.0.0.1" }, { "peer.port", PeerPort.ToString() } })
                Db.SetSetting(kv.Key, kv.Value);
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return p;
        }

        /// <summary>Closes the period, a second after any payment made before (periods meet at a second's precision).</summary>
        public static int NewPeriod()
        {
            System.Threading.Thread.Sleep(1100);
            return GalviNix.Legacy.Core.ZService.PerformZ(false, false);
        }

        /// <summary>Runs an action, then returns what the printer stand-in received meanwhile (its jobs land asynchronously).</summary>
        public static string Printed(Action act)
        {
            Func<long> size = () => File.Exists(PrinterOut) ? new FileInfo(PrinterOut).Length : 0;
            long before = size(), last = before;
            act();
            // Jusqu'à ce que le fichier ne grandisse plus pendant 300 ms (5 s au plus).
            for (int i = 0, still = 0; i < 50 && (last == before || still < 3); i++)
            {
                System.Threading.Thread.Sleep(100);
                long now = size();
                still = now == last ? still + 1 : 0;
                last = now;
            }
            byte[] all = File.Exists(PrinterOut) ? File.ReadAllBytes(PrinterOut) : new byte[0];
            return Encoding.GetEncoding(858).GetString(all, (int)before, all.Length - (int)before);
        }
    }

    /// <summary>
    /// Drives modal dialogs from a test: each queued step runs on the next modal form that opens
    /// (on the UI thread, inside its loop). A modal form with no step left is closed and reported.
    /// </summary>
    public static class Ui
    {
        static readonly Queue<Action<Form>> Steps = new Queue<Action<Form>>();
        static readonly HashSet<Form> Seen = new HashSet<Form>();
        static Timer _timer;
        static Exception _error;
        static Form _last;
        static DateTime _progress;

        public static void Then(params Action<Form>[] steps)
        {
            foreach (var s in steps) Steps.Enqueue(s);
            _last = null; _progress = DateTime.Now;
            _timer?.Dispose();
            _timer = new Timer { Interval = 50 };
            _timer.Tick += Tick;
            _timer.Start();
        }

        /// <summary>Rethrows what a step threw, and fails when a step was never used.</summary>
        public static void Check()
        {
            var e = _error; _error = null;
            int left = Steps.Count; Steps.Clear();
            if (e != null) throw new Exception("dialog step failed: " + e.Message, e);
            Assert.Equal(0, left);
        }

        static void Tick(object sender, EventArgs e)
        {
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal);
            if (top == null) return;
            if (top == _last)
            {
                // Garde-fou : un dialogue qu'aucune étape ne ferme n'arrête pas toute la suite.
                if ((DateTime.Now - _progress).TotalSeconds > 20) { _error = _error ?? new TimeoutException("dialog left open: " + top.Text); Steps.Clear(); top.Close(); }
                return;
            }
            _last = top; _progress = DateTime.Now;
            bool fresh = Seen.Add(top);
            if (Steps.Count == 0)
            {
                if (fresh) { _error = _error ?? new Exception("unexpected dialog: " + top.Text + " " + Labels(top)); top.Close(); }
                return;
            }
            // Posté plutôt qu'exécuté ici : un dialogue ouvert par l'étape doit laisser ce timer libre.
            var step = Steps.Dequeue();
            top.BeginInvoke((Action)(() =>
            {
                try { step(top); }
                catch (Exception ex) { _error = _error ?? ex; top.Close(); }
            }));
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (var d in All<T>(c)) yield return d;
            }
        }

        public static Button Button(Control root, string text) { return All<Button>(root).First(b => b.Text.StartsWith(text)); }
        public static void Click(Control root, string text) { Button(root, text).PerformClick(); }
        public static string Labels(Control root) { return string.Join("\n", All<Label>(root).Select(l => l.Text)); }
    }
}
