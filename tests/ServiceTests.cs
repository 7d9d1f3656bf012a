/*
 * Exercises Open device list against loopback services: a Python stub that answers correctly, a
 * port with no listener, and HttpListener services that give one fixed wrong answer.
 * OpenDeviceList types the URL, clicks the button and waits until connectingServer is false. The
 * tests then read the status label, the log, the xdg-open log and the saved address. One test
 * rewrites windows_hub_link.py in the app folder to feed bad links.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ServiceTests {
    /// <summary>
    /// Port 0 lets the system choose a free port. The listener stops at once, so the port is only
    /// likely to stay free.
    /// </summary>
    static int FreePort() { var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }

    /// <summary>
    /// Types address into Service URL and clicks Open device list, then waits for the check.
    /// </summary>
    static void OpenDeviceList(Launcher launcher, string address) {
        Ui.Field<TextBox>(launcher, "serverAddress").Text = address;
        Ui.Field<Button>(launcher, "visitServer").PerformClick();
        // Polling pumps UI messages, so the background check can complete.
        Ui.Until(() => !Ui.Field<bool>(launcher, "connectingServer"));
    }

    [Fact]
    public void OpenDeviceListOpensTheBindLinkAndSavesTheUrl() {
        var port = FreePort();
        using (var service = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Publisher.Repository, "stubs", "service.py") + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true })) {
            try {
                // The stub's first output line serves as its ready signal before the launcher
                // connects.
                service.StandardOutput.ReadLine();
                Ui.Run(Ui.Prepare);
                Ui.Run(launcher => {
                    Ui.Page(launcher, "Account & network");
                    OpenDeviceList(launcher, "http://localhost:" + port);
                    Ui.Until(() => Ui.Opened().Length == 1);
                    var link = Ui.Opened()[0];
                    // The fragment carries id and verifier, each 43 characters of the URL-safe
                    // alphabet.
                    Assert.Matches(@"\Ahttp://localhost:" + port + @"/windows/bind#id=[A-Za-z0-9_-]{43}&verifier=[A-Za-z0-9_-]{43}\z", link);
                    Assert.Contains("Use this Windows computer", new WebClient().DownloadString(link));
                    // The saved address is the service URL with /app appended.
                    Assert.Equal("http://localhost:" + port + "/app", Ui.Setting("dashboard-address.txt"));
                    // Enter in the field does the same.
                    Ui.Call(Ui.Field<TextBox>(launcher, "serverAddress"), "OnKeyDown", new KeyEventArgs(Keys.Return));
                    // The test waits for both the second open and the end of the check, because
                    // either may come first.
                    Ui.Until(() => Ui.Opened().Length == 2 && !Ui.Field<bool>(launcher, "connectingServer"));
                    // The same link opens again, so the tokens stay the same across tries.
                    Assert.Equal(link, Ui.Opened()[1]);
                    Ui.Field<Button>(launcher, "forgetServer").PerformClick();
                    Assert.Equal("", Ui.Field<TextBox>(launcher, "serverAddress").Text);
                    // Setting trims the file, so a cleared file reads back as empty.
                    Assert.Equal("", Ui.Setting("dashboard-address.txt"));
                });
            } finally { service.Kill(); }
        }
    }

    [Fact]
    public void AMalformedOrSilentServiceIsReported() {
        Ui.Run(launcher => {
            Ui.Page(launcher, "Account & network");
            OpenDeviceList(launcher, "ftp://localhost/app");
            // An ftp scheme gets the URL-format message rather than a connection failure.
            Assert.Equal("Enter an HTTPS service URL. For local testing, use http://localhost:port.", Ui.Status(launcher));
            // A port with no listener gives the connection failure, and nothing is opened.
            OpenDeviceList(launcher, "http://127.0.0.1:" + FreePort());
            Assert.Equal("Could not connect to the device service. Check the URL and network.", Ui.Status(launcher));
            Assert.Empty(Ui.Opened());
        });
    }

    /// <summary>
    /// A service on loopback that gives one wrong answer to every request.
    /// </summary>
    static HttpListener Service(int port, int status, string body, string location = null) {
        var listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
        new Thread(() => {
            while (listener.IsListening) {
                // GetContext throws once the listener is disposed, which ends the thread.
                HttpListenerContext context; try { context = listener.GetContext(); } catch (Exception) { return; }
                var bytes = Encoding.UTF8.GetBytes(body); context.Response.StatusCode = status;
                if (location != null) context.Response.RedirectLocation = location;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    [Fact]
    public void WrongAnswersFromTheServiceOrTheIdentityCheckAreRefused() {
        var port = FreePort(); var address = "http://127.0.0.1:" + port;
        // Each row holds a status, body, redirect and expected log line: signedIn as a string, a
        // signed-out body, a body one byte over 16384, and a redirect.
        var wrong = new[] {
            Tuple.Create(200, "{\"signedIn\": \"true\", \"devices\": []}", (string)null, "This URL does not provide the VelvaLin Connect account service."),
            Tuple.Create(200, "{\"signedIn\": false}", (string)null, "This URL does not provide the VelvaLin Connect account service."),
            Tuple.Create(200, new string(' ', 16385), (string)null, "The device service response is too long."),
            Tuple.Create(302, "", "http://127.0.0.1:1/account/status", "Invalid device service response."),
        };
        var token = new string('A', 43);
        // Each link breaks one rule: another host, another path, or a short verifier.
        var links = new[] {
            "http://127.0.0.2:" + port + "/windows/bind#id=" + token + "&verifier=" + token,
            address + "/windows/other#id=" + token + "&verifier=" + token,
            address + "/windows/bind#id=" + token + "&verifier=short",
        };
        Ui.Run(Ui.Prepare);
        Ui.Run(launcher => {
            Ui.Page(launcher, "Account & network");
            foreach (var answer in wrong) {
                // Disposing the listener before the assertions lets the next row bind the same
                // port again.
                using (var service = Service(port, answer.Item1, answer.Item2, answer.Item3)) OpenDeviceList(launcher, address);
                Assert.Equal("Could not connect to the device service. Check the URL and network.", Ui.Status(launcher));
                // The status shows the general failure, while the reason is the last log line.
                Assert.EndsWith(answer.Item4 + Environment.NewLine, Ui.Log(launcher));
            }
            var script = Path.Combine(Ui.Field<string>(launcher, "appFolder"), "windows_hub_link.py");
            // A service that reports the user as signed in is the account service too.
            using (var service = Service(port, 200, "{\"signedIn\": true, \"devices\": []}")) {
                foreach (var link in links) {
                    // The script only prints the link, so the launcher receives that exact text.
                    File.WriteAllText(script, "print(" + "\"" + link + "\"" + ")");
                    OpenDeviceList(launcher, address);
                    Assert.EndsWith("The service could not verify the fixed ID for this Windows computer." + Environment.NewLine, Ui.Log(launcher));
                }
                Assert.Empty(Ui.Opened());
                // A service without fixed-ID binding gets the plain dashboard.
                File.WriteAllText(script, "print('legacy')");
                OpenDeviceList(launcher, address);
                Ui.Until(() => Ui.Opened().Length == 1);
                // A line from the script that is not a link sends the browser to the service's
                // /app page.
                Assert.Equal(new[] { address + "/app" }, Ui.Opened());
                Assert.Contains("This service uses a browser device ID.", Ui.Log(launcher));
            }
        });
    }

    [Fact]
    public void TheDeviceIdShowsCopiesAndLoadsAgainAfterAFailure() {
        Ui.Run(Ui.Prepare);
        // Removing the marker makes components count as unprepared, while the environment stays
        // for Prepare to reuse.
        File.Delete(Path.Combine(Ui.Environment, "packages-ready"));
        Ui.Run(launcher => {
            Ui.Page(launcher, "Account & network");
            var shown = Ui.Field<TextBox>(launcher, "fixedDeviceId"); var copy = Ui.Field<Button>(launcher, "copyFixedDeviceId");
            // Without components the ID cannot load, and the copy button becomes a retry.
            Ui.Until(() => copy.Text == "Try again");
            Assert.Equal("Prepare host components first", shown.Text);
            Ui.Prepare(launcher);
            copy.PerformClick();
            Ui.Until(() => copy.Text == "Copy ID");
            // The ID is nine digits in three groups, and the first digit is not zero.
            Assert.Matches(@"\A[1-9]\d{2} \d{3} \d{3}\z", shown.Text);
            copy.PerformClick();
            // The clipboard gets the digits without spaces.
            Assert.Equal(shown.Text.Replace(" ", ""), Clipboard.GetText());
            Assert.Contains("Device ID copied.", Ui.Log(launcher));
        });
    }
}
