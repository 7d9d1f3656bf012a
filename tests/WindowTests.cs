/*
 * Drives the launcher window through Ui.Run, reading and setting its private controls by field
 * name. The tests check that each navigation item shows exactly its page, that the language choice
 * relabels the window in both directions and follows a file changed by another copy, that
 * accessibility choices persist into a second run, that --self-test extracts the README, and that
 * the LAN dialog lists local IPv4 addresses and refuses incomplete input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class WindowTests {
    [Fact]
    public void TheWindowOpensAndEachNavigationItemShowsItsPage() {
        // Captured inside the run so the last assertion can check that the app folder is removed
        // once the window has gone.
        string appFolder = null;
        Ui.Run(launcher => {
            appFolder = Ui.Field<string>(launcher, "appFolder");
            Assert.True(File.Exists(Path.Combine(appFolder, "README.md")));
            // The opening cover leaves once nothing is busy.
            Ui.Until(() => Ui.Field<HostOpeningCover>(launcher, "openingCover") == null);
            var titles = new[] { "Host overview", "Account & network", "Files & tools", "Activity", "Settings" };
            var pages = Ui.Field<Panel[]>(launcher, "settingsPages");
            // Going from last to first means each click moves away from the page the previous
            // click opened.
            for (var i = titles.Length - 1; i >= 0; i--) {
                Ui.Find<HostNav>(launcher, item => item.Text == titles[i]).PerformClick(); Application.DoEvents();
                Assert.Equal(titles[i], Ui.Field<Label>(launcher, "pageTitle").Text);
                // Exactly one of the five pages is visible, the one at index i.
                Assert.Equal(new[] { i }, Enumerable.Range(0, 5).Where(page => pages[page].Visible));
            }
            // The output box belongs to the Activity page, index 3.
            Assert.Contains(Ui.Field<TextBox>(launcher, "output"), Ui.All(pages[3]));
        });
        Assert.False(Directory.Exists(appFolder));
    }

    [Fact]
    public void TheLanguageChoiceSwitchesCaptionsBothWaysAndIsSaved() {
        Ui.Run(launcher => {
            var start = Ui.Field<Button>(launcher, "start");
            var choice = Ui.Field<ComboBox>(launcher, "languageChoice");
            var search = Ui.Field<TextBox>(launcher, "languageSearch");
            Ui.Find<HostNav>(launcher, item => item.Text == "Settings").PerformClick();
            // The search text narrows the list to the single matching language.
            search.Text = "繁";
            Assert.Equal(new[] { "繁體中文" }, choice.Items.Cast<object>().Select(item => item.ToString()));
            Choose(choice, "繁體中文");
            Assert.Equal("zh-TW", Ui.Setting("desktop-language.txt"));
            Assert.Equal("啟動主機", start.Text);
            Assert.Equal("設定", Ui.Field<Label>(launcher, "pageTitle").Text);
            // Choosing a language clears the search box.
            Assert.Equal("", search.Text);
            Choose(choice, "English");
            Assert.Equal("en", Ui.Setting("desktop-language.txt"));
            Assert.Equal("Start host", start.Text);
            // Another copy changed the file: the window follows when it is activated.
            File.WriteAllText(Path.Combine(Ui.Settings, "desktop-language.txt"), "zh-TW");
            // The window rereads the saved language when activated, so a change written by another
            // copy shows without a restart.
            Ui.Call(launcher, "OnActivated", EventArgs.Empty);
            Assert.Equal("啟動主機", start.Text);
        });
    }

    /// <summary>
    /// Setting SelectedItem from code does not raise SelectionChangeCommitted in WinForms, so the
    /// handler a user's choice would trigger is invoked directly.
    /// </summary>
    static void Choose(ComboBox choice, string name) {
        choice.SelectedItem = choice.Items.Cast<object>().Single(item => item.ToString() == name);
        Ui.Call(choice, "OnSelectionChangeCommitted", EventArgs.Empty);
    }

    [Fact]
    public void ReduceMotionAndLargerTextAreSavedAndReadBack() {
        float normal = 0;
        Ui.Run(launcher => {
            normal = Ui.Field<Label>(launcher, "pageTitle").Font.SizeInPoints;
            Ui.Field<CheckBox>(launcher, "motionChoice").Checked = true;
            Ui.Field<CheckBox>(launcher, "textChoice").Checked = true;
            Assert.Equal("true", Ui.Setting("desktop-reduce-motion.txt"));
            Assert.Equal("true", Ui.Setting("desktop-large-text.txt"));
            // Larger text must raise the title size by more than ten percent over the size read at
            // the start.
            Assert.True(Ui.Field<Label>(launcher, "pageTitle").Font.SizeInPoints > normal * 1.1f);
        });
        Ui.Run(launcher => {
            Assert.True(Ui.Field<CheckBox>(launcher, "motionChoice").Checked);
            Assert.True(Ui.Field<CheckBox>(launcher, "textChoice").Checked);
            Assert.True(Ui.Field<Label>(launcher, "pageTitle").Font.SizeInPoints > normal * 1.1f);
        }, keepSettings: true);
    }

    [Fact]
    public void SelfTestExtractsThePayload() {
        var folder = Path.Combine(Path.GetTempPath(), "velvalin-self-test-" + Guid.NewGuid().ToString("N"));
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Launcher).Assembly.Location + "\" --self-test \"" + folder + "\"") { UseShellExecute = false })) {
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
        // The extracted README must match the repository's, found four folders above the test
        // assembly.
        Assert.Equal(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(WindowTests).Assembly.Location), "..", "..", "..", "..", "README.md")), File.ReadAllText(Path.Combine(folder, "README.md")));
    }

    [Fact]
    public void TheLanDialogListsAddressesRefusesABlankCertificateAndSwitchesLanMode() {
        // GetTempFileName creates empty files, enough for the dialog to accept paths once an
        // address is chosen.
        var certificate = Path.GetTempFileName(); var key = Path.GetTempFileName();
        Ui.Run(launcher => {
            Ui.Find<HostNav>(launcher, item => item.Text == "Account & network").PerformClick();
            string refusal = null; object[] listed = null; Form lanDialog = null;
            // The first handler saves with nothing filled in to get the refusal; the second fills
            // both files and saves, or cancels when the machine has no address to choose.
            Ui.Answer(dialog => {
                lanDialog = dialog; listed = Ui.Find<ComboBox>(dialog, item => true).Items.Cast<object>().ToArray();
                Ui.Click(dialog, "Save");
            }, box => {
                refusal = Ui.MessageText(box); box.Close();
                Ui.Find<TextBox>(lanDialog, item => item.AccessibleName == "Certificate file").Text = certificate;
                Ui.Find<TextBox>(lanDialog, item => item.AccessibleName == "Private key file").Text = key;
                Ui.Click(lanDialog, listed.Length == 0 ? "Cancel" : "Save");
            });
            Ui.Field<Button>(launcher, "lanSettings").PerformClick();
            // Expected list: every IPv4 unicast address on non-loopback interfaces.
            var expected = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(item => item.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                .SelectMany(item => item.GetIPProperties().UnicastAddresses).Where(item => item.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(item => item.Address.ToString());
            Assert.Equal(expected.OrderBy(item => item), listed.Cast<string>().OrderBy(item => item));
            Assert.Equal("Choose a LAN address, a certificate file and a private key file.", refusal);
            // Without a LAN address the dialog was cancelled, so LAN mode was never turned on.
            if (listed.Length == 0) return;
            var lan = Ui.Field<LocalNetworkOptions>(launcher, "lan");
            Assert.Equal(listed[0], lan.Address);
            // The google option stays disabled while LAN mode is on.
            Assert.False(Ui.Field<CheckBox>(launcher, "google").Enabled);
            Ui.Answer(dialog => Ui.Click(dialog, "Turn off LAN mode"));
            Ui.Field<Button>(launcher, "lanSettings").PerformClick();
            Assert.Null(Ui.Field<LocalNetworkOptions>(launcher, "lan"));
        });
    }
}
