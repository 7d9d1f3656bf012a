/*
 * Resolves an update source given either as an HTTPS URL to release.json or as a full folder path,
 * then reads named files from it up to a byte limit. The constructor normalizes both forms so
 * Address always names release.json. CopyTo rejects names containing path parts, then opens the
 * file in the folder or sends a GET relative to the release.json URL. It follows up to five
 * redirects itself so each hop can be checked. Both routes stream through CopyLimited, which stops
 * once the byte count passes the limit.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;

internal sealed class ReleaseSource {
    internal readonly string Address;
    private readonly Uri web;
    private readonly string folder;

    internal ReleaseSource(string address) {
        address = (address ?? "").Trim();
        Uri uri;
        // A drive path such as C:\x also parses as an absolute file URI, so IsFile sends it to the
        // folder branch.
        if (Uri.TryCreate(address, UriKind.Absolute, out uri) && !uri.IsFile) {
            if (uri.Scheme != "https" || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
                throw new FormatException(HostLanguage.T(
                    "更新來源必須是 HTTPS 網址或資料夾。",
                    "Use an HTTPS URL or a folder for updates."));
            if (uri.AbsolutePath.EndsWith("/", StringComparison.Ordinal))
                uri = new Uri(uri, "release.json");
            if (!uri.AbsolutePath.EndsWith("/release.json", StringComparison.Ordinal))
                throw new FormatException(HostLanguage.T(
                    "請輸入 release.json 的完整網址。",
                    "Enter the complete URL to release.json."));
            web = uri;
            Address = uri.AbsoluteUri;
        } else {
            // Accepts only drive paths that start like C:\ or C:/, and UNC paths like
            // \\server\share. Relative paths, drive-relative C:foo and the \\?\ and \\.\ device
            // prefixes are rejected.
            if (!Path.IsPathRooted(address) || address.StartsWith(@"\\?\", StringComparison.Ordinal) ||
                address.StartsWith(@"\\.\", StringComparison.Ordinal) ||
                (!address.StartsWith(@"\\", StringComparison.Ordinal) &&
                (address.Length < 3 || address[1] != ':' ||
                (address[2] != '\\' && address[2] != '/'))))
                throw new FormatException(HostLanguage.T(
                    "請輸入更新資料夾的完整路徑。",
                    "Enter the full path to the update folder."));
            string path = Path.GetFullPath(address);
            // A path to release.json itself is also accepted, matched without regard to case, and
            // its parent folder is used.
            folder = string.Equals(Path.GetFileName(path), "release.json", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(path) : path;
            Address = Path.Combine(folder, "release.json");
        }
    }

    /// <summary>
    /// A stage folder of the update cache, which the launcher made itself. Its path is taken as it
    /// is: under Mono it is neither a drive nor a UNC path, which the rules above refuse.
    /// </summary>
    internal static ReleaseSource Staged(string folder) { return new ReleaseSource(folder, Path.Combine(folder, "release.json")); }
    private ReleaseSource(string folder, string address) { this.folder = folder; Address = address; }

    internal byte[] Read(string name, long limit) {
        using (MemoryStream buffer = new MemoryStream()) {
            CopyTo(name, limit, buffer);
            return buffer.ToArray();
        }
    }

    internal void CopyTo(string name, long limit, Stream destination) {
        // A name containing a directory separator changes under GetFileName and is rejected; a
        // colon is refused as well.
        if (Path.GetFileName(name) != name || string.IsNullOrEmpty(name) || name.Contains(":"))
            throw new InvalidDataException(HostLanguage.T("無效的更新檔名。", "Invalid update filename."));
        if (web == null) {
            using (FileStream input = File.OpenRead(Path.Combine(folder, name)))
                CopyLimited(input, destination, limit);
            return;
        }
        // The name is resolved against the release.json URL, so x.zip is fetched from the same
        // directory.
        Uri target = new Uri(web, name);
        for (int redirects = 0; redirects < 5; redirects++) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target);
            request.Method = "GET";
            // Redirects are handled manually so every Location can be checked before it is
            // followed.
            request.AllowAutoRedirect = false;
            request.Timeout = 20000;
            request.ReadWriteTimeout = 30000;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
            request.UserAgent = "VelvaLin-Connect-Updater";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                int status = (int)response.StatusCode;
                if (status == 301 || status == 302 || status == 303 || status == 307 || status == 308) {
                    string location = response.Headers["Location"];
                    // A relative Location is resolved against the current target, and each hop
                    // must stay on HTTPS without user info.
                    if (string.IsNullOrEmpty(location) || !Uri.TryCreate(target, location, out target) ||
                        target.Scheme != "https" || target.UserInfo.Length != 0)
                        throw new InvalidDataException(HostLanguage.T("更新來源的重新導向無效。", "Invalid update redirect."));
                    // Five requests that all redirect leave the loop and end in the error below.
                    continue;
                }
                // An unknown length (-1) passes this check; CopyLimited still enforces the limit
                // while reading.
                if (status != 200 || response.ContentLength > limit)
                    throw new InvalidDataException(HostLanguage.T("更新檔案的回應無效。", "Invalid update file response."));
                using (Stream input = response.GetResponseStream())
                    CopyLimited(input, destination, limit);
            }
            return;
        }
        throw new InvalidDataException(HostLanguage.T("更新來源的重新導向次數過多。", "Too many update redirects."));
    }

    /// <summary>
    /// The total is checked before each write, so the destination never receives more than limit
    /// bytes, though earlier chunks stay written. For example, with a limit of 100000 the first
    /// 65536-byte chunk is written, and the second brings the total to 131072 and throws.
    /// </summary>
    private static void CopyLimited(Stream input, Stream output, long limit) {
        byte[] buffer = new byte[65536];
        long total = 0;
        int count;
        while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
            total += count;
            if (total > limit) throw new InvalidDataException(HostLanguage.T(
                "更新檔案大小超過預期。", "The update file is larger than expected."));
            output.Write(buffer, 0, count);
        }
    }
}
