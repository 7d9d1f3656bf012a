/*
 * Drives a shown launcher through LAN mode, the wake device editor and the quick launch picker,
 * then checks what the UI shows and what a restarted host serves or logs. Each test passes a
 * callback to Ui.Run, which runs it on the shared UI thread against a fresh settings folder that
 * the settings callback may seed. Ui.Run(Ui.Prepare) runs first so that host components exist
 * before the timed checks. Steps queued with Ui.Answer before a click answer the dialogs that
 * click opens, in the order they appear.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class LanTests {
    /// <summary>
    /// Asks the LAN host for path over HTTPS, trusting only its own certificate.
    /// </summary>
    static string Https(string path, X509Certificate expected) {
        // The validation callback ignores chain and name errors and accepts only a certificate
        // whose hash equals that of expected, so the self-signed PEM passes and any other
        // certificate fails the handshake.
        using (var client = new TcpClient("127.0.0.1", 8443))
        using (var ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => certificate != null && certificate.GetCertHashString() == expected.GetCertHashString())) {
            ssl.AuthenticateAsClient("127.0.0.1");
            // An HTTP/1.0 request without keep-alive lets the server close the connection after
            // one response, so ReadToEnd returns headers and body instead of waiting.
            var request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.0\r\nHost: 127.0.0.1\r\n\r\n"); ssl.Write(request);
            return new StreamReader(ssl).ReadToEnd();
        }
    }

    [Fact]
    public void TheLanHostServesHttpsUntilItsCertificateChanges() {
        var folder = Path.Combine(Path.GetTempPath(), "velvalin-lan-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        string certificate = Path.Combine(folder, "cert.pem"), key = Path.Combine(folder, "key.pem");
        Publisher.Certificate(certificate, key);
        // Ui.Prepare returns at once when packages-ready exists; otherwise it installs, so later
        // waits exclude install time.
        Ui.Run(Ui.Prepare);
        Ui.Run(launcher => {
            // Checking the google box first shows that entering LAN mode both unchecks and
            // disables it.
            var google = Ui.Field<CheckBox>(launcher, "google");
            google.Checked = true;
            // ApplyLan is non-public, so it is invoked through reflection.
            Ui.Call(launcher, "ApplyLan", new LocalNetworkOptions("127.0.0.1", certificate, key));
            Assert.False(google.Checked); Assert.False(google.Enabled);
            Ui.StartHost(launcher);
            Assert.Equal("Host running · LAN HTTPS", Ui.Status(launcher));
            var url = Ui.Field<TextBox>(launcher, "lanAddress").Text;
            Assert.Equal("https://127.0.0.1:8443/", url);
            // The pairing text fills in later, so the test polls it while pumping messages, for up
            // to 30 seconds.
            Ui.Until(() => Ui.Field<TextBox>(launcher, "pairing").Text.Length > 0);
            Assert.DoesNotContain("URL: ", Ui.Log(launcher));
            // Each call opens a new TLS connection, and the body text tells the two pages apart.
            Assert.Contains("Remote desktop host", Https("/", new X509Certificate(certificate)));
            Assert.Contains("VelvaLin Connect", Https("/mobile", new X509Certificate(certificate)));
            // Buttons sit on pages, so the page is selected before the click; copyLan must copy
            // exactly the shown address.
            Ui.Page(launcher, "Account & network"); Ui.Field<Button>(launcher, "copyLan").PerformClick();
            Assert.Equal(url, Clipboard.GetText());
            Ui.Page(launcher, "Host overview"); Ui.Field<Button>(launcher, "open").PerformClick();
            Ui.Page(launcher, "Mobile downloads");
            // Ui.Run deletes the xdg-open log before each run, so this count covers only this
            // test.
            Ui.Until(() => Ui.Opened().Length == 2);
            // Ordinal sorting makes the check independent of which address opened first.
            Assert.Equal(new[] { url, url + "mobile" }, Ui.Opened().OrderBy(item => item, StringComparer.Ordinal));
            Ui.Field<Button>(launcher, "stop").PerformClick();
            // Moving the certificate's write time a minute ahead makes StillAvailable false, so
            // the next start must refuse.
            File.SetLastWriteTimeUtc(certificate, DateTime.UtcNow.AddMinutes(1));
            Ui.Field<Button>(launcher, "start").PerformClick();
            // The refused start leaves the host field null.
            Assert.Null(Ui.Field<System.Diagnostics.Process>(launcher, "host"));
            Assert.Equal("The LAN interface or certificate changed. Check LAN connection settings.", Ui.Status(launcher));
            // Leaving LAN mode turns Google mode back on only when it was on before.
            Ui.Call(launcher, "ApplyLan", new object[] { null });
            // Passing null ends LAN mode, and google comes back checked and enabled.
            Assert.True(google.Checked); Assert.True(google.Enabled);
            // This round begins unchecked, so leaving LAN mode must keep google unchecked.
            google.Checked = false;
            Ui.Call(launcher, "ApplyLan", new LocalNetworkOptions("127.0.0.1", certificate, key));
            Ui.Call(launcher, "ApplyLan", new object[] { null });
            Assert.False(google.Checked);
        });
    }

    [Fact]
    public void TheWakeEditorRefusesBadRowsAndSavesForTheNextGoogleHost() {
        // Each bad row is saved alone: an empty name, a five-octet MAC, an all-zero MAC, a
        // multicast MAC (the low bit of the first octet is set), a non-hex digit, and a
        // 101-character name.
        var rows = new[] {
            new[] { "", "00:11:22:33:44:55" }, new[] { "Office", "00:11:22:33:44" }, new[] { "Office", "00-00-00-00-00-00" },
            new[] { "Office", "01:00:5E:00:00:01" }, new[] { "Office", "00:11:22:33:44:GG" }, new[] { new string('n', 101), "00:11:22:33:44:55" },
        };
        // The first step captures the editor form, so later steps, which receive message boxes,
        // can refill it.
        var messages = new System.Collections.Generic.List<string>(); Form editor = null;
        // fill replaces every grid row and clicks Save through BeginInvoke, so the save and any
        // message box it opens run after the current step returns.
        Action<string[][]> fill = table => { var grid = Ui.Find<DataGridView>(editor, item => true); grid.Rows.Clear(); foreach (var row in table) grid.Rows.Add(row[0], row[1]); Ui.Click(editor, "Save"); };
        var steps = new System.Collections.Generic.List<Action<Form>> { form => { editor = form; fill(new[] { rows[0] }); } };
        // Each later step closes the previous refusal and submits the next table: the other five
        // single rows, then one MAC written with two separators, which must count as a duplicate.
        foreach (var table in rows.Skip(1).Select(row => new[] { row }).Concat(new[] { new[] { new[] { "A", "00:11:22:33:44:55" }, new[] { "B", "00-11-22-33-44-55" } } }))
            steps.Add(box => { messages.Add(Ui.MessageText(box)); box.Close(); fill(table); });
        // The last step saves two valid rows, one mixing case and separators.
        steps.Add(box => { messages.Add(Ui.MessageText(box)); box.Close(); fill(new[] { new[] { "Office PC", "00-1a:2B-3c:4d-5e" }, new[] { "Lab", "02:00:00:00:00:01" } }); });
        Ui.Run(Ui.Prepare);
        Ui.Run(launcher => {
            Ui.Until(() => Ui.Field<bool>(launcher, "hostReady"));
            Ui.Page(launcher, "Files & tools");
            // The steps must be queued before the click, because a timer answers the dialog while
            // the click is still running.
            Ui.Answer(steps.ToArray());
            Ui.Field<Button>(launcher, "wakeConfigButton").PerformClick();
            // The six single-row tables fail at row 1, and the duplicate pair fails at row 2,
            // where the MAC repeats.
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 1, 2 }.Select(row => "Row " + row + " needs a name and a valid, unique MAC address."), messages);
            // The MAC is stored as uppercase hex without separators.
            Assert.Contains("\"mac\":\"001A2B3C4D5E\"", File.ReadAllText(Path.Combine(Ui.Settings, "wake-devices.json")));
            // A restart makes the host reread the list, and the log then reports a count of 2.
            Ui.Page(launcher, "Host overview"); Ui.Field<Button>(launcher, "stop").PerformClick(); Ui.StartHost(launcher);
            Ui.Until(() => Ui.Log(launcher).Contains("Wake-on-LAN devices: 2"));
            Assert.Contains("<li>Office PC 001A2B3C4D5E</li>", new System.Net.WebClient().DownloadString("http://127.0.0.1:8443/"));
        }, settings: folder => File.WriteAllText(Path.Combine(folder, "google-client.json"), GoogleTests.Web));
    }

    [Fact]
    public void QuickLaunchSavesAtMost32AppsForADesktopHost() {
        var data = Path.Combine(Path.GetTempPath(), "velvalin-apps-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Path.Combine(data, "applications"));
        // There are 33 entries, one over the limit. Zero-padded names let the search match App 07
        // alone.
        for (var i = 1; i <= 33; i++) File.WriteAllText(Path.Combine(data, "applications", "app" + i + ".desktop"), "[Desktop Entry]\nName=App " + i.ToString("00") + "\n");
        // The old value is saved so that finally can restore it for later tests.
        var before = Environment.GetEnvironmentVariable("XDG_DATA_DIRS"); Environment.SetEnvironmentVariable("XDG_DATA_DIRS", data);
        string refusal = null;
        try {
            Ui.Run(Ui.Prepare);
            Ui.Run(launcher => {
                Ui.Until(() => Ui.Field<bool>(launcher, "hostReady"));
                Ui.Page(launcher, "Files & tools");
                // The first step checks every app and saves. The second closes the refusal,
                // unchecks the first item and saves again.
                Ui.Answer(editor => {
                    var choices = Ui.Find<CheckedListBox>(editor, item => true); var search = Ui.Find<TextBox>(editor, item => true);
                    Ui.Until(() => search.Enabled);
                    // The lowercase query must leave only App 07, so the search ignores case.
                    search.Text = "app 07"; Assert.Equal(new[] { "App 07" }, choices.Items.Cast<object>().Select(item => item.ToString()));
                    // Clearing the search brings back all 33 items before each one is checked.
                    search.Text = "";
                    for (var i = 0; i < choices.Items.Count; i++) choices.SetItemChecked(i, true);
                    Ui.Click(editor, "Save");
                }, box => { refusal = Ui.MessageText(box); box.Close(); var editor = Application.OpenForms.Cast<Form>().Single(form => form.Text == "Quick launch apps"); Ui.Find<CheckedListBox>(editor, item => true).SetItemChecked(0, false); Ui.Click(editor, "Save"); });
                Ui.Field<Button>(launcher, "quickConfigButton").PerformClick();
                Assert.Equal("Choose up to 32 apps.", refusal);
                // Unchecking App 01 leaves app2 through app33, 32 ids saved as a JSON array in
                // ordinal order, where app10 comes before app2.
                Assert.Equal(Enumerable.Range(2, 32).Select(i => "\"app" + i + "\"").OrderBy(id => id, StringComparer.Ordinal), File.ReadAllText(Path.Combine(Ui.Settings, "quick-apps.json")).Trim('[', ']').Split(','));
                // The host loads the saved list on restart, and its log must report 32.
                Ui.Page(launcher, "Host overview"); Ui.Field<Button>(launcher, "stop").PerformClick(); Ui.StartHost(launcher);
                Ui.Until(() => Ui.Log(launcher).Contains("Quick launch apps: 32"));
            }, settings: folder => File.WriteAllText(Path.Combine(folder, "google-desktop.json"), GoogleTests.Desktop));
        } finally { Environment.SetEnvironmentVariable("XDG_DATA_DIRS", before); }
    }
}
