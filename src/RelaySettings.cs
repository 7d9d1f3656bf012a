/*
 * Stores one personal TURN relay profile (a sign-in email, one to six relay URLs, a username and a
 * password) in a file inside a given settings folder. The file is encrypted with DPAPI for the
 * current Windows user, using a fixed entropy. Save and Load both run Validate, so a profile is
 * only written or returned after passing the same checks; Load returns null when no file exists.
 * Apply reloads the file and passes the profile as JSON to a child process through an environment
 * variable. Edit shows a modal dialog that loads the current profile and lets the user save new
 * values, clear the file or cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class RelaySettings {
    /// <summary>
    /// Apply removes this variable from the child's environment and then sets it only when a saved
    /// profile exists.
    /// </summary>
    internal const string Variable = "VELVALIN_DESKTOP_RELAY";
    private const string FileName = "private-turn-v1.bin";
    /// <summary>
    /// Passed as entropy to both Protect and Unprotect, so changing it makes every file written
    /// earlier fail to decrypt with a CryptographicException.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VelvaLin Connect personal TURN settings v1");
    /// <summary>
    /// Group 1 is the scheme, group 2 a bracketed literal or a plain host, group 3 an optional port
    /// of up to five digits, and the optional query allows only udp or tcp; matching ignores case,
    /// so TURN: is accepted, and \z makes a trailing newline fail.
    /// </summary>
    private static readonly Regex UrlFormat = new Regex(
        @"^(turns?):(\[[A-Fa-f0-9:.]+\]|[A-Za-z0-9.-]+)(?::([0-9]{1,5}))?(?:\?transport=(udp|tcp))?\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches one DNS label of 1 to 63 characters that starts and ends with a letter or digit,
    /// with hyphens only inside.
    /// </summary>
    private static readonly Regex DnsLabel = new Regex(
        @"^[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\z");

    /// <summary>
    /// The regex only checks the shape of the URL; the steps below check the port range and the
    /// host value, and each failure returns false instead of throwing.
    /// </summary>
    internal static bool ValidUrl(string value) {
        if (string.IsNullOrEmpty(value) || value.Length > 512) return false;
        Match match = UrlFormat.Match(value);
        if (!match.Success) return false;
        int port;
        // The regex still lets 0, 00000 or 99999 through, so turn:host:0 and turn:host:70000 are
        // rejected here.
        if (match.Groups[3].Success && (!int.TryParse(match.Groups[3].Value, out port) || port < 1 || port > 65535)) return false;
        string host = match.Groups[2].Value;
        IPAddress address;
        if (host.StartsWith("[", StringComparison.Ordinal)) {
            return IPAddress.TryParse(host.Substring(1, host.Length - 2), out address) &&
                address.AddressFamily == AddressFamily.InterNetworkV6;
        }
        if (host.Length > 253) return false;
        string[] labels = host.Split('.');
        if (labels.All(label => label.Length > 0 && label.All(c => c >= '0' && c <= '9'))) {
            return labels.Length == 4 && IPAddress.TryParse(host, out address) &&
                address.AddressFamily == AddressFamily.InterNetwork && address.ToString() == host;
        }
        // An empty label, as in a..b or a trailing dot, fails DnsLabel and rejects the host.
        return labels.All(label => DnsLabel.IsMatch(label));
    }

    /// <summary>
    /// Throws InvalidDataException with a localized message for the first failing group of checks,
    /// and Edit shows that message as is. The email must contain exactly one @ and no whitespace or
    /// angle brackets. The length limits match the MaxLength values of Edit's text boxes. The
    /// password may be whitespace but not empty.
    /// </summary>
    internal static void Validate(Profile value) {
        if (value == null || string.IsNullOrWhiteSpace(value.Email) || value.Email.Length > 254 ||
            !Regex.IsMatch(value.Email, @"^[^\s@<>]+@[^\s@<>]+\z") ||
            value.Email.Any(char.IsControl))
            throw new InvalidDataException(HostLanguage.T("請填寫用於 VelvaLin Connect 的 Google 登入信箱。", "Enter the email address of the Google account used for VelvaLin Connect."));
        if (value.Urls == null || value.Urls.Length < 1 || value.Urls.Length > 6 || !value.Urls.All(ValidUrl))
            throw new InvalidDataException(HostLanguage.T("請填寫一至六個有效的 TURN 網址，可指定 UDP 或 TCP。", "Enter one to six valid TURN URLs, optionally using UDP or TCP."));
        if (string.IsNullOrWhiteSpace(value.Username) || value.Username.Length > 512 || value.Username.Any(char.IsControl) ||
            string.IsNullOrEmpty(value.Password) || value.Password.Length > 2048 || value.Password.Any(char.IsControl))
            throw new InvalidDataException(HostLanguage.T("請填寫中繼服務提供的使用者名稱和密碼。", "Enter your relay service username and password."));
    }

    internal static Profile Load(string folder) {
        string path = Path.Combine(folder, FileName);
        if (!File.Exists(path)) return null;
        // The size is checked before any bytes are read, so an oversized file is refused without
        // being loaded.
        if (new FileInfo(path).Length > 65536)
            throw new InvalidDataException(HostLanguage.T("無法讀取中繼設定。", "Unable to read relay settings."));
        // A decryption failure, such as a file written by another user, escapes as a
        // CryptographicException rather than InvalidDataException, so callers must handle both.
        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
        try {
            Profile value = new JavaScriptSerializer().Deserialize<Profile>(Encoding.UTF8.GetString(plain));
            Validate(value);
            return value;
        } catch (ArgumentException) {
            throw new InvalidDataException(HostLanguage.T("無法讀取中繼設定。", "Unable to read relay settings."));
        } catch (InvalidOperationException) {
            throw new InvalidDataException(HostLanguage.T("無法讀取中繼設定。", "Unable to read relay settings."));
        } finally { Array.Clear(plain, 0, plain.Length); }
    }

    internal static void Save(string folder, Profile profile) {
        // Validation runs before any directory or file is touched, so invalid input leaves the
        // disk unchanged.
        Validate(profile);
        Directory.CreateDirectory(folder);
        // The random temporary name sits in the same folder as the target, so the final step
        // replaces or renames in place.
        string target = Path.Combine(folder, FileName), temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
        byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(profile)), protectedBytes;
        try {
            protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(temp, protectedBytes);
            // The whole encrypted file is written first and then swapped in, so the target holds
            // either the old or the new content. File.Replace needs an existing target, hence Move
            // when there is none.
            if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
        } finally {
            Array.Clear(plain, 0, plain.Length);
            // After a successful Replace or Move the temporary file is gone; this only removes a
            // leftover when protection or writing failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    internal static void Clear(string folder) {
        string path = Path.Combine(folder, FileName);
        if (File.Exists(path)) File.Delete(path);
    }

    internal static void Apply(System.Diagnostics.ProcessStartInfo process, string settingsFolder) {
        process.EnvironmentVariables.Remove(Variable);
        // Exceptions from Load are not caught here and reach the caller, after the old variable
        // has already been removed.
        Profile profile = Load(settingsFolder);
        if (profile != null) process.EnvironmentVariables[Variable] = new JavaScriptSerializer().Serialize(profile);
    }

    public sealed class Profile {
        public string Email { get; set; }
        public string[] Urls { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// RowCount++ yields the old count, so each call appends one auto-sized row with the label in
    /// column 0 and the input in column 1; the label also becomes the input's accessible name.
    /// </summary>
    private static void Field(TableLayoutPanel grid, string label, Control input) {
        int row = grid.RowCount++;
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.Controls.Add(new Label { Text = label, AutoSize = true,
            Anchor = AnchorStyles.Left, Margin = new Padding(0, 7, 12, 7) }, 0, row);
        input.Dock = DockStyle.Fill; input.AccessibleName = label;
        input.Margin = new Padding(0, 5, 0, 5);
        grid.Controls.Add(input, 1, row);
    }

    /// <summary>
    /// A file that cannot be read does not block the dialog: it opens empty with a notice and an
    /// enabled Clear button. Only Save and Clear change the file.
    /// </summary>
    internal static void Edit(IWin32Window parent, string settingsFolder) {
        Profile existing = null;
        bool unreadable = false;
        try { existing = Load(settingsFolder); }
        catch (InvalidDataException) { unreadable = true; }
        catch (CryptographicException) { unreadable = true; }
        using (Form form = new Form()) {
            if (parent is Form owner) form.Icon = owner.Icon;
            form.Text = HostLanguage.T("連線中繼（進階）", "Connection relay");
            form.StartPosition = FormStartPosition.CenterParent; form.Font = SystemFonts.MessageBoxFont;
            form.AutoSize = true; form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            form.FormBorderStyle = FormBorderStyle.FixedDialog; form.MaximizeBox = false; form.MinimizeBox = false;
            TableLayoutPanel grid = new TableLayoutPanel { Padding = new Padding(16), Dock = DockStyle.Fill,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340));
            grid.Controls.Add(new Label { Text = unreadable ? HostLanguage.T("原來的中繼設定無法讀取，可清除或重新輸入。", "Could not read the previous relay settings. Clear them or enter them again.") :
                HostLanguage.T("有 TURN 服務時可在此填寫登入資料。重新啟動主機後，指定的 Google 帳號即可使用中繼連線。", "Enter your TURN service credentials. After the host restarts, the specified Google account can use this relay."),
                AutoSize = true, MaximumSize = new System.Drawing.Size(470, 0), Margin = new Padding(0, 0, 0, 12) }, 0, grid.RowCount++);
            // The notice was added at the row just counted, so RowCount - 1 finds it and it is
            // stretched across both columns.
            grid.SetColumnSpan(grid.GetControlFromPosition(0, grid.RowCount - 1), 2);
            TextBox email = new TextBox { MaxLength = 254, Text = existing == null ? "" : existing.Email };
            TextBox urls = new TextBox { Multiline = true, AcceptsReturn = true, Height = 68, ScrollBars = ScrollBars.Vertical,
                Lines = existing == null ? new string[0] : existing.Urls };
            TextBox user = new TextBox { MaxLength = 512, Text = existing == null ? "" : existing.Username };
            TextBox password = new TextBox { MaxLength = 2048, UseSystemPasswordChar = true,
                Text = existing == null ? "" : existing.Password };
            Field(grid, HostLanguage.T("Google 登入信箱", "Google sign-in email"), email);
            Field(grid, HostLanguage.T("TURN 網址（每行一個）", "TURN URLs (one per line)"), urls);
            Field(grid, HostLanguage.T("中繼使用者名稱", "Relay username"), user);
            Field(grid, HostLanguage.T("中繼密碼", "Relay password"), password);
            grid.Controls.Add(new Label { Text = HostLanguage.T("網址格式如 turn:relay.example.com:3478?transport=udp 或 turns:relay.example.com:5349?transport=tcp。", "For example, turn:relay.example.com:3478?transport=udp or turns:relay.example.com:5349?transport=tcp."),
                AutoSize = true, MaximumSize = new System.Drawing.Size(470, 0), Margin = new Padding(0, 8, 0, 12) }, 0, grid.RowCount++);
            grid.SetColumnSpan(grid.GetControlFromPosition(0, grid.RowCount - 1), 2);
            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill, WrapContents = false };
            Button ok = new Button { Text = HostLanguage.T("儲存", "Save"), AutoSize = true },
                cancel = new Button { Text = HostLanguage.T("取消", "Cancel"), AutoSize = true, DialogResult = DialogResult.Cancel },
                reset = new Button { Text = HostLanguage.T("清除中繼設定", "Clear relay settings"), AutoSize = true, Enabled = existing != null || unreadable };
            // A successful clear closes the dialog with OK; a file error shows a message and keeps
            // the dialog open.
            reset.Click += delegate { try { Clear(settingsFolder); form.DialogResult = DialogResult.OK; }
                catch (IOException) { MessageBox.Show(form, HostLanguage.T("無法清除中繼設定，請確認設定目錄可寫入。", "Unable to clear relay settings. Check that the settings folder is writable."), form.Text); }
                catch (UnauthorizedAccessException) { MessageBox.Show(form, HostLanguage.T("無法清除中繼設定，請確認設定目錄可寫入。", "Unable to clear relay settings. Check that the settings folder is writable."), form.Text); } };
            ok.Click += delegate {
                // The email is trimmed and lowercased. URL lines are trimmed, blank lines dropped
                // and exact duplicates removed before Validate applies the limit of six, so seven
                // lines with one repeat still pass. The username and password are kept untrimmed.
                Profile value = new Profile { Email = email.Text.Trim().ToLowerInvariant(), Urls = urls.Lines.Select(line => line.Trim()).Where(line => line != "").Distinct().ToArray(),
                    Username = user.Text, Password = password.Text };
                // The Save button has no DialogResult of its own, so the dialog closes only after
                // Save succeeds; each error keeps it open with a message.
                try { Save(settingsFolder, value); form.DialogResult = DialogResult.OK; }
                catch (InvalidDataException ex) { MessageBox.Show(form, ex.Message, form.Text); }
                catch (IOException) { MessageBox.Show(form, HostLanguage.T("無法儲存中繼設定，請確認設定目錄可寫入。", "Unable to save relay settings. Check that the settings folder is writable."), form.Text); }
                catch (UnauthorizedAccessException) { MessageBox.Show(form, HostLanguage.T("無法儲存中繼設定，請確認設定目錄可寫入。", "Unable to save relay settings. Check that the settings folder is writable."), form.Text); }
                catch (CryptographicException) { MessageBox.Show(form, HostLanguage.T("Windows 無法加密中繼設定。", "Windows could not encrypt the relay settings."), form.Text); }
            };
            // With right-to-left flow the first button added sits at the right edge, so the order
            // on screen is Clear, Cancel, Save.
            actions.Controls.Add(ok); actions.Controls.Add(cancel); actions.Controls.Add(reset);
            grid.Controls.Add(actions, 0, grid.RowCount++); grid.SetColumnSpan(actions, 2);
            form.Controls.Add(grid); form.AcceptButton = ok; form.CancelButton = cancel;
            Program.ScaleDialog(form); HostLanguage.SetDirection(form);
            form.ShowDialog(parent);
        }
    }
}
