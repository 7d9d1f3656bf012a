using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

/// <summary>
/// Builds the launcher as a publisher does, with -p:PublisherFolder, into a folder of the tests.
/// </summary>
internal static class Publisher {
    static readonly string root = Path.Combine(Path.GetTempPath(), "velvalin-publisher-" + Guid.NewGuid().ToString("N"));
    internal static string Repository { get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Publisher).Assembly.Location), "..", "..", "..", "..")); } }

    /// <summary>
    /// fill puts the publisher's files into the folder it is given; the result is the built exe.
    /// </summary>
    internal static string Build(string name, Action<string> fill, string version = null) {
        var folder = Path.Combine(root, name); var files = Path.Combine(folder, "publisher");
        Directory.CreateDirectory(files); fill(files);
        var arguments = "build \"" + Path.Combine(Repository, "src", "VelvaLin-Connect.csproj") + "\" --no-restore -c Release -nologo -v q -p:PublisherFolder=\"" + files + "\" -p:IntermediateOutputPath=\"" + Path.Combine(folder, "obj") + "/\" -o \"" + Path.Combine(folder, "bin") + "\"" + (version == null ? "" : " -p:Version=" + version);
        var build = Run("dotnet", arguments);
        Assert.True(build.Item1 == 0, build.Item2);
        return Path.Combine(folder, "bin", "VelvaLin-Connect.exe");
    }

    /// <summary>
    /// Runs a program to its end: its exit code and everything it wrote.
    /// </summary>
    internal static Tuple<int, string> Run(string program, string arguments) {
        var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var process = Process.Start(info)) {
            var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            return Tuple.Create(process.ExitCode, output.Result + error.Result);
        }
    }

    /// <summary>
    /// A self-signed TLS certificate and key for 127.0.0.1, as PEM files.
    /// </summary>
    internal static void Certificate(string certificate, string key) {
        var made = Run("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -days 2 -keyout \"" + key + "\" -out \"" + certificate + "\"");
        Assert.True(made.Item1 == 0, made.Item2);
    }

    internal static void Zip(string path, params string[] entries) {
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create)) foreach (var entry in entries) using (var writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write(entry);
    }
}
