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
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
    }
    internal static string Settings { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteDeskPreview"); } }
    internal static string Setting(string name) { var path = Path.Combine(Settings, name); return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }

    /// <summary>
    /// Runs test on an STA thread against a shown launcher, then closes it. The settings folder
    /// starts empty unless keepSettings.
    /// </summary>
    internal static void Run(Action<Launcher> test, bool keepSettings = false) {
        if (!keepSettings && Directory.Exists(Settings)) Directory.Delete(Settings, true);
        Exception failure = null;
        var thread = new Thread(() => {
            try {
                using (var launcher = new Launcher()) {
                    launcher.ShowOpening(); launcher.Show();
                    try { test(launcher); } finally { launcher.Close(); }
                }
            } catch (Exception error) { failure = error; }
        });
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); thread.Join();
        if (failure != null) throw new Exception(failure.Message, failure);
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
            try { pending.Dequeue()(dialog); } finally { busy = false; if (pending.Count == 0) timer.Dispose(); }
        };
        timer.Start(); return timer;
    }

    /// <summary>
    /// The text of one of Mono's message boxes.
    /// </summary>
    internal static string MessageText(Form box) { return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box); }
    internal static void Click(Control root, string caption) { Later(root, Find<Button>(root, item => item.Text == caption).PerformClick); }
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
