/*
 * Starts an executable found beside the launcher and returns 0 without waiting for it; any
 * exception while starting is shown in a dialog and returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class BrandedLauncher
{
    [STAThread]
    private static int Main()
    {
        try
        {
            // The launcher's own folder, which does not depend on the caller's current directory.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            var pilot = Path.Combine(root, "SC-Performance-Pilot.exe");
            var info = new ProcessStartInfo(pilot);
            info.WorkingDirectory = root;
            // The path is started directly as a program rather than through the shell.
            info.UseShellExecute = false;
            Process.Start(info);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("启动失败：" + ex.Message, "SC Pro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
