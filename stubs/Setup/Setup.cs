// Stand-in for a vendor's installer: the real ones are Windows programs that no mirror here serves.
// Copied under an installer's file name, it prints one line naming its own file and exits with SETUP_EXIT_CODE (0 when unset).
using System;
using System.IO;

class Setup
{
    static int Main()
    {
        Console.WriteLine($"[setup] {Path.GetFileName(Environment.GetCommandLineArgs()[0])} done");
        return int.Parse(Environment.GetEnvironmentVariable("SETUP_EXIT_CODE") ?? "0");
    }
}
