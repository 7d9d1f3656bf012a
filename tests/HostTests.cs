using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

public class HostTests {
    [Fact]
    public void InstallComponentsMakesTheManagedEnvironment() {
        if (Directory.Exists(Ui.Environment)) Directory.Delete(Ui.Environment, true);
        Ui.Run(launcher => {
            Ui.Prepare(launcher);
            Assert.True(File.Exists(Path.Combine(Ui.Environment, "Scripts", "python.exe")));
            Assert.True(File.Exists(Path.Combine(Ui.Environment, "packages-ready")));
            Assert.Contains("Components are ready.", Ui.Log(launcher));
            Assert.Equal("Host stopped", Ui.Status(launcher));
        });
    }

    [Fact]
    public void TheFirstStartOffersTheInstallThenStarts() {
        Ui.Run(launcher => {
            Ui.Prepare(launcher);
            File.Delete(Path.Combine(Ui.Environment, "packages-ready"));
            string question = null;
            Ui.Answer(box => { question = Ui.MessageText(box); Ui.Click(box, "Yes"); });
            Ui.Page(launcher, "Host overview");
            Ui.Field<Button>(launcher, "start").PerformClick();
            Ui.Until(() => Ui.Field<bool>(launcher, "hostReady"), 120000);
            Assert.Equal("This session requires Python host components. Install them and continue?", question);
            Assert.Equal("Host running · This computer only", Ui.Status(launcher));
        });
    }

    [Fact]
    public void StartShowsTheMaskedCodeAndOpensTheDashboardUntilStopped() {
        Ui.Run(launcher => {
            Ui.StartHost(launcher);
            Assert.Equal("Host running · This computer only", Ui.Status(launcher));
            Ui.Until(() => Ui.Field<TextBox>(launcher, "pairing").Text.Length > 0);
            var pairing = Ui.Field<TextBox>(launcher, "pairing");
            Assert.Matches(@"\A\d{3}-\d{3}\z", pairing.Text);
            Assert.True(pairing.UseSystemPasswordChar);
            Assert.DoesNotContain(pairing.Text, Ui.Log(launcher));
            Ui.Until(() => Ui.Opened().Contains("http://127.0.0.1:8443/"));
            Assert.Contains("Remote desktop host", new WebClient().DownloadString("http://127.0.0.1:8443/"));
            var reveal = Ui.Field<Button>(launcher, "revealCode");
            reveal.PerformClick(); Assert.False(pairing.UseSystemPasswordChar); Assert.Equal("Hide", reveal.Text);
            reveal.PerformClick(); Assert.True(pairing.UseSystemPasswordChar); Assert.Equal("Show", reveal.Text);
            Ui.Field<Button>(launcher, "copyCode").PerformClick();
            Assert.Equal(pairing.Text, Clipboard.GetText());
            Ui.Field<Button>(launcher, "open").PerformClick();
            Ui.Until(() => Ui.Opened().Count(item => item == "http://127.0.0.1:8443/") == 2);
            Ui.Field<Button>(launcher, "stop").PerformClick();
            Assert.Equal("Host stopped", Ui.Status(launcher));
            Assert.Equal("", pairing.Text);
            Assert.Throws<WebException>(() => new WebClient().DownloadString("http://127.0.0.1:8443/"));
        });
    }

    [Fact]
    public void AHostThatEndsOrFailsToStartIsReported() {
        Ui.Run(launcher => {
            Ui.StartHost(launcher);
            Ui.Field<Process>(launcher, "host").Kill();
            Ui.Until(() => Ui.Field<Process>(launcher, "host") == null);
            Assert.EndsWith("The host process ended." + Environment.NewLine, Ui.Log(launcher));
            Assert.Equal("Host stopped", Ui.Status(launcher));
            var taken = new TcpListener(IPAddress.Loopback, 8443); taken.Start();
            try {
                Ui.Field<Button>(launcher, "start").PerformClick();
                Ui.Until(() => Ui.Field<Process>(launcher, "host") == null);
                Assert.Equal("Host failed to start (exit code 1). See the activity log.", Ui.Status(launcher));
            } finally { taken.Stop(); }
        });
    }

    [Fact]
    public void TheHostServesTheSharedFileAndTakesUploadsOnlyWhenAllowed() {
        var shared = Path.Combine(Path.GetTempPath(), "shared-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(shared, "shared contents");
        var received = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Downloads", "sent.txt");
        Ui.Run(launcher => {
            Ui.Prepare(launcher); Ui.Page(launcher, "Files & tools");
            Ui.Answer(dialog => { Ui.Find<ComboBox>(dialog, item => item.DropDownStyle == ComboBoxStyle.DropDown).Text = shared; Ui.Click(dialog, "Open"); });
            Ui.Field<Button>(launcher, "offerFile").PerformClick();
            Assert.Equal(Path.GetFileName(shared), Ui.Field<Label>(launcher, "chosenFile").Text);
            Ui.StartHost(launcher);
            Assert.Equal("shared contents", new WebClient().DownloadString("http://127.0.0.1:8443/download"));
            var refused = Assert.Throws<WebException>(() => new WebClient().UploadString("http://127.0.0.1:8443/upload?name=sent.txt", "sent"));
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);
            Ui.Field<Button>(launcher, "stop").PerformClick();
            Ui.Page(launcher, "Files & tools");
            Ui.Field<CheckBox>(launcher, "allowUpload").Checked = true;
            Ui.Field<Button>(launcher, "clearFile").PerformClick();
            Ui.StartHost(launcher);
            new WebClient().UploadString("http://127.0.0.1:8443/upload?name=..%2Fsent.txt", "sent");
            Assert.Equal("sent", File.ReadAllText(received));
            var missing = Assert.Throws<WebException>(() => new WebClient().DownloadString("http://127.0.0.1:8443/download"));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
        });
    }

    [Fact]
    public void MobileDownloadsAndHelpOpenTheirFilesFromTheAppFolder() {
        Ui.Run(launcher => {
            var appFolder = Ui.Field<string>(launcher, "appFolder");
            Ui.Page(launcher, "Mobile downloads"); Ui.Page(launcher, "Help");
            Ui.Until(() => Ui.Opened().Length == 2);
            var opened = Ui.Opened();
            Assert.Equal(new[] { Path.Combine(appFolder, "README.md"), Path.Combine(appFolder, "mobile.html") }, opened.OrderBy(item => item, StringComparer.Ordinal));
            Assert.All(opened, item => Assert.True(File.Exists(item)));
        });
    }
}
