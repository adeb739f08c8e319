/*
 * Removes an SC Pro installation in two stages. When it is started with no folder argument, it
 * asks for confirmation unless --silent is given, then relaunches a temporary copy of itself with
 * its own directory added as the folder. That copy calls Package.Uninstall. It returns 0 on
 * success or handoff and 1 on cancel or error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

internal static class Uninstaller {
    [STAThread]
    private static int Main(string[] args) {
        bool silent = args.Contains("--silent"), qa = args.Contains("--qa");
        string root = args.FirstOrDefault(a => !a.StartsWith("--")), self = Assembly.GetExecutingAssembly().Location;
        try {
            if (root == null) {
                if (!silent && MessageBox.Show("确定要卸载 SC Pro 吗？", "SC Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 1;
                // Running from a temp copy lets the installed executable be deleted with its
                // folder, since Windows locks a running executable file.
                string copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(self, copy);
                // The quoted directory comes after the original flags, so in the copy it is the
                // first argument not starting with "--" and becomes root.
                Process.Start(new ProcessStartInfo(copy, string.Join(" ", args.Concat(new[] { "\"" + Path.GetDirectoryName(self) + "\"" }))) { UseShellExecute = false });
                return 0;
            }
            Package.Uninstall(root, qa);
            if (!silent) MessageBox.Show("SC Pro 已卸载。", "SC Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex) {
            if (!silent) MessageBox.Show(ex.Message, "SC Pro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
