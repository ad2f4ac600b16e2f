using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets data, launcher and game folders of its own under one temporary folder, and opens
/// the launcher through Program.Main on a UI thread of its own, against the stand-ins of stubs/.
/// </summary>
public abstract class LauncherTest : IDisposable
{
    protected readonly string Data = Path.Combine(Path.GetTempPath(), "brasserie-test-" + Guid.NewGuid().ToString("N"));
    protected readonly string Served = Environment.GetEnvironmentVariable("STANDIN_DATA");
    protected string Game { get { return Path.Combine(Data, "game"); } }
    protected string Item { get { return Path.Combine(Game, "Data", "script", "item.sct"); } }
    internal LoginForm Form;
    /// <summary>
    /// One UI thread serves every test in turn: Mono's WinForms posts async continuations to the
    /// first UI thread it saw, so a launcher on a later thread would never resume.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<string[]> Launches = StartUiThread();
    private static readonly AutoResetEvent Closed = new AutoResetEvent(false);
    private static System.Collections.Concurrent.BlockingCollection<string[]> StartUiThread()
    {
        var launches = new System.Collections.Concurrent.BlockingCollection<string[]>();
        Thread ui = new Thread(() => { foreach (string[] args in launches.GetConsumingEnumerable()) { try { typeof(LoginForm).Assembly.EntryPoint.Invoke(null, new object[] { args }); } finally { Closed.Set(); } } }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA); ui.Start();
        return launches;
    }

    protected LauncherTest()
    {
        Directory.CreateDirectory(Path.Combine(Data, "launcher"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("EXPLORER_LOG", Path.Combine(Data, "explorer.log"));
        LauncherExtras.SettingsPath = Path.Combine(Data, "BrasserieLauncher", "preferences.json");
        MobileLauncherSupport.TicketPath = Path.Combine(Data, "BrasserieLauncher", "mobile-host-ticket.bin");
        IntegratedLauncher.Root = IntegratedLauncher.GameRoot = Path.Combine(Data, "launcher");
        LauncherDiagnostic.Enabled = false;
    }

    /// <summary>
    /// Runs Program.Main with the switches given and waits for its window to be shown.
    /// </summary>
    protected void Open(params string[] args)
    {
        Closed.Reset(); Launches.Add(args);
        Wait(() => (Form = Application.OpenForms.OfType<LoginForm>().FirstOrDefault()) != null && Form.IsHandleCreated && On(() => Form.Visible));
    }
    protected void Reopen(params string[] args) { Close(); Form = null; Open(args); }
    protected T On<T>(Func<T> read) { return (T)Form.Invoke(read); }
    protected void Do(Action action) { Form.Invoke(action); }
    protected T Field<T>(string name) { return On(() => (T)typeof(LoginForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form)); }
    protected string Text(string field) { Control control = Field<Control>(field); return On(() => control.Text); }
    protected Control Find(string text) { return On(() => All(Form).First(c => c.Text == text)); }
    private static IEnumerable<Control> All(Control parent) { foreach (Control control in parent.Controls) { yield return control; foreach (Control inner in All(control)) yield return inner; } }
    /// <summary>
    /// Clicks without waiting, since a handler may open a message box.
    /// </summary>
    protected void Click(string text) { IButtonControl button = (IButtonControl)Find(text); Wait(() => !Field<bool>("busy")); Form.BeginInvoke((Action)(() => button.PerformClick())); }
    protected void Type(string field, string text) { Control box = Field<Control>(field); Do(() => box.Text = text); }
    protected void Check(string text, bool value) { CheckBox box = (CheckBox)Find(text); Do(() => box.Checked = value); }
    protected void WaitStatus(string start) { try { Wait(() => Text("status").StartsWith(start)); } catch (TimeoutException) { throw new TimeoutException("status: " + Text("status") + " " + Field<string>("lastIssue")); } }
    /// <summary>
    /// Waits for a message box and closes it, returning the launcher's last recorded issue.
    /// </summary>
    protected string Dismiss()
    {
        Form box = null;
        Wait(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null);
        box.Invoke((Action)box.Close);
        return Field<string>("lastIssue");
    }
    protected static void Wait(Func<bool> done, int seconds = 60)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done()) { if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException(); Thread.Sleep(100); }
    }
    protected string ClientFile(string relative) { return Path.Combine(Served, "client", relative); }
    protected void Patched() { IntegratedLauncher.SelectGameFolder(Game); Open("--updated"); WaitStatus("준비 완료"); }
    /// <summary>
    /// Starts the game stand-in from the game folder, as the launcher would, and returns it.
    /// </summary>
    protected Process StartGame() { return Process.Start(new ProcessStartInfo(Path.Combine(Game, "Mixmaster.exe"), "test") { UseShellExecute = false }); }
    /// <summary>
    /// The launcher refuses to close while busy, and auto-launch can make it busy again, so closing
    /// is asked again until Program.Main has returned. A message box a failed test left open goes
    /// first, so the next test gets a launcher of its own.
    /// </summary>
    private void Close()
    {
        if (Form == null) return;
        Wait(() => { try { foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList()) box.Invoke((Action)box.Close); if (!Field<bool>("busy")) Do(Form.Close); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { } return Closed.WaitOne(500); });
    }
    /// <summary>
    /// A process's arguments, NUL-separated, or "" once it has gone.
    /// </summary>
    protected static string CommandLine(Process process) { try { return File.ReadAllText("/proc/" + process.Id + "/cmdline"); } catch (IOException) { return ""; } }
    public void Dispose()
    {
        Close();
        // Every process started from this test's folders is ended by its id.
        foreach (Process process in Process.GetProcesses()) using (process) try { if (CommandLine(process).Contains(Data)) process.Kill(); } catch (InvalidOperationException) { } catch (UnauthorizedAccessException) { }
        Thread.Sleep(200);
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}
