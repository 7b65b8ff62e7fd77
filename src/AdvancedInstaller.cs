/*
 * An interactive console installer that reads commands in a loop, downloads installer executables
 * from a fixed name-to-URL table and launches each one with elevation. Both the single and the
 * bulk install paths go through DownloadFile and then InstallSoftware, and failures come back as
 * exceptions that the callers report without ending the loop. All text output goes through
 * TypeWrite, which prints one character at a time with a delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;

class AdvancedInstaller
{
    /// <summary>
    /// One shared client is reused for every download rather than created per request.
    /// </summary>
    private static readonly HttpClient client = new HttpClient();
    /// <summary>
    /// Keys are matched case-insensitively, so typing "vlc" finds "VLC". The install-all and list
    /// commands both walk this same table.
    /// </summary>
    private static readonly Dictionary<string, string> softwareList = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "Visual Studio Code", "https://update.code.visualstudio.com/latest/win32-x64-user/stable" },
        { "Chrome", "https://dl.google.com/tag/s/appguid={8A69D345-D564-463C-AFF1-A69D9E530F96}&iid={10E38027-6196-F064-8BDB-166C93BCA2E7}&lang=en&browser=4&usagestats=1&appname=Google%20Chrome&needsadmin=prefers&ap=x64-statsdef_1&installdataindex=empty/update2/installers/ChromeSetup.exe" },
        { "Python 3.12.1", "https://www.python.org/ftp/python/3.12.1/python-3.12.1-amd64.exe" },
        { "OBS Studio", "https://cdn-fastly.obsproject.com/downloads/OBS-Studio-30.0.2-Full-Installer-x64.exe" },
        { "Discord", "https://discord.com/api/download?platform=wins" },
        { "Greenshot", "https://github.com/greenshot/greenshot/releases/download/Greenshot-1.2.10.6/Greenshot-INSTALLER-1.2.10.6-RELEASE.exe" },
        { "UltraViewer", "https://mirror.example/software/UltraViewer_setup_6.6.113_en.exe" },
        { "VLC", "https://get.videolan.org/vlc/3.0.21/win64/vlc-3.0.21-win64.exe" },
        { "Winrar", "https://www.win-rar.com/fileadmin/winrar-versions/winrar/winrar-x64-711.exe" }
    };

    /// <summary>
    /// Writes the prompt prefix with a millisecond timestamp and then resets the colour, so the
    /// user's typed command shows in the default colour.
    /// </summary>
    private static void DrawPrompt()
    {
        Console.Write("\n> ECHO [");
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.Write(DateTime.Now.ToString("HH:mm:ss.fff"));
        Console.ForegroundColor = ConsoleColor.Green;
        Console.Write("] ");
        Console.ResetColor();
    }

    static async Task Main(string[] args)
    {
        Console.Title = "ECHO Software Installer";
        // Setting the buffer size is only supported on Windows, so the call is guarded. Making the
        // buffer match the window removes the scrollback.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            Console.SetBufferSize(Console.WindowWidth, Console.WindowHeight);
        Console.WriteLine("\r\n█▀▀\u2003█▀▀\u2003█░█\u2003█▀█\u2003 \u2003█\u2003█▄░█\u2003█▀\u2003▀█▀\u2003▄▀█\u2003█░░\u2003█░░\u2003█▀▀\u2003█▀█\r\n██▄\u2003█▄▄\u2003█▀█\u2003█▄█\u2003 \u2003█\u2003█░▀█\u2003▄█\u2003░█░\u2003█▀█\u2003█▄▄\u2003█▄▄\u2003██▄\u2003█▀▄\r\n");
        TypeWrite("Welcome to ECHO Software Installer!\n", 30);
        ShowHelp();

        while (true)
        {
            DrawPrompt();

            // ReadLine returns null when input ends, for example on a closed or redirected stdin.
            // That case is routed to exit below, so the loop cannot spin forever. Commands are
            // compared case-sensitively, unlike software names.
            var command = Console.ReadLine()?.Trim();
            
            switch (command)
            {
                case "install":
                    await HandleInstall();
                    break;
                case "install-all":
                    await InstallAllSoftware();
                    break;
                case "list":
                    ShowSoftwareList();
                    break;
                case "help":
                    ShowHelp();
                    break;
                case null:
                case "exit":
                    TypeWrite("Exiting installer... Goodbye!", 30);
                    return;
                default:
                    TypeWrite("Invalid command. Type 'help' for available commands.", 30);
                    break;
            }
        }
    }

    static async Task HandleInstall()
    {
        TypeWrite("Enter software name: ", 30);
        var name = Console.ReadLine()?.Trim();

        // A null name means input ended, and the method returns silently. An empty name falls
        // through to "not found".
        if (name != null)
        {
            if (softwareList.TryGetValue(name, out var url))
            {
                try
                {
                    TypeWrite($"\nStarting installation of {name}...", 30);
                    var fileName = await DownloadFile(url, name);
                    InstallSoftware(fileName);
                    TypeWrite($"{name} installed successfully!", 30);
                }
                catch (Exception ex)
                {
                    TypeWrite($"\nError: {ex.Message}", 30);
                }
            }
            else
            {
                TypeWrite("\nSoftware not found in repository!", 30);
                ShowSoftwareList();
            }
        }
    }

    /// <summary>
    /// Each item's failure is caught inside the loop, so one failed download or installer does not
    /// stop the rest. The closing message prints even when some installs failed.
    /// </summary>
    static async Task InstallAllSoftware()
    {
        TypeWrite("\nStarting full software installation...", 30);
        foreach (var software in softwareList)
        {
            var name = software.Key;
            var url = software.Value;
            try
            {
                TypeWrite($"\nInstalling {name}...", 30);
                var fileName = await DownloadFile(url, name);
                InstallSoftware(fileName);
                TypeWrite($"{name} installed successfully!", 30);
            }
            catch (Exception ex)
            {
                TypeWrite($"\nFailed to install {name}: {ex.Message}", 30);
            }
        }
        TypeWrite("\nAll software installations completed!", 30);
    }

    /// <summary>
    /// Returns the local file name that was written, which InstallSoftware then runs.
    /// </summary>
    static async Task<string> DownloadFile(string url, string softwareName)
    {
        var uri = new Uri(url);
        var urlFileName = Path.GetFileName(uri.LocalPath);
        // Uses the URL's last path segment if it has an extension. Otherwise it falls back to the
        // table name plus ".exe". For example, the VLC URL gives "vlc-3.0.21-win64.exe", while the
        // Discord path ends in "download" and gives "Discord.exe".
        var fileName = !string.IsNullOrEmpty(Path.GetExtension(urlFileName)) ? urlFileName : $"{softwareName}.exe";
        
        var mirror = Environment.GetEnvironmentVariable("INSTALLER_MIRROR");
        // When the INSTALLER_MIRROR variable is set, the table URL is replaced by the mirror
        // value, a slash and the derived file name. That file name must therefore exist on the
        // mirror.
        if (!string.IsNullOrEmpty(mirror)) url = $"{mirror}/{fileName}";
        TypeWrite($"Downloading {fileName}...", 30);
        
        // ResponseHeadersRead lets the body stream straight to disk instead of buffering the whole
        // installer in memory. A non-success status throws before any file is created.
        using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
            response.EnsureSuccessStatusCode();
            // The file goes to the current working directory, and any existing file with the same
            // name is overwritten.
            using (var fs = File.Create(fileName)) {
                await response.Content.CopyToAsync(fs);
            }
        }
        return fileName;
    }

    static void InstallSoftware(string fileName)
    {
        try
        {
            // The "runas" verb needs UseShellExecute to be true, and it asks Windows for
            // administrator elevation.
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                UseShellExecute = true,
                Verb = "runas"
            };

            using (var process = Process.Start(psi))
            {
                // Blocks until the installer finishes, so installs run strictly one after another.
                process?.WaitForExit();
                // A nonzero exit code is turned into an exception so that callers count the
                // install as failed.
                if (process != null && process.ExitCode != 0)
                    throw new Exception($"Installer exited with code {process.ExitCode}.");
            }
        }
        catch (Exception ex)
        {
            TypeWrite($"Installation error: {ex.Message}", 30);
            // The error is printed here and then rethrown, so the caller also reports it and skips
            // its success message.
            throw;
        }
    }

    static void ShowSoftwareList()
    {
        TypeWrite("\nAvailable Software:", 30);
        foreach (var name in softwareList.Keys)
        {
            TypeWrite($" - {name}", 20);
        }
    }

    static void ShowHelp()
    {
        TypeWrite("\nAvailable Commands:", 30);
        TypeWrite(" install     - Install single software", 20);
        TypeWrite(" install-all - Install all available software", 20);
        TypeWrite(" list        - Show software list", 20);
        TypeWrite(" help        - Show this message", 20);
        TypeWrite(" exit        - Quit the program", 20);
    }

    /// <summary>
    /// Sleeps delay milliseconds after every character, which blocks the calling thread. A
    /// 40-character line at 30 ms takes about 1.2 seconds.
    /// </summary>
    static void TypeWrite(string text, int delay)
    {
        var originalColor = Console.ForegroundColor;
        Console.ForegroundColor = ConsoleColor.Cyan;
        
        foreach (var ch in text)
        {
            Console.Write(ch);
            System.Threading.Thread.Sleep(delay);
        }
        
        Console.WriteLine();
        // Restores whatever colour was active before, so that callers' own colour settings
        // survive.
        Console.ForegroundColor = originalColor;
    }
}
