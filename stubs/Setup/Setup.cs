// Stand-in for a vendor's installer: the real ones are Windows programs that no mirror here serves.
// Copied under an installer's file name, it prints one line naming its own file and exits 0.
using System;
using System.IO;

class Setup
{
    static void Main()
    {
        Console.WriteLine($"[setup] {Path.GetFileName(Environment.GetCommandLineArgs()[0])} done");
    }
}
