/*
 * Shows a small fixed-size installer window in which the user picks a target folder, which
 * defaults to Programs\SC Pro under local application data, and chooses whether to add a desktop
 * shortcut. It then runs Package.Install on a worker thread. Progress callbacks arrive off the UI
 * thread and are passed back to it through BeginInvoke, which updates the bar and the status
 * label. On failure the error is shown and both buttons are enabled again so the user can retry.
 * On success the user may start the app before the window closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class Setup {
    [STAThread]
    private static void Main(string[] args) {
        // The --qa flag is only passed on to Package.Install; the window itself looks the same
        // with it.
        bool qa = args.Contains("--qa");
        Application.EnableVisualStyles();
        Form form = new Form { Text = "SC Pro 安装", ClientSize = new System.Drawing.Size(460, 170), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen };
        TextBox folder = new TextBox { Left = 12, Top = 14, Width = 344, Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SC Pro") };
        Button browse = new Button { Left = 364, Top = 12, Width = 84, Text = "浏览…" }, install = new Button { Left = 364, Top = 130, Width = 84, Text = "安装" };
        CheckBox desktop = new CheckBox { Left = 12, Top = 46, Width = 340, Text = "创建桌面快捷方式", Checked = true };
        ProgressBar bar = new ProgressBar { Left = 12, Top = 78, Width = 436 };
        Label status = new Label { Left = 12, Top = 108, Width = 436 };
        browse.Click += (s, e) => { using (FolderBrowserDialog d = new FolderBrowserDialog { SelectedPath = folder.Text }) if (d.ShowDialog(form) == DialogResult.OK) folder.Text = d.SelectedPath; };
        install.Click += async (s, e) => {
            // Both values are read here on the UI thread, because the worker lambda below must not
            // touch the controls.
            string root = folder.Text; bool link = desktop.Checked;
            // Disabling both buttons stops a second install, or a change of folder, while the
            // worker runs.
            install.Enabled = browse.Enabled = false;
            // BeginInvoke queues the update without blocking, so the worker never waits on the UI
            // thread.
            try { await Task.Run(() => Package.Install(root, qa, link, (p, t) => form.BeginInvoke((Action)(() => { bar.Value = p; status.Text = t; })))); }
            catch (Exception ex) { MessageBox.Show(form, ex.Message, "SC Pro", MessageBoxButtons.OK, MessageBoxIcon.Error); install.Enabled = browse.Enabled = true; return; }
            if (MessageBox.Show(form, "SC Pro 已安装。现在启动吗？", "SC Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) Package.StartApp(Package.Canonical(root));
            form.Close();
        };
        form.Controls.AddRange(new Control[] { folder, browse, desktop, bar, status, install });
        Application.Run(form);
    }
}
