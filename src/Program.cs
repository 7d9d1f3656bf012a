/*
 * Unpacks files embedded in the executable and starts the launcher window. Resources prefixed
 * "payload." are copied flat into a folder, and an optional "runtime." zip resource is unpacked
 * beneath it, with each entry path checked to stay inside that folder. Main either hands off to
 * WindowsUpdates.ApplyOnExit, runs both extraction steps as a self-test, or shows the Launcher
 * form on the message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// These are resource names with the prefix stripped, and Extract adds the prefix back to open
    /// each stream, so "payload.app.py" is written as "app.py".
    /// </summary>
    internal static readonly string[] Files = Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(name => name.StartsWith("payload.", StringComparison.Ordinal)).Select(name => name.Substring("payload.".Length)).ToArray();
    /// <summary>
    /// SingleOrDefault yields null when no resource matches and throws when more than one does.
    /// </summary>
    internal static readonly string RuntimeResource = Assembly.GetExecutingAssembly().GetManifestResourceNames().SingleOrDefault(name => name.StartsWith("runtime.", StringComparison.Ordinal));

    internal static void ScaleDialog(Form dialog)
    {
        dialog.SuspendLayout();
        dialog.AutoScaleMode = AutoScaleMode.Dpi;
        dialog.AutoScaleDimensions = new SizeF(96F, 96F);
        dialog.ResumeLayout(true);
    }

    internal static void ExtractRuntime(string folder)
    {
        // The trailing separator makes the prefix check match whole folder names, so a sibling
        // such as "out2" does not pass as being inside "out".
        string root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(RuntimeResource))
        using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string path = Path.GetFullPath(Path.Combine(folder, entry.FullName));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid runtime archive entry.");
                // An entry with an empty Name is a directory entry.
                if (entry.Name.Length == 0) Directory.CreateDirectory(path);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // CreateNew throws if the file already exists, so extracting twice into the
                    // same folder fails instead of overwriting.
                    using (Stream source = entry.Open()) using (FileStream target = File.Open(path, FileMode.CreateNew, FileAccess.Write)) source.CopyTo(target);
                }
            }
        }
        if (!File.Exists(Path.Combine(folder, "runtime", "python.exe"))) throw new IOException("Runtime archive is missing runtime/python.exe.");
    }

    internal static void Extract(string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (string file in Files)
        {
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload." + file))
            {
                if (input == null) throw new IOException("Missing resource " + file);
                using (FileStream output = File.Create(Path.Combine(folder, file))) input.CopyTo(output);
            }
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--finish-signed-update") return WindowsUpdates.ApplyOnExit(args[1]);
        if (args.Length == 2 && args[0] == "--self-test")
        {
            Extract(args[1]);
            // The runtime is unpacked only when its resource exists, and Extract has already
            // created the folder.
            if (RuntimeResource != null) ExtractRuntime(args[1]);
            return 0;
        }
        // Per-monitor DPI awareness is set in App.config, where Windows Forms reads it.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (Launcher launcher = new Launcher())
        {
            launcher.ShowOpening();
            Application.Run(launcher);
        }
        return 0;
    }
}
