/*
 * Exercises Package end to end against real temp folders, the per-user registry, and the real
 * desktop and Start menu Programs folders. The tests cover a QA install followed by a silent
 * uninstall, a normal install with registration and shortcuts, and the checks that refuse unsafe
 * roots, relative paths and shortcuts that point elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class PackageTests
{
    /// <summary>
    /// Returns a unique path under the temp folder without creating it, so each test decides
    /// whether the folder exists.
    /// </summary>
    private static string NewFolder() { return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); }

    [Fact]
    public void QaInstallThenInstalledUninstallerLeavesOnlyTheQaRoot()
    {
        string root = NewFolder();
        Directory.CreateDirectory(root);
        // The test writes this marker with Package.QaId before installing; it is the one entry
        // expected to remain after the uninstall.
        File.WriteAllText(Path.Combine(root, ".sc-qa-root"), Package.QaId);
        var steps = new List<Tuple<int, string>>();
        Package.Install(root, true, false, (p, t) => steps.Add(Tuple.Create(p, t)));
        Assert.Equal(Tuple.Create(100, "安装完成"), steps.Last());
        foreach (Item item in Package.Manifest.Files) Assert.Equal(item.Sha256, Package.HashFile(Path.Combine(root, item.Path)));
        Assert.True(Package.IsMarker(root, Package.Marker, Package.ProductId) && Package.IsMarker(root, Package.QaMarker, Package.QaId) && File.Exists(Path.Combine(root, "Uninstall.exe")));
        // Uninstall.exe hands off to a temp copy and exits at once, so WaitForExit returns before
        // removal ends. The loop below polls up to 100 times at 100 ms, about 10 s, until only one
        // entry is left.
        Process.Start(new ProcessStartInfo(Path.Combine(root, "Uninstall.exe"), "--silent --qa") { UseShellExecute = false }).WaitForExit();
        for (int i = 0; i < 100 && Directory.GetFileSystemEntries(root).Length > 1; i++) Thread.Sleep(100);
        Assert.Equal(new[] { Path.Combine(root, ".sc-qa-root") }, Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void InstallRegistersAndLinksThenUninstallRemovesAll()
    {
        string root = NewFolder(), desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SC Pro");
        // Ensures the desktop folder exists, since the install is asked to put a desktop shortcut
        // there; the call does nothing if it is already present.
        Directory.CreateDirectory(desktop);
        Package.Install(root, false, true, (p, t) => { });
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Package.RegPath)) Assert.Equal(root, k.GetValue("InstallLocation"));
        string[] links = { Path.Combine(menu, "SC Pro.lnk"), Path.Combine(menu, "卸载 SC Pro.lnk"), Path.Combine(desktop, "SC Pro.lnk") };
        // Each of the three shortcuts, two in the Start menu and one on the desktop, is read back
        // with Target and must satisfy Package.Within for root.
        Assert.All(links, l => Assert.True(Package.Within(WindowsShortcut.Target(l), root)));
        Package.Uninstall(root, false);
        Assert.False(Directory.Exists(root));
        Assert.All(links, l => Assert.False(File.Exists(l)));
        // OpenSubKey returns null for a missing key, so this confirms the registration was
        // deleted.
        Assert.Null(Registry.CurrentUser.OpenSubKey(Package.RegPath));
    }

    [Fact]
    public void RefusesFoldersPathsAndLinksThatAreNotItsOwn()
    {
        string root = NewFolder(), app = Path.Combine(root, "SC Pro.exe"), lnk = Path.Combine(root, "other.lnk");
        Directory.CreateDirectory(root);
        File.WriteAllText(app, "");
        // A drive root, the user profile and a folder under the roaming application data folder
        // must each be refused as an install root.
        Assert.Throws<IOException>(() => Package.ValidateRoot(Path.GetPathRoot(root)));
        Assert.Throws<IOException>(() => Package.ValidateRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        Assert.Throws<IOException>(() => Package.ValidateRoot(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Signal", "x")));
        // root already holds a stray SC Pro.exe. A normal install must refuse it, and a QA install
        // must refuse a folder that was never created.
        Assert.Throws<IOException>(() => Package.ValidateInstall(root, false));
        Assert.Throws<IOException>(() => Package.ValidateInstall(NewFolder(), true));
        // Parent steps, dot segments and absolute paths must all be refused as destinations inside
        // root.
        foreach (string bad in new[] { "../x", "a/./b", Path.Combine(root, "x") }) Assert.Throws<IOException>(() => Package.Destination(root, bad));
        // Uninstalling a folder that was never installed must throw and leave the existing file in
        // place.
        Assert.Throws<IOException>(() => Package.Uninstall(root, false));
        Assert.True(File.Exists(app));
        // A shortcut whose target lies outside root must be left in place by RemoveShortcut.
        WindowsShortcut.Save(lnk, Path.Combine(Path.GetTempPath(), "other.exe"), root);
        Package.RemoveShortcut(lnk, root);
        Assert.True(File.Exists(lnk));
        Directory.Delete(root, true);
    }
}
