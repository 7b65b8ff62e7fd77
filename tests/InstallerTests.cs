/*
 * Runs the built installer as a child process under mono, feeding it typed commands on standard
 * input and checking what it prints. Each run gets a fresh temporary working folder, and tests
 * that install point the installer at a loopback HTTP server through INSTALLER_MIRROR. The served
 * installers are the Setup program's bytes, which print their own file name and exit with
 * SETUP_EXIT_CODE, so tests see which file ran and can force a failing exit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Drives the built installer under mono as a user would: typed lines in, its screen out.
public class InstallerTests
{
    /// <summary>
    /// Climbs four folders from the test binaries' folder to the folder holding src and stubs.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string[] Names = { "Visual Studio Code", "Chrome", "Python 3.12.1", "OBS Studio", "Discord", "Greenshot", "UltraViewer", "VLC", "Winrar" };
    /// <summary>
    /// Every mirror serves these same bytes under whatever installer file name a test gives.
    /// </summary>
    static readonly byte[] Setup = File.ReadAllBytes(Path.Combine(Root, "stubs/Setup/bin/Debug/net48/Setup.exe"));

    static (string Output, string Folder) Run(string typed, string mirror = null, string setupExitCode = null)
    {
        // The installer's working folder, so downloaded files land here where tests can look for
        // them.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var psi = new ProcessStartInfo("mono", Path.Combine(Root, "src/bin/Debug/net48/AdvancedInstaller.exe"))
        {
            WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        if (mirror != null) psi.Environment["INSTALLER_MIRROR"] = mirror;
        if (setupExitCode != null) psi.Environment["SETUP_EXIT_CODE"] = setupExitCode;
        using var process = Process.Start(psi);
        // Reading starts before any input is written, so the child does not block on a full output
        // pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        // The appended exit ends every session after the typed lines, and closing input gives the
        // installer end of stream if it reads further.
        process.StandardInput.Write(typed + "exit\n");
        process.StandardInput.Close();
        // A run still going after two minutes is killed and fails the test.
        if (!process.WaitForExit(120_000)) { process.Kill(); Assert.Fail("the installer hung"); }
        // Failed installs are reported on screen; the process itself must still end with code 0.
        Assert.Equal(0, process.ExitCode);
        return (output.Result, folder);
    }

    // A loopback mirror serving the given files by name, 404 for any other.
    static string Mirror(params (string Name, byte[] Body)[] files)
    {
        // Port 0 makes the system choose a free loopback port, which is read, released and then
        // used for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // Compares the whole path, e.g. "/vlc-3.0.21-win64.exe"; with no match
                // FirstOrDefault returns the default tuple, whose Body is null.
                var file = files.FirstOrDefault(f => "/" + f.Name == context.Request.Url.LocalPath);
                if (file.Body == null) context.Response.StatusCode = 404;
                else context.Response.OutputStream.Write(file.Body);
                context.Response.Close();
            }
        });
        return url;
    }

    /// <summary>
    /// Splitting "a-b-a" on "a" gives three parts, so two matches.
    /// </summary>
    static int Count(string output, string text) => output.Split(text).Length - 1;

    [Fact]
    public void StartAndHelpShowTheCommands()
    {
        var output = Run("help\n").Output;
        // Two copies: the help printed at startup and the one printed by the help command.
        Assert.Equal(2, Count(output, " install-all - Install all available software"));
    }

    [Fact]
    public void ListShowsAllSoftware()
    {
        var output = Run("list\n").Output;
        Assert.All(Names, name => Assert.Contains($" - {name}\n", output));
    }

    [Fact]
    public void UnknownCommandIsRefused()
    {
        Assert.Contains("Invalid command. Type 'help' for available commands.", Run("lst\n").Output);
    }

    [Fact]
    public void ExitSaysGoodbye()
    {
        Assert.Contains("Exiting installer... Goodbye!", Run("").Output);
    }

    [Fact]
    public void InstallDownloadsAndRunsTheInstaller()
    {
        var (output, folder) = Run("install\nVLC\n", Mirror(("vlc-3.0.21-win64.exe", Setup)));
        Assert.Contains("[setup] vlc-3.0.21-win64.exe done", output);
        Assert.Contains("VLC installed successfully!", output);
        Assert.True(File.Exists(Path.Combine(folder, "vlc-3.0.21-win64.exe")));
    }

    [Fact]
    public void InstallReportsErrors()
    {
        var mirror = Mirror(("Discord.exe", "not a program"u8.ToArray()), ("ChromeSetup.exe", Setup));
        // Notepad and the empty name each give "not found" plus the list; VLC gets a 404;
        // Discord's text body fails to start; Chrome runs but exits 1.
        var output = Run("install\nNotepad\ninstall\n\ninstall\nVLC\ninstall\nDiscord\ninstall\nChrome\n", mirror, "1").Output;
        Assert.Equal(2, Count(output, "Software not found in repository!"));
        Assert.Equal(2, Count(output, "Available Software:"));
        Assert.Contains("Error: Response status code does not indicate success: 404", output);
        Assert.Matches(@"Installation error: .+\s+Error: ", output);
        Assert.Contains("[setup] ChromeSetup.exe done", output);
        Assert.Contains("Error: Installer exited with code 1.", output);
        Assert.DoesNotContain("installed successfully", output);
    }

    [Fact]
    public void InstallAllGoesOnPastFailures()
    {
        // Only VLC and Discord are served, so the other seven fail while the loop still reaches
        // its closing message.
        var output = Run("install-all\n", Mirror(("vlc-3.0.21-win64.exe", Setup), ("Discord.exe", Setup))).Output;
        Assert.Contains("VLC installed successfully!", output);
        Assert.Contains("Discord installed successfully!", output);
        Assert.All(Names.Except(new[] { "VLC", "Discord" }), name => Assert.Contains($"Failed to install {name}: ", output));
        Assert.Contains("All software installations completed!", output);
    }
}
