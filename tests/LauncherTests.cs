/*
 * Checks that SC Pro.exe starts the pilot from the pilot's own folder. Both executables are copied
 * to a fresh temp folder, and the launcher is run with the temp root as its working directory. Its
 * redirected output must name the copy folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void StartsPilotFromItsOwnFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (string exe in new[] { "SC Pro.exe", "SC-Performance-Pilot.exe" }) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), Path.Combine(dir, exe));
        var info = new ProcessStartInfo(Path.Combine(dir, "SC Pro.exe")) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.GetTempPath() };
        using (Process p = Process.Start(info))
        {
            // Reading the output to the end before WaitForExit keeps a full pipe buffer from
            // deadlocking the two processes.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            Assert.Contains("SC-Performance-Pilot (stand-in) started in " + dir, output);
        }
        Directory.Delete(dir, true);
    }
}
