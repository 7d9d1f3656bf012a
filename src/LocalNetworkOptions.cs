using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

/// <summary>
/// LAN mode: the host serves HTTPS on one IPv4 address of this computer with a PEM certificate
/// and private key. The files' last-write times are kept, so a changed file is noticed.
/// </summary>
internal sealed class LocalNetworkOptions {
    internal readonly string Address;
    private readonly string certificate, key;
    private readonly DateTime certificateTime, keyTime;
    internal LocalNetworkOptions(string address, string certificate, string key) {
        Address = address; this.certificate = certificate; this.key = key;
        certificateTime = File.GetLastWriteTimeUtc(certificate); keyTime = File.GetLastWriteTimeUtc(key);
    }
    internal string ViewerUrl { get { return "https://" + Address + ":8443/"; } }
    /// <summary>
    /// Appended right after the host script's quoted -c argument, so it begins with a space.
    /// </summary>
    internal string HostArguments() { return " --host " + Address + " --cert \"" + certificate + "\" --key \"" + key + "\""; }
    internal bool StillAvailable() {
        return Addresses(true).Contains(Address) && File.Exists(certificate) && File.Exists(key) && File.GetLastWriteTimeUtc(certificate) == certificateTime && File.GetLastWriteTimeUtc(key) == keyTime;
    }
    /// <summary>
    /// This computer's IPv4 addresses on interfaces that are not down; loopback only when asked.
    /// A NetworkInformationException goes to the caller.
    /// </summary>
    private static string[] Addresses(bool loopback) {
        return NetworkInterface.GetAllNetworkInterfaces().Where(item => item.OperationalStatus != OperationalStatus.Down && (loopback || item.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            .SelectMany(item => item.GetIPProperties().UnicastAddresses).Where(item => item.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(item => item.Address.ToString()).Distinct().ToArray();
    }

    /// <summary>
    /// Save returns true with the new options, Turn off LAN mode returns true with null, Cancel
    /// returns false. A blank field or a missing file keeps the dialog open with a message.
    /// </summary>
    internal static bool Edit(IWin32Window owner, LocalNetworkOptions current, out LocalNetworkOptions updated) {
        LocalNetworkOptions result = null;
        string[] addresses = Addresses(false);
        using (var dialog = new Form { Text = HostLanguage.T("區網連線", "LAN connection"), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, ClientSize = new Size(540, 250), Font = SystemFonts.MessageBoxFont }) {
            if (owner is Form parent) dialog.Icon = parent.Icon;
            var note = new Label { Text = HostLanguage.T("選擇這台電腦在區網中的位址，以及 HTTPS 使用的憑證與私鑰（PEM）。", "Choose this computer's LAN address and the HTTPS certificate and private key (PEM)."), Left = 15, Top = 12, Width = 510, Height = 36 };
            var address = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 150, Top = 56, Width = 200 };
            address.Items.AddRange(addresses);
            address.AccessibleName = HostLanguage.T("區網位址", "LAN address");
            if (current != null && addresses.Contains(current.Address)) address.SelectedItem = current.Address; else if (addresses.Length > 0) address.SelectedIndex = 0;
            var certificate = new TextBox { Left = 150, Top = 96, Width = 270, Text = current == null ? "" : current.certificate, AccessibleName = HostLanguage.T("憑證檔案", "Certificate file") };
            var key = new TextBox { Left = 150, Top = 136, Width = 270, Text = current == null ? "" : current.key, AccessibleName = HostLanguage.T("私鑰檔案", "Private key file") };
            dialog.Controls.Add(note);
            foreach (var field in new Control[] { address, certificate, key }) dialog.Controls.Add(new Label { Text = field.AccessibleName, Left = 15, Top = field.Top + 3, Width = 130 });
            dialog.Controls.AddRange(new Control[] { address, certificate, key });
            foreach (var field in new[] { certificate, key }) {
                var box = field; var browse = new Button { Text = HostLanguage.T("瀏覽…", "Browse…"), Left = 430, Top = box.Top - 2, Width = 95, Height = 28 };
                browse.Click += delegate { using (var picker = new OpenFileDialog { Filter = "PEM|*.pem;*.crt;*.key|*.*|*.*", CheckFileExists = true }) if (picker.ShowDialog(dialog) == DialogResult.OK) box.Text = picker.FileName; };
                dialog.Controls.Add(browse);
            }
            var save = new Button { Text = HostLanguage.T("儲存", "Save"), Left = 335, Top = 200, Width = 90, Height = 32 };
            var cancel = new Button { Text = HostLanguage.T("取消", "Cancel"), Left = 435, Top = 200, Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
            var off = new Button { Text = HostLanguage.T("關閉區網模式", "Turn off LAN mode"), Left = 15, Top = 200, Width = 160, Height = 32, Enabled = current != null };
            save.Click += delegate {
                string chosen = address.SelectedItem as string, certificateFile = certificate.Text.Trim(), keyFile = key.Text.Trim();
                if (string.IsNullOrEmpty(chosen) || certificateFile.Length == 0 || keyFile.Length == 0) { MessageBox.Show(dialog, HostLanguage.T("請選擇區網位址、憑證檔案和私鑰檔案。", "Choose a LAN address, a certificate file and a private key file."), dialog.Text); return; }
                if (!File.Exists(certificateFile) || !File.Exists(keyFile)) { MessageBox.Show(dialog, HostLanguage.T("找不到憑證或私鑰檔案。", "The certificate or private key file was not found."), dialog.Text); return; }
                result = new LocalNetworkOptions(chosen, Path.GetFullPath(certificateFile), Path.GetFullPath(keyFile)); dialog.DialogResult = DialogResult.OK;
            };
            off.Click += delegate { result = null; dialog.DialogResult = DialogResult.OK; };
            dialog.Controls.AddRange(new Control[] { save, cancel, off }); dialog.AcceptButton = save; dialog.CancelButton = cancel;
            Program.ScaleDialog(dialog);
            HostLanguage.SetDirection(dialog);
            bool accepted = dialog.ShowDialog(owner) == DialogResult.OK;
            updated = accepted ? result : current;
            return accepted;
        }
    }
}
