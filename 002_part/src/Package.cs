/*
 * Installs and removes an application from a zip stored as an assembly resource, checking every
 * step against a JSON manifest that is also embedded. Install validates the target folder first:
 * its path shape, reparse points, blocked system and profile locations, the ownership marker and
 * whether the executable is locked. It then verifies the zip hash, extracts each manifest entry
 * with per-file length and SHA-256 checks, and writes the uninstaller. Outside QA mode it also
 * adds a per-user uninstall registry entry and shortcuts. Uninstall requires the marker files and
 * deletes only manifest-listed paths, then prunes empty folders deepest first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

/// <summary>
/// One manifest entry: a path relative to the install root, its byte length and its SHA-256. The
/// hash is compared exactly with Hash output, so it must be lowercase hex with no separators.
/// </summary>
internal sealed class Item { public string Path { get; set; } public string Sha256 { get; set; } public long Length { get; set; } }
/// <summary>
/// ZipSha256 covers the whole payload resource, and Files must have exactly as many entries as the
/// zip has non-directory entries.
/// </summary>
internal sealed class Payload { public string Version { get; set; } public string ZipSha256 { get; set; } public string UninstallerSha256 { get; set; } public Item[] Files { get; set; } }
internal static class Package {
    internal const string ProductId = "SC-Pro-Performance-Installer-v1";
    internal const string QaId = "SC-Pro-Installer-QA-v1";
    internal const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SCProPerformance";
    internal const string Marker = ".sc-pro-install-id";
    internal const string QaMarker = ".sc-pro-qa";
    internal static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();
    /// <summary>
    /// Static initializers run in textual order, so Json must stay declared above this field or
    /// LoadManifest would see it null.
    /// </summary>
    internal static readonly Payload Manifest = LoadManifest();

    internal static Payload LoadManifest() {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("sc.manifest"))
        using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return Json.Deserialize<Payload>(r.ReadToEnd());
    }
    /// <summary>
    /// Hashes from the stream's current position to its end, so a caller that reads the stream
    /// again must reset Position. Bytes "A1-B2…" become "a1b2…".
    /// </summary>
    internal static string Hash(Stream s) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
    internal static string HashFile(string p) { using (FileStream s = File.OpenRead(p)) return Hash(s); }
    /// <summary>
    /// Resolves relative input against the current directory and trims trailing separators, so
    /// "C:\Apps\X\" and "C:\Apps\X" compare equal; a drive root "C:\" becomes "C:".
    /// </summary>
    internal static string Canonical(string p) { if (string.IsNullOrWhiteSpace(p)) throw new IOException("请选择安装目录。"); return Path.GetFullPath(p).TrimEnd('\\', '/'); }
    internal static bool Same(string a, string b) { return string.Equals(Canonical(a), Canonical(b), StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Appending a separator before the prefix test keeps "C:\Apps\X2" from counting as inside
    /// "C:\Apps\X".
    /// </summary>
    internal static bool Within(string p, string root) { return Same(p, root) || Canonical(p).StartsWith(Canonical(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// The comparison is exact, so a marker with a trailing newline fails; the UTF-8 BOM written by
    /// WriteAllText is stripped again when ReadAllText reads the file.
    /// </summary>
    internal static bool IsMarker(string root, string name, string value) { string path = Path.Combine(root, name); return File.Exists(path) && File.ReadAllText(path, Encoding.UTF8) == value; }
    internal static void NoLinks(string p) {
        // Walks from the path up to the drive root and checks only folders that exist, so a
        // not-yet-created install folder passes as long as its existing ancestors are not links or
        // junctions.
        for (DirectoryInfo d = new DirectoryInfo(Canonical(p)); d != null; d = d.Parent) if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("安装路径不能经过符号链接或目录联接。");
    }
    internal static void ValidateRoot(string root) {
        root = Canonical(root);
        NoLinks(root);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string[] blocked = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows), Path.Combine(local, "SC-Electron-Performance-Pilot"), Path.Combine(local, "Google\\Chrome"), Path.Combine(roaming, "Signal"), Path.Combine(local, "SC Translate"), Path.Combine(roaming, "SC Translate"), Path.Combine(local, "SC Pro"), Path.Combine(roaming, "SC Pro") };
        // The length check rejects a trimmed drive root such as "C:". Folder lookups that return
        // empty are skipped rather than blocking every path.
        if (root.Length < 4 || Same(root, Path.GetPathRoot(root)) || Same(root, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) || blocked.Any(b => !string.IsNullOrEmpty(b) && Within(root, b))) throw new IOException("不能把程序安装到系统、账号或浏览器资料目录。请使用独立程序目录。");
    }
    internal static string Destination(string root, string relative) {
        // Rejects colons (drive letters and streams), leading separators, and "." or ".."
        // segments. It also rejects empty segments, so "a//b" and a trailing "/" fail.
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains(":") || relative.StartsWith("/") || relative.StartsWith("\\") || relative.Split('/', '\\').Any(x => x == ".." || x == "." || x.Length == 0)) throw new IOException("安装包路径无效。");
        string target = Canonical(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Containment is checked again after canonicalization, so "bin/app.dll" maps to
        // root\bin\app.dll, and a path equal to the root itself is refused.
        if (!Within(target, root) || Same(target, root)) throw new IOException("安装包路径越界。");
        NoLinks(Path.GetDirectoryName(target));
        // An existing target that is itself a reparse point is refused, so writes and deletes
        // never follow it.
        if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException("安装文件不能是符号链接。");
        return target;
    }
    internal static void ValidateInstall(string root, bool qa) {
        ValidateRoot(root);
        if (qa && !IsMarker(root, ".sc-qa-root", QaId)) throw new IOException("独立测试目录标记缺失。");
        // A folder already carrying the product marker may be reused for reinstalling. Any other
        // existing folder must be empty, apart from the QA root marker in QA mode.
        if (Directory.Exists(root) && !IsMarker(root, Marker, ProductId)) {
            IEnumerable<string> entries = Directory.EnumerateFileSystemEntries(root).Where(p => !qa || Path.GetFileName(p) != ".sc-qa-root");
            if (entries.Any()) throw new IOException("该目录不是本安装程序管理的 SC 目录且不为空。请选择新的空目录；不会覆盖其他软件或资料。");
        }
        string exe = Path.Combine(root, "SC-Performance-Pilot.exe");
        // Opening the existing executable for writing throws IOException while another process
        // holds it, and that error becomes a user-facing message; nothing is closed by force.
        if (File.Exists(exe)) try { using (FileStream probe = new FileStream(exe, FileMode.Open, FileAccess.Write, FileShare.Read)) { } }
            catch (IOException) { throw new IOException("目标目录中的 SC 正在使用。请自行退出后重新安装；安装程序不会强制关闭它。"); }
    }
    internal static void Install(string root, bool qa, bool desktop, Action<int, string> progress) {
        root = Canonical(root); ValidateInstall(root, qa);
        using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("sc.payload")) {
            // Hash consumes the stream, so Position is reset before the zip reader opens it.
            if (Hash(payload) != Manifest.ZipSha256) throw new IOException("安装包校验失败，请重新下载。");
            payload.Position = 0;
            using (ZipArchive zip = new ZipArchive(payload, ZipArchiveMode.Read)) {
                // Directory entries end with "/" and are excluded so the count matches the
                // file-only manifest.
                ZipArchiveEntry[] entries = zip.Entries.Where(e => !e.FullName.EndsWith("/")).ToArray();
                if (entries.Length != Manifest.Files.Length) throw new IOException("安装包文件清单不一致。");
                Directory.CreateDirectory(root);
                // The marker is written before any payload file, so a run that fails partway
                // leaves a folder that ValidateInstall and Uninstall still accept.
                File.WriteAllText(Path.Combine(root, Marker), ProductId, Encoding.UTF8);
                if (qa) File.WriteAllText(Path.Combine(root, QaMarker), QaId, Encoding.UTF8);
                for (int i = 0; i < Manifest.Files.Length; i++) {
                    Item item = Manifest.Files[i]; ZipArchiveEntry e = zip.GetEntry(item.Path);
                    if (e == null || e.Length != item.Length) throw new IOException("安装文件缺失：" + item.Path);
                    string target = Destination(root, item.Path); Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Runs before the overwrite because FileMode.Create on an existing file keeps
                    // that file's old name casing.
                    if (item.Path == "SC Pro.exe") NormalizeOwnedCase(target);
                    using (Stream inp = e.Open()) using (FileStream outp = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None)) inp.CopyTo(outp);
                    // The file is re-read from disk, so the check covers what was actually
                    // written.
                    if (HashFile(target) != item.Sha256) throw new IOException("安装文件校验失败：" + item.Path);
                    // Extraction fills 0–94 percent. With 50 files, the 25th reports 25*94/50 =
                    // 47; the last step reports 100.
                    progress((i + 1) * 94 / Manifest.Files.Length, item.Path);
                }
            }
        }
        string uninstaller = Path.Combine(root, "Uninstall.exe");
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("sc.uninstaller"))
        using (FileStream o = File.Create(uninstaller)) s.CopyTo(o);
        if (HashFile(uninstaller) != Manifest.UninstallerSha256) throw new IOException("卸载程序校验失败。");
        if (!qa) {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath)) {
                k.SetValue("DisplayName", "SC Pro"); k.SetValue("DisplayVersion", Manifest.Version); k.SetValue("Publisher", "SC Pro"); k.SetValue("InstallLocation", root); k.SetValue("UninstallString", "\"" + uninstaller + "\"");
                k.SetValue("QuietUninstallString", "\"" + uninstaller + "\" --silent"); k.SetValue("DisplayIcon", Path.Combine(root, "sc-pro.ico"));
                k.SetValue("NoModify", 1, RegistryValueKind.DWord); k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Size is in KB: 3,145,728 bytes gives 3072.
                k.SetValue("EstimatedSize", (int)(Manifest.Files.Sum(f => f.Length) / 1024), RegistryValueKind.DWord);
            }
            string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SC Pro");
            Directory.CreateDirectory(menu);
            Shortcut(Path.Combine(menu, "SC Pro.lnk"), Path.Combine(root, "SC Pro.exe"), root);
            Shortcut(Path.Combine(menu, "卸载 SC Pro.lnk"), uninstaller, root);
            if (desktop) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SC Pro.lnk"), Path.Combine(root, "SC Pro.exe"), root);
        }
        progress(100, "安装完成");
    }
    /// <summary>
    /// Finds the file by case-insensitive match and renames it to the exact casing given. It skips
    /// the rename when the casing already matches or the file is a reparse point. The case-only
    /// rename goes through a unique temporary name, and if the second move fails the file is moved
    /// back and the error rethrown.
    /// </summary>
    internal static void NormalizeOwnedCase(string path) {
        string dir = Path.GetDirectoryName(path), name = Path.GetFileName(path);
        if (!File.Exists(path)) return;
        string existing = Directory.EnumerateFiles(dir, name).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
        if (existing == null || Path.GetFileName(existing) == name || (File.GetAttributes(existing) & FileAttributes.ReparsePoint) != 0) return;
        string temp = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".sc-rename");
        File.Move(existing, temp);
        try { File.Move(temp, path); } catch { File.Move(temp, existing); throw; }
    }
    /// <summary>
    /// Normalizing after saving corrects the name when an existing link with different casing was
    /// overwritten.
    /// </summary>
    internal static void Shortcut(string p, string target, string root) { WindowsShortcut.Save(p, target, root); NormalizeOwnedCase(p); }
    internal static void RemoveShortcut(string p, string root) {
        // A link is deleted only when its target resolves inside root, so links pointing elsewhere
        // stay.
        if (!File.Exists(p)) return; string target = WindowsShortcut.Target(p);
        if (!string.IsNullOrWhiteSpace(target) && Within(target, root)) File.Delete(p);
    }
    internal static void RemoveFile(string p) {
        // Retries up to 40 times, 100 ms apart (about 4 seconds), on IOException and rethrows on
        // the last try; a missing file counts as done.
        for (int i = 0; i < 40; i++) try { if (File.Exists(p)) File.Delete(p); break; } catch (IOException) { if (i == 39) throw; System.Threading.Thread.Sleep(100); }
    }
    internal static void Uninstall(string root, bool qa) {
        root = Canonical(root); ValidateRoot(root);
        if (!IsMarker(root, Marker, ProductId) || (qa && !IsMarker(root, QaMarker, QaId))) throw new IOException("未找到本安装程序的有效标记，未移除任何文件。");
        // ToArray resolves every destination before any deletion, so a bad manifest path aborts
        // with nothing removed.
        string[] files = Manifest.Files.Select(f => Destination(root, f.Path)).ToArray();
        foreach (string f in files) RemoveFile(f);
        if (!qa) {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath)) {
                string location = k == null ? null : k.GetValue("InstallLocation") as string;
                // Shortcuts are removed only when the registered location is this root, so
                // uninstalling a second copy leaves the registered copy's shortcuts in place. The
                // non-recursive menu delete quietly fails if the folder still holds other files.
                if (location != null && Same(location, root)) {
                    string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SC Pro");
                    RemoveShortcut(Path.Combine(menu, "SC Pro.lnk"), root); RemoveShortcut(Path.Combine(menu, "卸载 SC Pro.lnk"), root);
                    RemoveShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SC Pro.lnk"), root);
                    try { Directory.Delete(menu, false); } catch (IOException) { }
                }
            }
            bool match;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath)) {
                string previous = k == null ? null : k.GetValue("InstallLocation") as string;
                match = previous != null && Same(previous, root);
            }
            // The key is removed only when it points at this root; a missing key is ignored.
            if (match) Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
        }
        // Uninstaller and marker go after the payload files, so a failure above leaves the marker
        // in place and the uninstall can be run again.
        RemoveFile(Path.Combine(root, "Uninstall.exe")); RemoveFile(Path.Combine(root, Marker));
        if (qa) RemoveFile(Path.Combine(root, QaMarker));
        // Longest paths first, so child folders are tried before their parents. For root\a\b\f.dll
        // the walk tries root\a\b and then root\a, and non-empty folders are left.
        string[] dirs = files.Select(Path.GetDirectoryName).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(d => d.Length).ToArray();
        foreach (string d in dirs) {
            if (Same(d, root)) continue;
            for (string x = d; Within(x, root) && !Same(x, root); x = Path.GetDirectoryName(x)) try { Directory.Delete(x, false); } catch (IOException) { }
        }
        // The root is removed only if nothing else remains in it.
        try { Directory.Delete(root, false); } catch (IOException) { }
    }
    internal static void StartApp(string root) { Process.Start(new ProcessStartInfo(Path.Combine(root, "SC Pro.exe")) { WorkingDirectory = root, UseShellExecute = true }); }
}
