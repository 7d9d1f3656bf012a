/*
 * Checks the host's language helpers and LAN option rules without a launcher window. HostLanguage
 * keeps a process-wide Locale. T returns the caption for that locale and also records the pair,
 * which FromEnglish and UpdateCaption later use. Each test restores Locale or the UI culture in
 * finally.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

public class HostLanguageTests {
    [Fact]
    public void CaptionsComeBackInTheCurrentLanguage() {
        var before = HostLanguage.Locale;
        try {
            HostLanguage.Locale = "en";
            Assert.Equal("Current version ", HostLanguage.T("目前版本 ", "Current version "));
            // The result is discarded, because this call only records the pair for the lookups
            // below.
            HostLanguage.T("主機已停止", "Host stopped");
            HostLanguage.Locale = "zh-tw";
            // The setter normalizes the code, so zh-tw reads back as zh-TW.
            Assert.Equal("zh-TW", HostLanguage.Locale);
            Assert.Equal("主機已停止", HostLanguage.FromEnglish("Host stopped"));
            // An English caption that never passed through T comes back unchanged.
            Assert.Equal("never recorded", HostLanguage.FromEnglish("never recorded"));
            // A known caption prefix is translated and the rest is kept, here the version number.
            Assert.Equal("目前版本 1.0.0", HostLanguage.UpdateCaption("Current version 1.0.0"));
            Assert.Equal("主機已停止", HostLanguage.UpdateCaption("Host stopped"));
            Assert.Null(HostLanguage.UpdateCaption(null));
            HostLanguage.Locale = "en";
            // The lookup also works in reverse after switching back to English.
            Assert.Equal("Current version 1.0.0", HostLanguage.UpdateCaption("目前版本 1.0.0"));
            Assert.Equal("Host stopped", HostLanguage.FromEnglish("Host stopped"));
            Assert.Equal("plain text", HostLanguage.UpdateCaption("plain text"));
        } finally { HostLanguage.Locale = before; }
    }

    [Fact]
    public void NormalizeTakesSupportedCodesAndFallsBackToTheSystemLanguage() {
        var system = Thread.CurrentThread.CurrentUICulture;
        try {
            Assert.Equal("en", HostLanguage.Normalize("EN"));
            // Case does not matter, and a Traditional Chinese tag maps to zh-TW.
            Assert.Equal("zh-TW", HostLanguage.Normalize("zh-Hant-HK"));
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
            // Empty or unsupported codes fall back to the thread's UI culture, and zh-CN also
            // yields zh-TW.
            Assert.Equal("zh-TW", HostLanguage.Normalize(""));
            Assert.Equal("zh-TW", HostLanguage.Normalize("fr"));
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
            // A UI culture with no supported language gives en.
            Assert.Equal("en", HostLanguage.Normalize(null));
        } finally { Thread.CurrentThread.CurrentUICulture = system; }
    }
}

public class LocalNetworkOptionsTests {
    [Fact]
    public void HostArgumentsFollowTheScriptArgument() {
        var options = new LocalNetworkOptions("127.0.0.1", "/tmp/lan cert.pem", "/tmp/lan key.pem");
        // Every argument starts with a space and paths with spaces are quoted, so the text can be
        // appended after the script argument.
        Assert.Equal(" --host 127.0.0.1 --cert \"/tmp/lan cert.pem\" --key \"/tmp/lan key.pem\"", options.HostArguments());
    }

    [Fact]
    public void StillAvailableEndsWhenAFileChangesOrTheAddressIsGone() {
        var certificate = Path.GetTempFileName(); var key = Path.GetTempFileName();
        var options = new LocalNetworkOptions("127.0.0.1", certificate, key);
        Assert.True(options.StillAvailable());
        // Changing the key's write time after construction is enough to end availability.
        File.SetLastWriteTimeUtc(key, DateTime.UtcNow.AddMinutes(1));
        Assert.False(options.StillAvailable());
        Assert.False(new LocalNetworkOptions("127.0.0.1", certificate, certificate + ".missing").StillAvailable());
        Assert.False(new LocalNetworkOptions("198.51.100.77", certificate, certificate).StillAvailable());
    }
}
