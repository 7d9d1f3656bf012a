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
/// Drives the launcher as Program.Main joins it, on a thread of its own, with its settings folder
/// in a temporary XDG_DATA_HOME.
/// </summary>
internal static class Ui {
    static Ui() {
        var data = Path.Combine(Path.GetTempPath(), "velvalin-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var thread = new Thread(() => { foreach (var job in work.GetConsumingEnumerable()) job(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
    }
    /// <summary>
    /// Every launcher runs on this one thread: Mono's WinForms posts a BackgroundWorker's completion
    /// to the first thread that made a window.
    /// </summary>
    static readonly System.Collections.Concurrent.BlockingCollection<Action> work = new System.Collections.Concurrent.BlockingCollection<Action>();
    internal static string Settings { get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "RemoteDeskPreview"); } }
    internal static string Setting(string name) { var path = Path.Combine(Settings, name); return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }

    static Exception stepFailure;
    /// <summary>
    /// Runs test on the UI thread against a shown launcher, then closes it. The settings folder
    /// starts empty unless keepSettings; settings may then write files into it.
    /// </summary>
    internal static void Run(Action<Launcher> test, bool keepSettings = false, Action<string> settings = null) {
        // The managed Python environment stays: making it takes seconds.
        if (!keepSettings && Directory.Exists(Settings)) foreach (var entry in Directory.GetFileSystemEntries(Settings).Where(entry => Path.GetFileName(entry) != "runtime-v1")) { if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry); }
        Directory.CreateDirectory(Settings);
        if (settings != null) settings(Settings);
        File.Delete(System.Environment.GetEnvironmentVariable("XDG_OPEN_LOG"));
        Exception failure = null; var done = new ManualResetEventSlim();
        work.Add(() => {
            try {
                using (var launcher = new Launcher()) {
                    launcher.ShowOpening(); launcher.Show();
                    try { test(launcher); } catch (Exception error) { throw stepFailure ?? error; } finally { launcher.Close(); }
                    if (stepFailure != null) throw stepFailure;
                }
            } catch (Exception error) { failure = error; } finally { stepFailure = null; done.Set(); }
        });
        if (!done.Wait(300000)) throw new TimeoutException("The launcher did not finish: a dialog may be waiting.");
        if (failure != null) throw new Exception(failure.Message, failure);
    }

    internal static string Environment { get { return Path.Combine(Settings, "runtime-v1"); } }
    /// <summary>
    /// What the launcher opened through xdg-open (tests/opener) in this test.
    /// </summary>
    internal static string[] Opened() { var log = System.Environment.GetEnvironmentVariable("XDG_OPEN_LOG"); return File.Exists(log) ? File.ReadAllLines(log) : new string[0]; }
    internal static string Log(Launcher launcher) { return Field<TextBox>(launcher, "output").Text; }
    internal static string Status(Launcher launcher) { return Field<Label>(launcher, "status").Text; }
    internal static void Page(Launcher launcher, string title) { Find<HostNav>(launcher, item => item.Text == title).PerformClick(); }

    /// <summary>
    /// Installs the components with Account &amp; network's button unless they are ready.
    /// </summary>
    internal static void Prepare(Launcher launcher) {
        if (File.Exists(Path.Combine(Environment, "packages-ready"))) return;
        Page(launcher, "Account & network"); Field<Button>(launcher, "prepare").PerformClick();
        Until(() => !Field<System.ComponentModel.BackgroundWorker>(launcher, "installer").IsBusy, 120000);
    }
    /// <summary>
    /// Starts the host from Host overview and waits for its ready line.
    /// </summary>
    internal static void StartHost(Launcher launcher) {
        Prepare(launcher); Page(launcher, "Host overview");
        Field<Button>(launcher, "start").PerformClick();
        Until(() => Field<bool>(launcher, "hostReady"));
    }

    internal static void Until(Func<bool> done, int timeout = 30000) {
        var clock = Stopwatch.StartNew();
        while (!done()) {
            if (clock.ElapsedMilliseconds > timeout) throw new TimeoutException("Condition not met in time.");
            Application.DoEvents(); Thread.Sleep(15);
        }
    }

    /// <summary>
    /// Answers the dialogs the next click opens, one step per dialog in order of appearance, from
    /// a WinForms timer.
    /// </summary>
    internal static System.Windows.Forms.Timer Answer(params Action<Form>[] steps) {
        var pending = new Queue<Action<Form>>(steps); var seen = new HashSet<Form>(); var busy = false;
        var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += delegate {
            if (busy || pending.Count == 0) return;
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible && form.Modal && !seen.Contains(form));
            if (dialog == null) return;
            seen.Add(dialog); busy = true;
            // A failed step closes its dialog, so that the test goes on to report it.
            try { pending.Dequeue()(dialog); } catch (Exception error) { stepFailure = error; pending.Clear(); dialog.Close(); } finally { busy = false; if (pending.Count == 0) timer.Dispose(); }
        };
        timer.Start(); return timer;
    }

    /// <summary>
    /// The text of one of Mono's message boxes.
    /// </summary>
    internal static string MessageText(Form box) { return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box); }
    internal static void Click(Control root, string caption) { Later(root, Find<Button>(root, item => item.Text.Replace("&", "") == caption).PerformClick); }
    /// <summary>
    /// A click that opens a dialog runs after the current step has returned.
    /// </summary>
    internal static void Later(Control root, Action action) { root.BeginInvoke(action); }

    internal static T Find<T>(Control root, Func<T, bool> match) where T : Control {
        var found = All(root).OfType<T>().FirstOrDefault(match);
        if (found == null) throw new InvalidOperationException("No " + typeof(T).Name + " found.");
        return found;
    }
    internal static IEnumerable<Control> All(Control root) { foreach (Control child in root.Controls) { yield return child; foreach (var inner in All(child)) yield return inner; } }
    internal static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }
    internal static void Call(object owner, string name, params object[] arguments) { owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, arguments); }
}
