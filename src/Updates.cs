/*
 * Fetches, verifies, stages and applies signed updates for an executable. Stage reads a release
 * catalog and its signature through ReleaseSource, checks them with UpdateCatalog, copies the
 * portable or installer asset into a per-target cache folder named by the catalog's digest, and
 * records that digest in a "pending" file. QueueInstall copies the running executable to a
 * versioned apply helper in the cache and starts it. In the helper, ApplyOnExit waits for the
 * target to be released, verifies the pending stage again, installs or swaps the file, then clears
 * the stage. Every cache change is made while holding the exclusive update.lock file, and a
 * package-managed run neither queues nor applies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

// Exactly one SHA-256 signed catalog is trusted. A scheme state and monotonic
// version reject a signed old/mixed feed, and the verified file version is the
// helper's post-copy check.
internal static class WindowsUpdates {
    [DllImport("kernel32.dll", ExactSpelling=true, CharSet=CharSet.Unicode, EntryPoint="GetCurrentPackagePath")]
    private static extern Int32 GetCurrentPackagePath(ref UInt32 length, [Out] StringBuilder path);
    /// <summary>
    /// The first call passes a zero length and a null buffer, so it can only report the needed
    /// size. Any result other than 122 means no package identity. The second call fills the buffer.
    /// A trailing separator is added before the prefix test so that a package at C:\App does not
    /// match an assembly under C:\Apps. Systems without this export raise
    /// EntryPointNotFoundException, which counts as unpackaged.
    /// </summary>
    [SuppressMessage("Microsoft.Usage","CA1806")] private static bool RunsFromInstalledPackage() {
        UInt32 length = 0;
        try {
            if(GetCurrentPackagePath(ref length, null) != 122/*ERROR_INSUFFICIENT_BUFFER*/) return false;
            StringBuilder path = new StringBuilder(checked((Int32)length));
            if(GetCurrentPackagePath(ref length, path) != 0/*ERROR_SUCCESS*/) return false;
            string package = Path.GetFullPath(path.ToString()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return typeof(WindowsUpdates).Assembly.Location.StartsWith(package, StringComparison.OrdinalIgnoreCase);
        } catch(EntryPointNotFoundException) { return false; }
    }
    /// <summary>
    /// Evaluated once, when the type is first initialized.
    /// </summary>
    internal static readonly bool PackageManaged = RunsFromInstalledPackage();
    /// <summary>
    /// A missing resource yields "" rather than null, so callers test Length.
    /// </summary>
    internal static string Resource(string name) { using(Stream s=typeof(WindowsUpdates).Assembly.GetManifestResourceStream(name)) { if(s==null) return ""; using(StreamReader r=new StreamReader(s)) return r.ReadToEnd().Trim(); } }
    /// <summary>
    /// 64 lowercase hex characters with no separators, the same form that IsDigest accepts.
    /// </summary>
    internal static string Digest(byte[] bytes) { using(SHA256 h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// The key is the first 32 hex characters of the hash of the upper-cased full path. Spellings
    /// of one path that differ only in case therefore share a cache folder.
    /// </summary>
    private static string CacheFor(string target) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RemoteDeskPreview","updates",Digest(Encoding.UTF8.GetBytes(Path.GetFullPath(target).ToUpperInvariant())).Substring(0,32)); }
    /// <summary>
    /// Only the fixed per-user Programs path counts as installed, compared without regard to case.
    /// Every other location is treated as portable.
    /// </summary>
    internal static bool IsInstalled(string path) { string installed=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","VelvaLin Connect","VelvaLin-Connect.exe"); return string.Equals(Path.GetFullPath(path),installed,StringComparison.OrdinalIgnoreCase); }
    internal static Version FileVersion(string path) { FileVersionInfo info=FileVersionInfo.GetVersionInfo(path); return new Version(info.FileMajorPart,info.FileMinorPart,info.FileBuildPart,info.FilePrivatePart); }
    internal static Version Normal(Version value) { return new Version(value.Major,value.Minor,value.Build,Math.Max(0,value.Revision)); }
    private static string PublicKey() { string key=Resource("update.public.xml"); if(key.Length==0) throw new InvalidDataException(HostLanguage.T("此版本未設定發行簽章。","This version has no publisher signature configured.")); return key; }
    /// <summary>
    /// The order is: the embedded feed resource, then (for the installed copy only) release.json
    /// beside the recorded installer if it exists, then release.json beside the executable, and
    /// finally "".
    /// </summary>
    internal static string DefaultSource(string executable) { string feed=Resource("update.feed"); if(feed.Length!=0) return feed; if(IsInstalled(executable)) { string package=InstalledSource(); if(package.Length!=0 && File.Exists(package)) return package; } string packaged=Path.Combine(Path.GetDirectoryName(executable),"release.json"); return File.Exists(packaged)?packaged:""; }
    [SuppressMessage("Microsoft.Reliability","CA2000")] private static string InstalledSource() {
        // The 64-bit view is opened explicitly, so the current-user value is read from the same
        // key regardless of process bitness.
        using(RegistryKey settings=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64)) using(RegistryKey current=settings.OpenSubKey(@"Software\VelvaLin Connect\VelvaLin Connect")) {
            string source=current==null?null:current.GetValue("InstallerSourcePath") as string;
            // Only an absolute path to an .exe is accepted.
            if(string.IsNullOrWhiteSpace(source) || !Path.IsPathRooted(source) || !source.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)) return "";
            string path=Path.GetFullPath(source), running=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RemoteDeskPreview","updates")+Path.DirectorySeparatorChar;
            // An installer recorded from inside the update cache is ignored, so a staged setup run
            // from there is never used as the feed location.
            if(path.StartsWith(running,StringComparison.OrdinalIgnoreCase)) return "";
            return Path.Combine(Path.GetDirectoryName(path),"release.json");
        }
    }
    /// <summary>
    /// The catalog read is capped at 64 KiB and the signature at 8 KiB before verification. Stage
    /// returns null when the catalog is not newer, e.g. catalog 2.1.0 against a target at 2.1.0.0.
    /// The destination folder is named by the digest of the exact signed bytes.
    /// </summary>
    internal static Version Stage(string source,string target) { ReleaseSource feed=new ReleaseSource(source); byte[] raw=feed.Read("release.json",65536); byte[] sig=feed.Read("release.json.sig",8192); UpdateCatalog catalog=UpdateCatalog.Read(raw,Encoding.ASCII.GetString(sig).Trim(),PublicKey()); if(Normal(catalog.Version)<=FileVersion(target)) return null; bool installed=IsInstalled(target); UpdateAsset asset=installed?catalog.Installer:catalog.Portable; string cache=CacheFor(target); Directory.CreateDirectory(cache); string digest=Digest(raw), destination=Path.Combine(cache,digest);
        // Under the lock, a verified pending stage that is at least as new short-circuits the
        // download and returns that version.
        using(FileStream serial=Lock(cache)) { UpdateCatalog pendingCatalog=ReadPendingOrRepair(cache,target); if(pendingCatalog!=null && Normal(pendingCatalog.Version)>=Normal(catalog.Version)) return pendingCatalog.Version; string stage=Path.Combine(cache,"stage-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage); try {
            // An existing folder with this digest is reused only if it still verifies. Damage-type
            // failures remove the known files. Anything left over is moved to a recovery folder so
            // the digest name becomes free. Other exceptions propagate.
            if(Directory.Exists(destination)) { try { VerifyStage(destination,installed); } catch(Exception damaged) {
                if(!IsDamagedCache(damaged)) throw;
                RemoveStage(destination);
                if(Directory.Exists(destination)) Directory.Move(destination,Path.Combine(cache,"recovery-"+Guid.NewGuid().ToString("N")));
            } }
            // The asset is written with CreateNew into a fresh stage folder, checked for size and
            // hash, then checked for a file version equal to the normalized catalog version. Only
            // after that are the catalog and signature added. The single Directory.Move makes a
            // complete folder appear under its digest name.
            if(!Directory.Exists(destination)) {
                string copiedFile=Path.Combine(stage,asset.File);
                using(FileStream output=new FileStream(copiedFile,FileMode.CreateNew,FileAccess.Write,FileShare.None)) feed.CopyTo(asset.File,asset.Size,output);
                UpdateCatalog.VerifyFile(copiedFile,asset);
                if(FileVersion(copiedFile)!=Normal(catalog.Version)) throw new InvalidDataException(HostLanguage.T("更新檔的版本不符。","The update file version does not match."));
                File.WriteAllBytes(Path.Combine(stage,"release.json"),raw);
                File.WriteAllBytes(Path.Combine(stage,"release.json.sig"),sig);
                Directory.Move(stage,destination);
            }
            // The pending marker is written only after the destination exists, so it never names a
            // folder that was never complete.
            WriteSettingAtomic(Path.Combine(cache,"pending"),digest);
            CleanCache(cache,digest,FileVersion(target));
        } finally { if(Directory.Exists(stage)) { File.Delete(Path.Combine(stage,asset.File)); File.Delete(Path.Combine(stage,"release.json")); File.Delete(Path.Combine(stage,"release.json.sig")); Directory.Delete(stage,false); } } }
        // The catalog's three-part version is returned, not the normalized one.
        return catalog.Version; }
    /// <summary>
    /// The text goes to a uniquely named temporary file, then replaces or is moved onto the target.
    /// The finally deletes the temporary file only if it was never moved.
    /// </summary>
    internal static void WriteSettingAtomic(string path,string text) { string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; Directory.CreateDirectory(Path.GetDirectoryName(path)); try { File.WriteAllText(tmp,text); if(File.Exists(path)) File.Replace(tmp,path,null); else File.Move(tmp,path); } finally { File.Delete(tmp); } }
    /// <summary>
    /// FileShare.None makes a second concurrent opener fail with an IOException instead of waiting.
    /// </summary>
    private static FileStream Lock(string cache) { return new FileStream(Path.Combine(cache,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
    /// <summary>
    /// Returns null when there is no marker. The size cap is checked before reading. Only a
    /// 64-character lowercase hex digest is accepted. The returned folder path is not checked for
    /// existence.
    /// </summary>
    private static string PendingFolder(string cache) { string file=Path.Combine(cache,"pending"); if(!File.Exists(file)) return null; if(new FileInfo(file).Length>128) throw new InvalidDataException(HostLanguage.T("更新索引過長。","The update index is too long.")); string digest=File.ReadAllText(file).Trim(); if(!IsDigest(digest)) throw new InvalidDataException(HostLanguage.T("更新索引無效。","Invalid update index.")); return Path.Combine(cache,digest); }
    /// <summary>
    /// The folder name must equal the digest of its own release.json, so a renamed folder or a
    /// swapped catalog fails. The signature and the chosen asset are then verified again from the
    /// cache.
    /// </summary>
    private static UpdateCatalog VerifyStage(string folder,bool installed) { ReleaseSource feed=ReleaseSource.Staged(folder); byte[] raw=feed.Read("release.json",65536); if(Digest(raw)!=Path.GetFileName(folder)) throw new InvalidDataException(HostLanguage.T("更新索引與發行清單不符。","The update index and release manifest differ.")); UpdateCatalog catalog=UpdateCatalog.Read(raw,Encoding.ASCII.GetString(feed.Read("release.json.sig",8192)).Trim(),PublicKey()); UpdateAsset asset=installed?catalog.Installer:catalog.Portable; UpdateCatalog.VerifyFile(Path.Combine(folder,asset.File),asset); return catalog; }
    /// <summary>
    /// Uppercase hex does not match, so folders are recognised only in the form Digest produces.
    /// </summary>
    private static bool IsDigest(string name) { return name.Length==64 && Regex.IsMatch(name,"\\A[0-9a-f]{64}\\z"); }
    /// <summary>
    /// FileNotFoundException and DirectoryNotFoundException derive from IOException, so missing
    /// files also count as repairable damage. Unlisted types, such as UnauthorizedAccessException,
    /// propagate.
    /// </summary>
    private static bool IsDamagedCache(Exception e) { return e is IOException || e is InvalidDataException || e is FormatException || e is ArgumentException || e is CryptographicException || e is InvalidOperationException; }
    /// <summary>
    /// Reparse points are left untouched. Only the catalog, the signature and executables named
    /// with the portable or setup pattern and a three-number version are deleted. The folder itself
    /// is removed only when nothing else remains.
    /// </summary>
    private static void RemoveStage(string folder) { if(!Directory.Exists(folder) || (File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0) return; foreach(string file in Directory.GetFiles(folder)) { string name=Path.GetFileName(file); if(name=="release.json" || name=="release.json.sig" || Regex.IsMatch(name,"\\AVelvaLin-Connect-(Setup-)?[0-9]+\\.[0-9]+\\.[0-9]+\\.exe\\z")) File.Delete(file); } if(Directory.GetFileSystemEntries(folder).Length==0) Directory.Delete(folder,false); }
    /// <summary>
    /// A null keep removes every digest and stage folder. The Substring(6) skips the "apply-"
    /// prefix, so apply-2.0.0.0.exe parses as 2.0.0.0. Helpers are deleted only when older than the
    /// running version. IO and access errors are ignored so that cleanup never fails the caller.
    /// </summary>
    private static void CleanCache(string cache,string keep,Version runningVersion) { foreach(string folder in Directory.GetDirectories(cache)) { string name=Path.GetFileName(folder); if(name!=keep && (IsDigest(name) || Regex.IsMatch(name,"\\Astage-[a-f0-9]{32}\\z"))) { try { RemoveStage(folder); } catch(IOException) {} catch(UnauthorizedAccessException) {} } } foreach(string file in Directory.GetFiles(cache,"apply-*.exe")) { Version helper; if(Version.TryParse(Path.GetFileNameWithoutExtension(file).Substring(6),out helper) && helper<runningVersion) { try { File.Delete(file); } catch(IOException) {} catch(UnauthorizedAccessException) {} } } }
    private static UpdateCatalog ReadPendingOrRepair(string cache,string target) { Version running=FileVersion(target); try { string folder=PendingFolder(cache); if(folder!=null) { UpdateCatalog pending=VerifyStage(folder,IsInstalled(target)); if(Normal(pending.Version)>running) { CleanCache(cache,Path.GetFileName(folder),running); return pending; } } } catch(Exception damaged) { if(!IsDamagedCache(damaged)) throw; } File.Delete(Path.Combine(cache,"pending")); CleanCache(cache,null,running); return null; }
    /// <summary>
    /// Returns null without creating the cache when it does not exist.
    /// </summary>
    internal static Version Pending(string target) { string cache=CacheFor(target); if(!Directory.Exists(cache)) return null; using(FileStream serial=Lock(cache)) { UpdateCatalog pending=ReadPendingOrRepair(cache,target); return pending==null?null:pending.Version; } }
    /// <summary>
    /// The helper name carries the four-part version of the executable that was copied.
    /// </summary>
    private static string Helper(string cache,Version version) { return Path.Combine(cache,"apply-"+version.ToString(4)+".exe"); }
    /// <summary>
    /// Pending is checked before locking only for the marker's presence and format. The helper is
    /// recopied through a temporary file when it is missing or differs from the target. The helper
    /// is started without the shell, with the cache as its working directory and the quoted target
    /// path, and is not waited for.
    /// </summary>
    internal static void QueueInstall(string target) { if(PackageManaged) return; string cache=CacheFor(target); if(PendingFolder(cache)==null) return; string helper=Helper(cache,FileVersion(target)); using(Lock(cache)) { if(!File.Exists(helper) || !SameContents(helper,target)) { string tmp=helper+"."+Guid.NewGuid().ToString("N")+".tmp"; try { File.Copy(target,tmp); if(File.Exists(helper)) File.Replace(tmp,helper,null); else File.Move(tmp,helper); } finally { File.Delete(tmp); } } ProcessStartInfo info=new ProcessStartInfo(helper,"--finish-signed-update \""+target+"\""); info.WorkingDirectory=cache; info.UseShellExecute=false; using(Process.Start(info)) {} } }
    private static bool SameContents(string left,string right) { using(FileStream a=File.OpenRead(left)) using(FileStream b=File.OpenRead(right)) using(SHA256 hash=SHA256.Create()) return a.Length==b.Length && Convert.ToBase64String(hash.ComputeHash(a))==Convert.ToBase64String(hash.ComputeHash(b)); }
    /// <summary>
    /// Returns 2 when refused, 0 when finished or nothing is due, and 1 on failure, which also
    /// writes the apply-failed marker. The running file must be this cache's helper for its own
    /// version and byte-identical to the target. The identity check is repeated after waiting. For
    /// an installed copy, the installer is held open read-only while it runs, exit codes 0 and 3010
    /// are accepted, and the installed target must then match the portable asset. The marker,
    /// failure flag and stage contents are removed last.
    /// </summary>
    internal static int ApplyOnExit(string argument) { if(PackageManaged) return 2; string cache=null; try { string target=Path.GetFullPath(argument), current=typeof(WindowsUpdates).Assembly.Location; cache=CacheFor(target); if(!string.Equals(current,Helper(cache,FileVersion(current)),StringComparison.OrdinalIgnoreCase) || !target.EndsWith(".exe",StringComparison.OrdinalIgnoreCase) || !SameContents(current,target)) return 2; WaitUntilWritable(target); using(FileStream serial=Lock(cache)) { string folder=PendingFolder(cache); if(folder==null) return 0; bool installed=IsInstalled(target); UpdateCatalog catalog=VerifyStage(folder,installed); if(Normal(catalog.Version)<=FileVersion(target)) return 0; if(!SameContents(current,target)) return 2; if(installed) { string installer=Path.Combine(folder,catalog.Installer.File); using(FileStream protectedInstaller=new FileStream(installer,FileMode.Open,FileAccess.Read,FileShare.Read)) using(Process setup=Process.Start(new ProcessStartInfo(installer,"/install /quiet /norestart"){UseShellExecute=false,WorkingDirectory=folder})) { setup.WaitForExit(); if(setup.ExitCode!=0 && setup.ExitCode!=3010) throw new IOException(HostLanguage.T("安裝程式無法套用更新。","The installer could not apply the update.")); } UpdateCatalog.VerifyFile(target,catalog.Portable); } else ReplacePortable(folder,catalog.Portable,target); File.Delete(Path.Combine(cache,"pending")); File.Delete(Path.Combine(cache,"apply-failed")); File.Delete(Path.Combine(folder,installed?catalog.Installer.File:catalog.Portable.File)); File.Delete(Path.Combine(folder,"release.json")); File.Delete(Path.Combine(folder,"release.json.sig")); Directory.Delete(folder,false); } return 0; } catch(Exception) { if(cache!=null && Directory.Exists(cache)) { try { File.WriteAllText(Path.Combine(cache,"apply-failed"),"1"); } catch(IOException) {} catch(UnauthorizedAccessException) {} } return 1; } }
    /// <summary>
    /// The exclusive read-write open succeeds only once no other handle is open. Up to 80 attempts
    /// with 250 ms sleeps between them gives roughly 20 seconds. A read-only attribute fails at
    /// once, since waiting cannot clear it.
    /// </summary>
    private static void WaitUntilWritable(string target) { for(int attempt=0;attempt<80;++attempt) { try { using(new FileStream(target,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) return; } catch(IOException) { if(attempt==79) throw; } catch(UnauthorizedAccessException) { if((File.GetAttributes(target)&FileAttributes.ReadOnly)!=0 || attempt==79) throw; } Thread.Sleep(250); } }
    /// <summary>Uses Win32 ReplaceFile, not Delete-then-Move, so file and rollback are never absent.</summary>
    private static void ReplacePortable(string stage,UpdateAsset asset,string target) { string parent=Path.GetDirectoryName(target), copied=Path.Combine(parent,".velvalin-"+Guid.NewGuid().ToString("N")), backup=copied+".bak"; try { File.Copy(Path.Combine(stage,asset.File),copied,false); UpdateCatalog.VerifyFile(copied,asset); File.Replace(copied,target,backup); bool verified=false; try { UpdateCatalog.VerifyFile(target,asset); verified=true; } finally { if(!verified) File.Replace(backup,target,null); } File.Delete(backup); } finally { File.Delete(copied); } }
    /// <summary>
    /// The marker is set by a failed ApplyOnExit and removed by a successful one.
    /// </summary>
    internal static bool LastApplyFailed(string target) { return File.Exists(Path.Combine(CacheFor(target),"apply-failed")); }
}
/// <summary>
/// Holds an asset as UpdateCatalog.Asset validates it: the expected file name, a lowercase SHA-256
/// hex string and a positive byte size.
/// </summary>
internal sealed class UpdateAsset {
    public readonly string File, Sha256; public readonly long Size;
    internal UpdateAsset(string file,string hash,long size) { File=file; Sha256=hash; Size=size; }
}
internal sealed class UpdateCatalog {
    /// <summary>
    /// The catalog limit is stricter than the 64 KiB read cap in Stage. Assets may be up to 512
    /// MiB.
    /// </summary>
    private const int MaxCatalogBytes=16*1024; private const long MaxAssetBytes=512L*1024*1024;
    public readonly Version Version; public readonly UpdateAsset Portable, Installer;
    /// <summary>
    /// The private constructor means instances exist only through Read, after the signature and
    /// fields are checked.
    /// </summary>
    private UpdateCatalog(Version version,UpdateAsset portable,UpdateAsset installer) { Version=version; Portable=portable; Installer=installer; }
    /// <summary>
    /// The signature is verified over the raw bytes before any JSON parsing, so unverified content
    /// never reaches the deserializer.
    /// </summary>
    public static UpdateCatalog Read(byte[] rawJson,string signatureBase64,string publicKeyXml) {
        if(rawJson==null || rawJson.Length==0 || rawJson.Length>MaxCatalogBytes || string.IsNullOrWhiteSpace(signatureBase64) || signatureBase64.Length>2048) throw new InvalidDataException("更新清單或簽章大小不正確。");
        byte[] signature=Convert.FromBase64String(signatureBase64);
        // An ephemeral key avoids creating a persisted key container when the public key is
        // imported.
        CspParameters keyInfo = new CspParameters(24/*PROV_RSA_AES*/) { Flags = CspProviderFlags.CreateEphemeralKey };
        // The key must be public-only and at least 2048 bits. RSACryptoServiceProvider verifies a
        // PKCS#1 v1.5 signature over the SHA-256 of the bytes.
        using(RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(keyInfo)) { rsa.FromXmlString(publicKeyXml); if(!rsa.PublicOnly || rsa.KeySize<2048 || !rsa.VerifyData(rawJson,CryptoConfig.MapNameToOID("SHA256"),signature)) throw new InvalidDataException("無法驗證 VelvaLin Connect 更新簽章。"); }
        JavaScriptSerializer serializer=new JavaScriptSerializer { MaxJsonLength=MaxCatalogBytes, RecursionLimit=5 };
        // The throwing UTF-8 decoder rejects invalid byte sequences, and the recursion limit
        // bounds nesting depth.
        Dictionary<string,object> data=serializer.Deserialize<Dictionary<string,object>>(new UTF8Encoding(false,true).GetString(rawJson));
        // Converting schema to a string accepts either the number 1 or the string "1".
        if(data==null || Convert.ToString(Value(data,"schema"),System.Globalization.CultureInfo.InvariantCulture)!="1" || Value(data,"product") as string!="VelvaLin Connect") throw new InvalidDataException("這份更新清單不適用於 VelvaLin Connect。");
        string version=Value(data,"version") as string; Version parsed; if(version==null || !Version.TryParse(version,out parsed) || parsed.Build<0 || parsed.Revision>=0 || version!=parsed.ToString(3) || parsed.Major>255 || parsed.Minor>255 || parsed.Build>65535) throw new InvalidDataException("更新版本不正確。");
        // Both asset names are derived from the version string itself, so a catalog cannot point
        // at other file names.
        return new UpdateCatalog(parsed,Asset(data,"portable","VelvaLin-Connect-"+version+".exe"),Asset(data,"installer","VelvaLin-Connect-Setup-"+version+".exe"));
    }
    /// <summary>
    /// A missing key throws, but a key present with a null value returns null.
    /// </summary>
    private static object Value(Dictionary<string,object> fields,string key) { object value; if(!fields.TryGetValue(key,out value)) throw new InvalidDataException("更新清單缺少必要欄位。"); return value; }
    /// <summary>
    /// The size must deserialize as an int or a long, so fractional or quoted sizes are rejected.
    /// It must be between 1 byte and the asset limit. The hash is accepted in either case and
    /// stored lowercase.
    /// </summary>
    private static UpdateAsset Asset(Dictionary<string,object> data,string role,string expectedName) { Dictionary<string,object> asset=Value(data,role) as Dictionary<string,object>; if(asset==null || Value(asset,"file") as string!=expectedName) throw new InvalidDataException("更新檔案名稱不正確。"); string hash=Value(asset,"sha256") as string; if(hash==null || !Regex.IsMatch(hash,"\\A[0-9a-fA-F]{64}\\z",RegexOptions.CultureInvariant)) throw new InvalidDataException("更新檔案雜湊值不正確。"); object sizeValue=Value(asset,"size"); if(!(sizeValue is int || sizeValue is long)) throw new InvalidDataException("更新檔案大小不正確。"); long size=Convert.ToInt64(sizeValue,System.Globalization.CultureInfo.InvariantCulture); if(size<=0 || size>MaxAssetBytes) throw new InvalidDataException("更新檔案超出大小限制。"); return new UpdateAsset(expectedName,hash.ToLowerInvariant(),size); }
    /// <summary>
    /// The length is compared before hashing, and the hex comparison ignores case. Any mismatch
    /// throws InvalidDataException, which callers treat as cache damage.
    /// </summary>
    public static void VerifyFile(string path,UpdateAsset asset) { using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) using(SHA256 hash=SHA256.Create()) { if(stream.Length!=asset.Size || !string.Equals(BitConverter.ToString(hash.ComputeHash(stream)).Replace("-",""),asset.Sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新檔案與簽署版本不符。"); } }
}
