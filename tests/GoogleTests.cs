using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

public class GoogleTests {
    internal const string Desktop = "{\"installed\": {\"client_id\": \"desktop-client\", \"auth_uri\": \"https://accounts.example/auth\"}}";
    internal const string Web = "{\"web\": {\"client_id\": \"web-client\", \"auth_uri\": \"https://accounts.example/auth\"}}";

    /// <summary>
    /// Where the host's /google/login sends the browser.
    /// </summary>
    static string SignIn(string origin) {
        var request = (HttpWebRequest)WebRequest.Create(origin + "/google/login"); request.AllowAutoRedirect = false;
        using (var response = (HttpWebResponse)request.GetResponse()) { Assert.Equal(HttpStatusCode.Found, response.StatusCode); return response.Headers["Location"]; }
    }

    [Fact]
    public void GoogleModeRemembersTheChosenConfigAndRefusesOneThatIsNot() {
        var folder = Path.Combine(Path.GetTempPath(), "velvalin-google-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        var chosen = Path.Combine(folder, "client.json"); File.WriteAllText(chosen, "not an OAuth client");
        Ui.Run(Ui.Prepare);
        Ui.Run(launcher => {
            Ui.Page(launcher, "Account & network");
            Ui.Field<CheckBox>(launcher, "google").Checked = true;
            Ui.Answer(dialog => { Ui.Find<ComboBox>(dialog, item => item.DropDownStyle == ComboBoxStyle.DropDown).Text = chosen; Ui.Click(dialog, "Open"); });
            Ui.Field<Button>(launcher, "browse").PerformClick();
            Assert.Equal(chosen, Ui.Field<TextBox>(launcher, "config").Text);
            Assert.Equal(chosen, Ui.Setting("google-client-path.txt"));
            Ui.Page(launcher, "Host overview"); Ui.Field<Button>(launcher, "start").PerformClick();
            Assert.Null(Ui.Field<System.Diagnostics.Process>(launcher, "host"));
            Assert.Equal("Cannot read this Google OAuth configuration. Choose the Google client JSON file.", Ui.Status(launcher));
        });
    }

    [Fact]
    public void SignInWithADesktopClientUsesAProbedPortAndTheRelaySettings() {
        Ui.Run(Ui.Prepare);
        var taken = new TcpListener(IPAddress.Loopback, 8443); taken.Start();
        try {
            Ui.Run(launcher => {
                // Google mode starts the host once the window is shown.
                Ui.Until(() => Ui.Field<bool>(launcher, "hostReady"));
                var port = Ui.Field<int>(launcher, "hostPort");
                Assert.NotEqual(8443, port);
                Assert.Equal(port.ToString(), Ui.Setting("desktop-loopback-port.txt"));
                var origin = "http://127.0.0.1:" + port;
                Ui.Until(() => Ui.Opened().Any(item => item.StartsWith(origin + "/app", StringComparison.Ordinal)));
                Ui.Field<Button>(launcher, "googleLogin").PerformClick();
                Ui.Until(() => Ui.Opened().Contains(origin + "/google/login"));
                Assert.Equal("https://accounts.example/auth?client_id=desktop-client&redirect_uri=http%3A%2F%2F127.0.0.1%3A" + port + "%2F&response_type=code&scope=openid+email", SignIn(origin));
                Ui.Until(() => Ui.Log(launcher).Contains("Relay: 2 TURN URL(s) for owner@example.com"));
                Assert.DoesNotContain("relay-secret", Ui.Log(launcher));
            }, settings: folder => {
                File.WriteAllText(Path.Combine(folder, "google-desktop.json"), Desktop);
                RelaySettings.Save(folder, new RelaySettings.Profile { Email = "owner@example.com", Urls = new[] { "turn:relay.example.com:3478", "turns:relay.example.com:5349?transport=tcp" }, Username = "relay-user", Password = "relay-secret" });
            });
        } finally { taken.Stop(); }
    }

    [Fact]
    public void SignInWithAWebClientUsesPort8443AndItsCallback() {
        Ui.Run(Ui.Prepare);
        Ui.Run(launcher => {
            Ui.Until(() => Ui.Field<bool>(launcher, "hostReady"));
            Ui.Until(() => Ui.Opened().Any(item => item.StartsWith("http://localhost:8443/app", StringComparison.Ordinal)));
            Ui.Field<Button>(launcher, "googleLogin").PerformClick();
            Ui.Until(() => Ui.Opened().Contains("http://localhost:8443/google/login"));
            Assert.Equal("https://accounts.example/auth?client_id=web-client&redirect_uri=http%3A%2F%2Flocalhost%3A8443%2Fgoogle%2Fcallback&response_type=code&scope=openid+email", SignIn("http://127.0.0.1:8443"));
        }, settings: folder => File.WriteAllText(Path.Combine(folder, "google-client.json"), Web));
    }

    [Fact]
    public void TheRelayDialogValidatesSavesAndClearsAndADamagedProfileStopsTheStart() {
        var saved = Path.Combine(Ui.Settings, "private-turn-v1.bin");
        Ui.Run(launcher => {
            Ui.Page(launcher, "Account & network");
            Ui.Field<CheckBox>(launcher, "google").Checked = true;
            var messages = new System.Collections.Generic.List<string>(); Form dialog = null;
            Action<Form> refusal = box => { messages.Add(Ui.MessageText(box)); box.Close(); };
            Func<string, TextBox> field = name => Ui.Find<TextBox>(dialog, item => item.AccessibleName == name);
            Ui.Answer(form => { dialog = form; Assert.True(field("TURN URLs (one per line)").AcceptsReturn); Ui.Click(dialog, "Save"); },
                box => { refusal(box); field("Google sign-in email").Text = " Owner@Example.com "; field("TURN URLs (one per line)").Text = "turn:bad host"; Ui.Click(dialog, "Save"); },
                box => { refusal(box); field("TURN URLs (one per line)").Text = "turn:relay.example.com:3478\r\n\r\nturn:relay.example.com:3478"; Ui.Click(dialog, "Save"); },
                box => { refusal(box); field("Relay username").Text = "user"; field("Relay password").Text = "secret"; Ui.Click(dialog, "Save"); });
            Ui.Field<Button>(launcher, "relaySettings").PerformClick();
            Assert.Equal(new[] { "Enter the email address of the Google account used for VelvaLin Connect.", "Enter one to six valid TURN URLs, optionally using UDP or TCP.", "Enter your relay service username and password." }, messages);
            var profile = RelaySettings.Load(Ui.Settings);
            Assert.Equal("owner@example.com", profile.Email); Assert.Equal(new[] { "turn:relay.example.com:3478" }, profile.Urls);
            // Saved settings open filled in; Clear removes them.
            string email = null;
            Ui.Answer(form => { email = Ui.Find<TextBox>(form, item => item.AccessibleName == "Google sign-in email").Text; Ui.Click(form, "Clear relay settings"); });
            Ui.Field<Button>(launcher, "relaySettings").PerformClick();
            Assert.Equal("owner@example.com", email); Assert.False(File.Exists(saved));
            // A file that can't be read opens the dialog blank, with Clear enabled.
            File.WriteAllText(saved, "damaged");
            bool blank = false;
            Ui.Answer(form => { blank = Ui.Find<TextBox>(form, item => item.AccessibleName == "Google sign-in email").Text == "" && Ui.Find<Label>(form, item => item.Text.StartsWith("Could not read the previous relay settings")) != null && Ui.Find<Button>(form, item => item.Text == "Clear relay settings").Enabled; Ui.Click(form, "Cancel"); });
            Ui.Field<Button>(launcher, "relaySettings").PerformClick();
            Assert.True(blank);
            Ui.Field<TextBox>(launcher, "config").Text = Path.Combine(Ui.Settings, "google-desktop.json");
            File.WriteAllText(Path.Combine(Ui.Settings, "google-desktop.json"), Desktop);
            Ui.Prepare(launcher); Ui.Page(launcher, "Host overview"); Ui.Field<Button>(launcher, "start").PerformClick();
            Assert.Null(Ui.Field<System.Diagnostics.Process>(launcher, "host"));
            Assert.Equal("Could not apply relay settings. Open relay settings and save them again.", Ui.Status(launcher));
        });
    }
}
