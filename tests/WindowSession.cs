using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ensure.Tests
{
    /// <summary>
    /// Starts the program as a user does (Program.Main on a UI thread, stubs/bin first on PATH) on a state file of
    /// the agent stand-in written from its sample, and reaches the window's controls by name.
    /// </summary>
    public sealed class WindowSession : IDisposable
    {
        public static readonly string Stubs = FindStubs();
        public const string SampleStatus = "Default: 2 of 8 checks need attention.";

        // Mono posts every await's continuation to a control made on the first UI thread, so each window runs on
        // that one thread.
        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        public readonly string StatePath = Path.GetTempFileName();
        public readonly string OpenedLog = Path.GetTempFileName();
        public readonly ManualResetEventSlim Ended = new();
        public Form Window { get; private set; }

        public WindowSession(Action<JsonNode> editState = null)
        {
            StopAgent();
            EditState(state =>
            {
                state["ingress_port"] = FreePort();
                editState?.Invoke(state);
            }, File.ReadAllText(Path.Combine(Stubs, "agent", "state.json")));
            Environment.SetEnvironmentVariable("ENSURE_AGENT_STATE", StatePath);
            Environment.SetEnvironmentVariable("ENSURE_OPENED_LOG", OpenedLog);
            var binPath = Path.Combine(Stubs, "bin");
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(binPath))
                Environment.SetEnvironmentVariable("PATH", binPath + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            UiWork.Add(() =>
            {
                // An earlier window that Application.Exit closed from a worker thread may have left its quit
                // message behind, which would end this one at once.
                Application.DoEvents();
                try { Program.Main(); }
                finally { Ended.Set(); }
            });
            WaitFor(() => (Window = Application.OpenForms.OfType<Form1>().LastOrDefault(f => f.IsHandleCreated)) != null, "the window");
        }

        public void EditState(Action<JsonNode> edit, string json = null)
        {
            var state = JsonNode.Parse(json ?? File.ReadAllText(StatePath));
            edit(state);
            File.WriteAllText(StatePath, state.ToJsonString());
        }

        public T Ui<T>(Func<T> read) => (T)Window.Invoke(read);

        public T Find<T>(string name) where T : Control => Ui(() => (T)Window.Controls.Find(name, true).Single());

        public string Text(string name) => Ui(() => Find<Control>(name).Text);

        public void Click(string name)
        {
            WaitFor(() => Ui(() => Find<Button>(name).Enabled), name + " to be enabled");
            Ui(() => { Find<Button>(name).PerformClick(); return true; });
        }

        // A click on a control that has no PerformClick, such as a tenant row or a link.
        public void Click(Control control) => Ui(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, [EventArgs.Empty]));

        public void ClickLink(LinkLabel link) => Ui(() => typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]));

        // What stubs/bin/explorer and control.exe were asked to open.
        public void WaitForOpened(string line) => WaitFor(() => File.ReadAllLines(OpenedLog).Contains(line), line);

        public T[] MainPanel<T>() where T : Control => Ui(() => Find<Panel>("mainPanel").Controls.OfType<T>().ToArray());

        public string[] TenantRows() => Ui(() => Find<FlowLayoutPanel>("tenantList").Controls.Cast<Control>().Select(row => row.Controls[0].Text).ToArray());

        public void WaitForText(string name, string text) => WaitFor(() => Text(name) == text, $"{name} to read \"{text}\" (it reads \"{Text(name)}\")");

        // The status is shown once its message is and Recheck is enabled again, after the last row. Every test
        // waits for it before the window closes: a request cut off by the close would show a message box.
        public void WaitForStatus(string message) =>
            WaitFor(() => Text("statusLbl") == message && Ui(() => Find<Button>("recheckBtn").Enabled), $"the status \"{message}\" (it reads \"{Text("statusLbl")}\")");

        // Answers the message box with this caption and tells whether the window's own thread shows it.
        public bool Answer(string caption, DialogResult answer)
        {
            Form box = null;
            WaitFor(() => (box = Ui(() => Application.OpenForms.OfType<Form>().FirstOrDefault(f => f != Window && f.Text == caption))) != null, $"the message \"{caption}\"");
            var onWindowThread = Ui(() => !box.InvokeRequired);
            box.Invoke(new Action(() => box.DialogResult = answer));
            return onWindowThread;
        }

        public bool Animating() => Ui(() => typeof(Form1).GetField("_statusAniCts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window) != null);

        public void WaitForRecheck() => WaitFor(() => Ui(() => Find<Button>("recheckBtn").Enabled) && !Animating(), "Recheck to be enabled and the status animation to stop");

        public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > until) throw new TimeoutException("waited in vain for " + what);
                Thread.Sleep(100);
            }
        }

        public static Process[] Agents() => Process.GetProcessesByName("ensure-assessment-service");

        public static void StopAgent()
        {
            foreach (var agent in Agents())
            {
                agent.Kill();
                agent.WaitForExit();
            }
        }

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (var action in work.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindStubs()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return Path.Combine(dir, "stubs");
        }

        public void Dispose()
        {
            if (!Ended.IsSet && Window.IsHandleCreated) Window.BeginInvoke(new Action(Application.Exit));
            Assert.True(Ended.Wait(TimeSpan.FromSeconds(30)), "the program did not end");
            StopAgent();
            File.Delete(StatePath);
            File.Delete(OpenedLog);
        }
    }
}
