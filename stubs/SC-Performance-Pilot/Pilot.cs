// Stand-in for SC Performance Pilot, the separate application that SC Pro.exe starts; it only reports where it was started.
using System;

internal static class Pilot
{
    private static int Main()
    {
        Console.WriteLine("SC-Performance-Pilot (stand-in) started in " + Environment.CurrentDirectory);
        return 0;
    }
}
