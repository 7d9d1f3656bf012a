using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// The two languages the launcher carries. T records every caption pair it is given, so captions
/// kept in English can be shown again in the current language.
/// </summary>
internal static class HostLanguage {
    internal static readonly string[] Codes = { "zh-TW", "en" };
    private static readonly object gate = new object();
    private static readonly Dictionary<string, string> chineseByEnglish = new Dictionary<string, string>(StringComparer.Ordinal);
    private static string locale = "en";
    internal static string Locale { get { return locale; } set { locale = Normalize(value); } }
    private static bool Chinese { get { return locale == "zh-TW"; } }

    internal static string T(string zh, string en) {
        lock (gate) chineseByEnglish[en] = zh;
        return Chinese ? zh : en;
    }

    /// <summary>
    /// A supported code in any case, any Chinese code as zh-TW; anything else gives the system UI
    /// language where it is supported, else English.
    /// </summary>
    internal static string Normalize(string code) {
        CultureInfo system = CultureInfo.CurrentUICulture;
        return Supported(code) ?? Supported(system.Name) ?? Supported(system.TwoLetterISOLanguageName) ?? "en";
    }
    private static string Supported(string code) {
        code = (code ?? "").Trim();
        if (code.Length == 0) return null;
        string known = Codes.FirstOrDefault(item => string.Equals(item, code, StringComparison.OrdinalIgnoreCase));
        if (known != null) return known;
        return code.Equals("zh", StringComparison.OrdinalIgnoreCase) || code.StartsWith("zh-", StringComparison.OrdinalIgnoreCase) ? "zh-TW" : null;
    }

    internal static string FromEnglish(string english) {
        string zh;
        lock (gate) if (Chinese && english != null && chineseByEnglish.TryGetValue(english, out zh)) return zh;
        return english;
    }

    /// <summary>
    /// Text that is, or starts with, a recorded caption in either language comes back in the
    /// current language, the rest of it kept. The longest caption that fits wins.
    /// </summary>
    internal static string UpdateCaption(string text) {
        if (string.IsNullOrEmpty(text)) return text;
        lock (gate) {
            string best = null, replacement = null;
            foreach (var pair in chineseByEnglish) {
                string current = Chinese ? pair.Value : pair.Key;
                foreach (string caption in new[] { pair.Key, pair.Value })
                    if (caption.Length > 0 && text.StartsWith(caption, StringComparison.Ordinal) && (best == null || caption.Length > best.Length)) { best = caption; replacement = current; }
            }
            return best == null ? text : replacement + text.Substring(best.Length);
        }
    }

    /// <summary>
    /// Both languages read left to right.
    /// </summary>
    internal static void SetDirection(Control control) { control.RightToLeft = RightToLeft.No; }

    internal sealed class Choice {
        internal readonly string Code;
        internal Choice(string code) { Code = code; }
        private string Name { get { return Code == "zh-TW" ? "繁體中文" : "English"; } }
        internal bool Matches(string query) {
            return string.IsNullOrWhiteSpace(query) || Code.IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0 || Name.IndexOf(query.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
        public override string ToString() { return Name; }
    }
}
