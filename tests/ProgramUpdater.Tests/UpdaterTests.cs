/*
 * Builds the updater and two versions of App.exe once, installs them in a fresh temporary folder
 * for each test, and runs ProgramUpdater.exe under mono. The release is served over HTTP by
 * stubs/release-server on a free local port, or read from a file URI. Each test checks the
 * installed files, the started.log that App writes when launched, and the updater's log files. The
 * builds fixture must finish before any install, and Install or Serve must run before Run.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ProgramUpdater.Tests;

/// <summary>Builds ProgramUpdater.exe and stubs/App at 1.0.0 and 2.0.0 once for the class.</summary>
public sealed class Builds
{
    /// <summary>
    /// Root is the repository root; the other three are paths to the built executables.
    /// </summary>
    public readonly string Root, Updater, App1, App2;

    public Builds()
    {
        Root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(Root, "stubs", "release-server"))) Root = Path.GetDirectoryName(Root)!;
        string output = Directory.CreateTempSubdirectory("updater-builds").FullName;
        // Each build goes to its own folder because both App builds produce an App.exe.
        Updater = Build("src/ProgramUpdater.csproj", "-c Release", Path.Combine(output, "updater"), "ProgramUpdater.exe");
        App1 = Build("stubs/App/App.csproj", "-p:Version=1.0.0", Path.Combine(output, "app1"), "App.exe");
        App2 = Build("stubs/App/App.csproj", "-p:Version=2.0.0", Path.Combine(output, "app2"), "App.exe");
    }

    string Build(string project, string options, string output, string exe)
    {
        // Runs dotnet build and fails the fixture on a non-zero exit code; returns the
        // executable's expected path in the output folder.
        using var build = Process.Start("dotnet", $"build {Path.Combine(Root, project)} {options} -o {output}")!;
        build.WaitForExit();
        Assert.Equal(0, build.ExitCode);
        return Path.Combine(output, exe);
    }
}

public class UpdaterTests(Builds builds) : IClassFixture<Builds>
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own install folder.
    /// </summary>
    readonly string dir = Folder();

    static string Folder() => Directory.CreateTempSubdirectory("updater-test").FullName;

    static int FreePort()
    {
        // Port 0 lets the OS pick an unused port, which is released again for the server or a
        // failed download to use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    void Install(string app, params (string Key, string Value)[] settings)
    {
        File.Copy(builds.Updater, Path.Combine(dir, "ProgramUpdater.exe"));
        File.Copy(app, Path.Combine(dir, "App.exe"));
        // Marks the installed config so tests can tell whether the release's App.exe.config was
        // copied over it.
        File.WriteAllText(Path.Combine(dir, "App.exe.config"), "installed");
        File.WriteAllText(Path.Combine(dir, "ProgramUpdater.exe.config"), "<configuration><appSettings>"
            + string.Concat(settings.Select(s => $"<add key=\"{s.Key}\" value=\"{s.Value}\" />")) + "</appSettings></configuration>");
    }

    /// <summary>
    /// Supplies all four settings the updater reads.
    /// </summary>
    void Install(string app, string releaseUrl) =>
        Install(app, ("ProgramName", "App"), ("LogsPath", dir), ("ProjectName", "Proj"), ("ReleaseUrl", releaseUrl));

    /// <summary>Serves a release holding the given App.exe through stubs/release-server and installs the program against it.</summary>
    Process Serve(string app, string installed)
    {
        int port = FreePort();
        Install(installed, $"http://127.0.0.1:{port}/owner/Proj/zip/refs/heads/main");
        // The release holds App.exe, a different App.exe.config, an OtherUpdater.txt and a
        // readme.txt; the tests check which of these reach the install folder.
        string release = Folder();
        File.Copy(app, Path.Combine(release, "App.exe"));
        File.WriteAllText(Path.Combine(release, "App.exe.config"), "released");
        File.WriteAllText(Path.Combine(release, "OtherUpdater.txt"), "updater");
        File.WriteAllText(Path.Combine(release, "readme.txt"), "readme");
        var server = Process.Start(Path.Combine(builds.Root, "stubs", "release-server"), $"{release} owner/Proj {port}");
        // Polls until the server accepts a connection; the filter stops catching at i = 100, so
        // after about ten seconds the SocketException escapes and the test fails.
        for (int i = 0; ; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); return server; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }
    }

    int Run()
    {
        var start = new ProcessStartInfo("mono", "ProgramUpdater.exe") { WorkingDirectory = dir };
        // Tells mono to ignore case and path separator differences in file names.
        start.Environment["MONO_IOMAP"] = "all";
        using var updater = Process.Start(start)!;
        // Fails the test if the updater has not exited within 60 seconds.
        Assert.True(updater.WaitForExit(60000));
        return updater.ExitCode;
    }

    /// <summary>
    /// Joins every log file whose name starts with the given prefix, whatever follows the
    /// underscore.
    /// </summary>
    string Log(string name) => string.Concat(Directory.GetFiles(Path.Combine(dir, "Logs"), name + "_*.log").Select(File.ReadAllText));

    string Installed(string name) => Path.Combine(dir, name);

    [Fact]
    public void Update_KillsProgramCopiesFilesAndStartsNewVersion()
    {
        using var server = Serve(builds.App2, builds.App1);
        string sleeper = Folder();
        // A copy of sleep named App stands in for the running program, which the updater is
        // expected to end.
        File.Copy("/bin/sleep", Path.Combine(sleeper, "App"));
        using var running = Process.Start(Path.Combine(sleeper, "App"), "60");

        Run();
        server.Kill();

        Assert.True(running.WaitForExit(5000));
        Assert.Equal(File.ReadAllBytes(builds.App2), File.ReadAllBytes(Installed("App.exe")));
        Assert.Equal("readme", File.ReadAllText(Installed("readme.txt")));
        // The installed config keeps its own content instead of the released one.
        Assert.Equal("installed", File.ReadAllText(Installed("App.exe.config")));
        Assert.False(File.Exists(Installed("OtherUpdater.txt")));
        Assert.False(Directory.Exists(Installed("update")));
        // Waits up to about ten seconds for the new App to start and write its file version.
        for (int i = 0; i < 100 && !File.Exists(Installed("started.log")); i++) Thread.Sleep(100);
        // Version 2.0.0 gives the file version 2.0.0.0.
        Assert.Equal("2.0.0.0", File.ReadAllText(Installed("started.log")).Trim());
        string log = Log("Updater-Log");
        Assert.Contains("Перезаписываю файл: App.exe", log);
        Assert.Contains("END", log);
    }

    [Fact]
    public void SameVersion_CopiesAndStartsNothing()
    {
        using var server = Serve(builds.App1, builds.App1);

        Run();
        server.Kill();

        Assert.Contains("Обновление не требуется", Log("Updater-Log"));
        Assert.Equal(File.ReadAllBytes(builds.App1), File.ReadAllBytes(Installed("App.exe")));
        Assert.False(File.Exists(Installed("readme.txt")));
        Assert.False(File.Exists(Installed("started.log")));
        Assert.False(Directory.Exists(Installed("update")));
    }

    [Fact]
    public void MissingSettings_AreWrittenAndFailedDownloadStopsTheRun()
    {
        Directory.CreateDirectory(Installed("update"));
        File.WriteAllText(Installed(Path.Combine("update", "stale.txt")), "stale");
        // Leaves out ProgramName and ProjectName, and points the download at a port with no
        // server.
        Install(builds.App1, ("LogsPath", dir), ("ReleaseUrl", $"http://127.0.0.1:{FreePort()}/owner/Proj/zip/refs/heads/main"));

        Run();

        string config = File.ReadAllText(Installed("ProgramUpdater.exe.config"));
        Assert.Contains("<add key=\"ProgramName\" value=\"NameOfProgram\" />", config);
        Assert.Contains("<add key=\"ProjectName\"", config);
        Assert.Contains("Ошибка при скачивании архива", Log("Updater-Erorr-Log"));
        Assert.True(Directory.Exists(Installed("update")));
        // The update folder exists but its old content is gone, so it is cleared before the
        // download.
        Assert.False(File.Exists(Installed(Path.Combine("update", "stale.txt"))));
    }

    [Fact]
    public void UnwritableLogs_StopTheRunWithoutACrash()
    {
        Install(builds.App1, $"http://127.0.0.1:{FreePort()}/owner/Proj/zip/refs/heads/main");
        // A file where the Logs folder would be created keeps the updater from writing logs.
        File.WriteAllText(Installed("Logs"), "a file where the Logs folder goes");

        Assert.Equal(0, Run());
    }

    [Fact]
    public void ReleaseThatIsNoZip_IsLoggedAndChangesNothing()
    {
        string notZip = Path.Combine(Folder(), "main");
        File.WriteAllText(notZip, "no zip");
        // A file URI ending in main serves plain text instead of a zip archive.
        Install(builds.App1, new Uri(notZip).AbsoluteUri);

        Run();

        Assert.Contains("Ошибка при распаковывании архива", Log("Updater-Erorr-Log"));
        Assert.Equal(File.ReadAllBytes(builds.App1), File.ReadAllBytes(Installed("App.exe")));
    }
}
