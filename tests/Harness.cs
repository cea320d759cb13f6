/*
 * Provides the shared plumbing for the UI tests: polling with a deadline, wiping the saved
 * registry settings, running stub programs as child processes and hosting MainForm on a UI thread
 * of its own. Stub starts Stubs.exe under mono and collects its output lines. It blocks until the
 * ready line appears, so later asserts can rely on what it printed. Window creates the form on an
 * STA thread and sends every read and click through Form.Invoke. Tests in the assembly run one at
 * a time because they share one registry key, fixed TV addresses and the stub processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorvoTix.Tests
{
    static class Wait
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Climbs four folders up from the build output to the repository's stubs/data folder, so
        /// the tests must run from their usual output path.
        /// </summary>
        public static readonly string Data = Path.GetFullPath(Path.Combine(Dir, "../../../../stubs/data/revendedores.json"));

        public static void Until(Func<bool> ok, int seconds, Func<string> why)
        {
            // The condition is tested before the deadline, so a condition that already holds
            // returns at once; otherwise it polls every 100 ms, and the failure text is built only
            // on timeout.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !ok(); Thread.Sleep(100))
            {
                if (DateTime.Now > end) throw new Xunit.Sdk.XunitException(why());
            }
        }

        // Each test starts with no saved code, token, TV or address.
        public static void ClearSettings() => Registry.CurrentUser.DeleteSubKeyTree(@"Software\DorvoTix\Cliente", false);
    }

    /// <summary>
    /// A stand-in of stubs/ as its own process, as the README starts it; its printed lines are kept.
    /// </summary>
    sealed class Stub : IDisposable
    {
        Process p;
        string[] args;
        readonly List<string> lines = new List<string>();

        public Stub(params string[] args) => Restart(args);

        /// <summary>
        /// Stops the stand-in and starts it again, with other arguments when given.
        /// </summary>
        public void Restart(params string[] with)
        {
            // With no arguments the previous ones are kept, so api.Restart() brings the API back
            // on the same port and data file, but with the tokens it held in memory gone.
            if (p != null) Dispose();
            if (with.Length > 0) args = with;
            lock (lines) lines.Clear();
            // Each argument is wrapped in quotes so names with spaces stay one argument; output is
            // redirected so the lines can be collected.
            p = Process.Start(new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Wait.Dir, "Stubs.exe") }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true });
            // The handler runs on a pool thread, hence the lock shared with Printed; a null Data
            // marks the end of the stream and is skipped.
            p.OutputDataReceived += (s, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
            p.BeginOutputReadLine();
            // Waits for the ready line that both stub kinds print, so the port is listening before
            // the test goes on.
            Saw("(stand-in)");
        }

        public static Stub Api(out string url, string data = null)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return new Stub("api", url.Split(':')[2], data ?? Wait.Data);
        }

        public static Stub Tv(string ip, string name, string model, bool developer, string restart = "") => new Stub(TvArgs(ip, name, model, developer, restart));

        /// <summary>
        /// The DUID is "DUID-" plus the name, so PartTests can sign for "DUID-Quarto" while talking
        /// to the TV named Sala; every TV gets developer IP 10.77.0.1.
        /// </summary>
        public static string[] TvArgs(string ip, string name, string model, bool developer, string restart = "") =>
            new[] { "tv", ip, name, model, "DUID-" + name, developer ? "1" : "0", "10.77.0.1", restart };

        public bool Printed(string text) { lock (lines) return lines.Any(l => l.Contains(text)); }

        public void Saw(string text, int seconds = 20) => Wait.Until(() => Printed(text), seconds, () => "the stand-in did not print '" + text + "': " + string.Join(" / ", lines));

        public void Dispose()
        {
            p.Kill();
            p.WaitForExit();
        }
    }

    /// <summary>
    /// MainForm as Program.Run shows it, on a UI thread of its own; the test reads and clicks it
    /// through that thread.
    /// </summary>
    sealed class Window : IDisposable
    {
        public MainForm Form;
        readonly Thread thread;

        public Window(string api)
        {
            ManualResetEventSlim shown = new ManualResetEventSlim();
            // The form is built on this thread, so its handle belongs here and Invoke from the
            // test thread runs code on it.
            thread = new Thread(() =>
            {
                Form = new MainForm(api);
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(shown.Wait(30000), "the window did not open");
        }

        public T On<T>(Func<T> f) => (T)Form.Invoke(f);

        public void On(Action a) => Form.Invoke(a);

        /// <summary>
        /// Reads a private instance field of MainForm by name; if the field is renamed, GetField
        /// gives null and the call throws NullReferenceException.
        /// </summary>
        public T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        /// <summary>
        /// Walks depth-first, each control before its children, so a nested button is found like a
        /// top-level one.
        /// </summary>
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k)));

        public IEnumerable<Control> Visible => On(() => All(Form).Where(c => c.Visible).ToList());

        /// <summary>
        /// Shows matches substrings of this joined text, so expected text may span a line break
        /// inside one control but is not meant to span the " | " separators.
        /// </summary>
        public string Texts => On(() => string.Join(" | ", All(Form).Where(c => c.Visible && c.Text != "").Select(c => c.Text)));

        public void Shows(string text, int seconds = 20) => Wait.Until(() => Texts.Contains(text), seconds, () => "'" + text + "' is not shown: " + Texts);

        public void Click(string button)
        {
            // First throws if no visible button has exactly this text; the list is built on the UI
            // thread and the click is sent back to it.
            Button b = Visible.OfType<Button>().First(k => k.Text == button);
            On(() => b.PerformClick());
        }

        public void Type(string box, string text) => On(() => Field<TextBox>(box).Text = text);

        public void Enter(string code)
        {
            Type("codeBox6", code);
            Click("Continuar");
        }

        public void Dispose()
        {
            On(() => Form.Close());
            // Waits at most 10 s for the UI thread to end and does not fail if it takes longer.
            thread.Join(10000);
        }
    }
}
