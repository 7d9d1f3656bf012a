/*
 * Builds the launcher three times, each with a different runtime.zip in its publisher folder. Each
 * build runs under mono with --self-test into a fresh folder, and the test checks the exit code,
 * the extracted files and the messages.
 */
using System;
using System.IO;
using Xunit;

public class RuntimeTests {
    /// <summary>
    /// Item2 joins standard output and standard error, so a refusal message is found in either.
    /// </summary>
    static Tuple<int, string> SelfTest(string launcher, string folder) { return Publisher.Run("mono", "\"" + launcher + "\" --self-test \"" + folder + "\""); }

    [Fact]
    public void SelfTestExtractsABundledRuntimeAndRefusesABadArchive() {
        var target = Path.Combine(Path.GetTempPath(), "velvalin-runtime-" + Guid.NewGuid().ToString("N"));
        var good = Publisher.Build("runtime", folder => Publisher.Zip(Path.Combine(folder, "runtime.zip"), "runtime/python.exe", "runtime/Lib/site.py"));
        // Each zip entry's content is its own name, so the extracted python.exe reads back as its
        // path.
        Assert.Equal(0, SelfTest(good, Path.Combine(target, "good")).Item1);
        Assert.Equal("runtime/python.exe", File.ReadAllText(Path.Combine(target, "good", "runtime", "python.exe")));
        Assert.True(File.Exists(Path.Combine(target, "good", "host.py")));

        var escaping = Publisher.Build("runtime-escaping", folder => Publisher.Zip(Path.Combine(folder, "runtime.zip"), "runtime/python.exe", "../escaped.txt"));
        var refused = SelfTest(escaping, Path.Combine(target, "escaping"));
        Assert.NotEqual(0, refused.Item1);
        Assert.Contains("Invalid runtime archive entry.", refused.Item2);
        // Resolved from target/escaping, the entry ../escaped.txt would land here.
        Assert.False(File.Exists(Path.Combine(target, "escaped.txt")));

        // A runtime missing python.exe fails even though the archive has other entries.
        var missing = Publisher.Build("runtime-missing", folder => Publisher.Zip(Path.Combine(folder, "runtime.zip"), "runtime/pythonw.exe"));
        refused = SelfTest(missing, Path.Combine(target, "missing"));
        Assert.NotEqual(0, refused.Item1);
        Assert.Contains("Runtime archive is missing runtime/python.exe.", refused.Item2);
    }
}
