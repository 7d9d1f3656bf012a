/*
 * Exercises the update path end to end against a local HTTPS feed. Feed starts a python3 server
 * process on a fresh temporary folder, trusts that server's certificate for the whole process, and
 * writes a signed release.json, its signature and a portable asset for each Publish call. The
 * tests then drive the launcher's update source dialog and check button, the stage and install
 * helper run through mono, and the catalog and source parsers, each against what Feed published.
 * Feed sets the process-wide certificate callback when built and clears it on Dispose, so two live
 * feeds would overwrite each other's callback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// A signed feed served over HTTPS on 127.0.0.1 with a certificate that only this test process
/// trusts, signed with the test key in data/.
/// </summary>
public sealed class Feed : IDisposable {
    static readonly string data = Path.Combine(Publisher.Repository, "tests", "data");
    /// <summary>
    /// The public half that catalogs are verified against; the accepted catalog in the third test
    /// only verifies if Sign's update-key.xml pairs with it.
    /// </summary>
    internal static readonly string PublicKey = File.ReadAllText(Path.Combine(data, "publisher", "update.public.xml"));
    /// <summary>
    /// The 1.2.0 release: a keyed build with that version.
    /// </summary>
    internal static readonly Lazy<string> Release = new Lazy<string>(() => Publisher.Build("release-1.2.0", folder => File.Copy(Path.Combine(data, "publisher", "update.public.xml"), Path.Combine(folder, "update.public.xml")), "1.2.0"));
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each Feed gets its own folder and
    /// parallel instances do not share files.
    /// </summary>
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "velvalin-feed-" + Guid.NewGuid().ToString("N"));
    internal readonly string Address;
    readonly Process server;

    public Feed() {
        Directory.CreateDirectory(Folder);
        // Certificate and key are written next to Folder rather than inside it, as Folder.cert and
        // Folder.key.
        string certificate = Folder + ".cert", key = Folder + ".key";
        Publisher.Certificate(certificate, key);
        // GetCertHashString is the SHA-1 thumbprint in hex; only a certificate with exactly this
        // thumbprint is let through below.
        var trusted = new X509Certificate2(certificate).GetCertHashString();
        // The callback is process-wide: any HTTPS request in the test process passes if it
        // validates normally or presents this certificate, until Dispose resets it.
        ServicePointManager.ServerCertificateValidationCallback = (sender, presented, chain, errors) => errors == SslPolicyErrors.None || (presented != null && presented.GetCertHashString() == trusted);
        // Each argument is wrapped in double quotes so temp paths with spaces stay single
        // arguments; stdout is redirected because the server reports its port there.
        server = Process.Start(new ProcessStartInfo("python3", string.Join(" ", new[] { Path.Combine(data, "..", "feed.py"), Folder, certificate, key }.Select(item => "\"" + item + "\""))) { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the server prints its first line, which is taken as the port, so Address is
        // only usable once the server is listening.
        Address = "https://127.0.0.1:" + server.StandardOutput.ReadLine() + "/";
    }
    /// <summary>
    /// Resetting the callback to null restores default certificate validation for later tests.
    /// </summary>
    public void Dispose() { server.Kill(); ServicePointManager.ServerCertificateValidationCallback = null; }

    /// <summary>
    /// RSACryptoServiceProvider.SignData hashes with SHA-256 and signs with PKCS#1 v1.5; the result
    /// is Base64 so it can be written as text to release.json.sig.
    /// </summary>
    internal static string Sign(byte[] bytes) { using (var rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(File.ReadAllText(Path.Combine(data, "update-key.xml"))); return Convert.ToBase64String(rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"))); } }
    /// <summary>
    /// JSON is built by concatenation with no escaping, so file names must not contain quotes or
    /// backslashes.
    /// </summary>
    internal static string Asset(string file, byte[] bytes) { return "{\"file\": \"" + file + "\", \"sha256\": \"" + WindowsUpdates.Digest(bytes) + "\", \"size\": " + bytes.Length + "}"; }
    /// <summary>
    /// portable is a raw JSON fragment from Asset; the installer asset always describes a single
    /// byte {1}, so its hash and size never vary with the test.
    /// </summary>
    internal static byte[] Catalog(string version, string portable, string product = "VelvaLin Connect") {
        return Encoding.UTF8.GetBytes("{\"schema\": 1, \"product\": \"" + product + "\", \"version\": \"" + version + "\", \"portable\": " + portable + ", \"installer\": " + Asset("VelvaLin-Connect-Setup-" + version + ".exe", new byte[] { 1 }) + "}");
    }

    /// <summary>
    /// Publishes release.json and its signature for version with the given portable asset; sign
    /// may spoil the signature and asset the file served.
    /// </summary>
    internal void Publish(string version, byte[] portable, Func<byte[], string> sign = null, byte[] served = null) {
        // The asset entry describes portable, not served, so passing a different served array
        // makes the downloaded file miss the declared size and hash.
        var name = "VelvaLin-Connect-" + version + ".exe"; var catalog = Catalog(version, Asset(name, portable));
        File.WriteAllBytes(Path.Combine(Folder, "release.json"), catalog);
        // The signature covers the exact catalog bytes; a sign delegate that signs anything else
        // makes verification fail while the catalog still parses.
        File.WriteAllText(Path.Combine(Folder, "release.json.sig"), (sign ?? Sign)(catalog));
        File.WriteAllBytes(Path.Combine(Folder, name), served ?? portable);
    }
}

public class UpdateTests {
    /// <summary>
    /// Reads the status label the update checks write to.
    /// </summary>
    static string Message(Launcher launcher) { return Ui.Field<Label>(launcher, "updateMessage").Text; }
    /// <summary>
    /// Clicking starts a check in the background; the wait ends when the launcher's
    /// checkingForUpdate flag drops back to false.
    /// </summary>
    static void Check(Launcher launcher) { Ui.Field<Button>(launcher, "checkUpdate").PerformClick(); Ui.Until(() => !Ui.Field<bool>(launcher, "checkingForUpdate")); }

    [Fact]
    public void UpdateSourceAndCheckUpdatesStageOnlyAVerifiedNewerVersion() {
        using (var feed = new Feed()) {
            var release = File.ReadAllBytes(Feed.Release.Value);
            Ui.Run(launcher => {
                Ui.Page(launcher, "Account & network");
                // Waits out the check made at startup: until the message leaves its "Current
                // version" text and no check is running.
                Ui.Until(() => !Message(launcher).StartsWith("Current version") && !Ui.Field<bool>(launcher, "checkingForUpdate"));
                Assert.Equal("Set the update source provided by the publisher.", Message(launcher));
                var refusals = new System.Collections.Generic.List<string>(); Form dialog = null;
                // Types into the first TextBox of the open dialog and saves; dialog is captured by
                // the first Answer handler before this runs.
                Action<string> enter = text => { Ui.Find<TextBox>(dialog, item => true).Text = text; Ui.Click(dialog, "Save"); };
                Action<Form> refused = box => { refusals.Add(Ui.MessageText(box)); box.Close(); };
                feed.Publish("1.0.0", new byte[] { 1, 2, 3 });
                // Handlers answer the windows in the order they open: the source dialog gets a
                // folder path, the first refusal box a plain HTTP address, the second refusal box
                // the feed address.
                Ui.Answer(form => { dialog = form; enter("/srv/updates"); }, box => { refused(box); enter("http://127.0.0.1:1/release.json"); }, box => { refused(box); enter(feed.Address); });
                Ui.Field<Button>(launcher, "changeFeed").PerformClick();
                // Both the folder path and the HTTP address are refused with the same message.
                Assert.Equal(Enumerable.Repeat("Enter a complete HTTPS URL or folder path, and check that the settings folder is writable.", 2), refusals);
                // The saved source is the entered address with release.json appended.
                Assert.Equal(feed.Address + "release.json", Ui.Setting("update-feed.txt"));
                // Saving checks at once: the same version is up to date.
                Ui.Until(() => !Ui.Field<bool>(launcher, "checkingForUpdate"));
                Assert.Equal("Up to date · 1.0.0", Message(launcher));
                // The signature covers the bytes of "other", not the catalog, so this release must
                // be rejected.
                feed.Publish("1.2.0", release, sign: bytes => Feed.Sign(Encoding.UTF8.GetBytes("other")));
                Check(launcher);
                Assert.Equal("Could not fetch or verify the update. A retry is scheduled.", Message(launcher));
                // One extra zero byte makes the served file one byte longer than the declared size
                // and changes its SHA-256.
                feed.Publish("1.2.0", release, served: release.Concat(new byte[] { 0 }).ToArray());
                Check(launcher);
                Assert.Equal("Could not fetch or verify the update. A retry is scheduled.", Message(launcher));
                // After both failed checks nothing has been staged for the running assembly.
                Assert.Null(WindowsUpdates.Pending(typeof(Launcher).Assembly.Location));
                feed.Publish("1.2.0", release);
                Check(launcher);
                Assert.Equal("Version 1.2.0 downloaded. Close the app to install.", Message(launcher));
                // Closing would replace the tests' own launcher: the stage is dropped first.
                typeof(Launcher).GetField("stagedUpdate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(launcher, null);
                Directory.Delete(Path.Combine(Ui.Settings, "updates"), true);
                // A blank entry clears the source.
                Ui.Answer(form => { dialog = form; enter(""); });
                Ui.Field<Button>(launcher, "changeFeed").PerformClick();
                Ui.Until(() => !Ui.Field<bool>(launcher, "checkingForUpdate"));
                Assert.Equal("", Ui.Setting("update-feed.txt"));
                Assert.Equal("Set the update source provided by the publisher.", Message(launcher));
            });
        }
    }

    static string Quote(string path) { return "\"" + path + "\""; }
    /// <summary>
    /// Cache folder of a target: the first 32 hex characters of the digest of its full path in
    /// upper case, so paths differing only in letter case share one folder.
    /// </summary>
    static string Cache(string target) { return Path.Combine(Ui.Settings, "updates", WindowsUpdates.Digest(Encoding.UTF8.GetBytes(Path.GetFullPath(target).ToUpperInvariant())).Substring(0, 32)); }

    [Fact]
    public void TheHelperReplacesThePortableExeOnCloseOrLeavesAFailureMark() {
        using (var feed = new Feed()) {
            var release = File.ReadAllBytes(Feed.Release.Value);
            feed.Publish("1.2.0", release);
            // Two copies of the launcher in separate folders get separate cache folders, so one
            // can be installed cleanly and the other spoiled.
            var folder = Path.Combine(Path.GetTempPath(), "velvalin-app-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, "VelvaLin-Connect.exe"), other = Path.Combine(folder, "Other", "VelvaLin-Connect.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(other));
            File.Copy(typeof(Launcher).Assembly.Location, target); File.Copy(target, other);
            Assert.Equal(new Version(1, 2, 0), WindowsUpdates.Stage(feed.Address, target));
            Assert.Equal(new Version(1, 2, 0), WindowsUpdates.Pending(target));
            // The helper mode run directly, before any install is queued, is expected to return 2
            // as the first item of Publisher.Run's result.
            Assert.Equal(2, Publisher.Run("mono", Quote(target) + " --finish-signed-update " + Quote(target)).Item1);
            WindowsUpdates.QueueInstall(target);
            // The install runs in another process; the wait allows up to 60000 ms for its pending
            // marker to disappear.
            Ui.Until(() => !File.Exists(Path.Combine(Cache(target), "pending")), 60000);
            Assert.Equal(release, File.ReadAllBytes(target));
            Assert.Empty(Directory.GetDirectories(Cache(target)));
            Assert.False(WindowsUpdates.LastApplyFailed(target));
            // A stage that no longer verifies is not applied, and the failure is kept.
            WindowsUpdates.Stage(feed.Address, other);
            // The staged asset lives under a folder named by the digest of release.json; appending
            // "x" breaks its hash so the helper must refuse it.
            File.AppendAllText(Path.Combine(Cache(other), WindowsUpdates.Digest(File.ReadAllBytes(Path.Combine(feed.Folder, "release.json"))), "VelvaLin-Connect-1.2.0.exe"), "x");
            WindowsUpdates.QueueInstall(other);
            Ui.Until(() => WindowsUpdates.LastApplyFailed(other), 60000);
            // The refused install leaves other byte for byte equal to the original launcher.
            Assert.Equal(File.ReadAllBytes(typeof(Launcher).Assembly.Location), File.ReadAllBytes(other));
        }
    }

    [Fact]
    public void TheCatalogAndTheSourceRefuseWhatTheyAreWrittenToRefuse() {
        var asset = Feed.Asset("VelvaLin-Connect-1.2.0.exe", new byte[] { 1 });
        Func<byte[], UpdateCatalog> read = raw => UpdateCatalog.Read(raw, Feed.Sign(raw), Feed.PublicKey);
        Assert.Equal(new Version(1, 2, 0), read(Feed.Catalog("1.2.0", asset)).Version);
        // Each entry breaks one rule: product name, a two- or four-part or zero-padded version, an
        // asset name for another version, size 0, 536870913 (one byte past 512 MiB), a fractional
        // size, a malformed hash, or 16385 spaces.
        var refused = new[] {
            Feed.Catalog("1.2.0", asset, "Other product"), Feed.Catalog("1.2", asset), Feed.Catalog("1.2.0.0", asset), Feed.Catalog("01.2.0", asset),
            Feed.Catalog("1.2.0", Feed.Asset("VelvaLin-Connect-9.9.9.exe", new byte[] { 1 })),
            Feed.Catalog("1.2.0", asset.Replace("\"size\": 1", "\"size\": 0")), Feed.Catalog("1.2.0", asset.Replace("\"size\": 1", "\"size\": 536870913")), Feed.Catalog("1.2.0", asset.Replace("\"size\": 1", "\"size\": 1.5")),
            Feed.Catalog("1.2.0", asset.Replace("\"sha256\": \"", "\"sha256\": \"x")), Encoding.UTF8.GetBytes(new string(' ', 16385)),
        };
        foreach (var raw in refused) Assert.Throws<InvalidDataException>(() => read(raw));
        var good = Feed.Catalog("1.2.0", asset);
        // A valid signature over a different catalog (1.3.0) must not verify this one.
        Assert.Throws<InvalidDataException>(() => UpdateCatalog.Read(good, Feed.Sign(Feed.Catalog("1.3.0", asset)), Feed.PublicKey));
        // Refused addresses: plain HTTP, user info in the URL, a file other than release.json, a
        // query string and a folder path.
        foreach (var address in new[] { "http://127.0.0.1/release.json", "https://user@127.0.0.1/release.json", "https://127.0.0.1/feed.json", "https://127.0.0.1/release.json?x=1", "/srv/updates" })
            Assert.Throws<FormatException>(() => new ReleaseSource(address));
        using (var feed = new Feed()) {
            feed.Publish("1.0.0", new byte[] { 1 });
            // The request under moved/ is treated as a redirect, and the source refuses to follow
            // it.
            Assert.Equal("Invalid update redirect.", Assert.Throws<InvalidDataException>(() => new ReleaseSource(feed.Address + "moved/").Read("release.json", 65536)).Message);
            // A 10-byte limit is far below the catalog's length, so the read must stop with an
            // error rather than truncate.
            Assert.Throws<InvalidDataException>(() => new ReleaseSource(feed.Address).Read("release.json", 10));
            Assert.Throws<InvalidDataException>(() => new ReleaseSource(feed.Address).Read("../release.json", 65536));
        }
    }
}
