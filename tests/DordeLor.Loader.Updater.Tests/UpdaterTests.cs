using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace DordeLor.Loader.Updater.Tests;

// One class, so the tests that set the process-wide DORDELOR_LOADER_DATA_ROOT never run in parallel.
public sealed class UpdaterTests : IDisposable
{
    // The new loader: a script that shows it was started by the file it writes in its working directory.
    private static readonly byte[] Payload = Encoding.ASCII.GetBytes("#!/bin/sh\necho started > restarted.txt\n");
    private readonly string root = Directory.CreateTempSubdirectory("updater-tests-").FullName;
    private readonly string updates;
    private readonly string target;

    public UpdaterTests()
    {
        Environment.SetEnvironmentVariable("DORDELOR_LOADER_DATA_ROOT", Path.Combine(root, "data"));
        updates = Path.Combine(root, "data", "Updates");
        target = MakeInstallation(Path.Combine(root, "app"));
    }

    public void Dispose() => Directory.Delete(root, recursive: true);

    private static string MakeInstallation(string directory)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "DordeLor.Loader.exe"), "old loader");
        File.WriteAllText(Path.Combine(directory, "DordeLorPlugin.dll"), "plugin");
        return directory;
    }

    private static void AssertUntouched(string directory)
    {
        Assert.Equal("old loader", File.ReadAllText(Path.Combine(directory, "DordeLor.Loader.exe")));
        Assert.Equal("plugin", File.ReadAllText(Path.Combine(directory, "DordeLorPlugin.dll")));
    }

    /// <summary>Stages the payload and its manifest, and returns the updater's command line.</summary>
    private string[] Stage(string? cache = null, string folder = "1.2.0", int manifestVersion = 2, string platform = "windows-x64", long? size = null, string? sha256 = null)
    {
        var staging = Directory.CreateDirectory(Path.Combine(cache ?? updates, folder)).FullName;
        var package = Path.Combine(staging, "DordeLor.Loader.exe");
        File.WriteAllBytes(package, Payload);
        File.SetUnixFileMode(package, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var manifest = Path.Combine(staging, "manifest.json");
        File.WriteAllText(manifest, $$"""
            {"manifestVersion": {{manifestVersion}}, "version": "1.2.0", "packages": [{"platform": "{{platform}}",
             "fileName": "DordeLor.Loader.exe", "size": {{size ?? Payload.Length}}, "sha256": "{{sha256 ?? Convert.ToHexString(SHA256.HashData(Payload))}}"}]}
            """);
        return ["--apply-update", "--package", package, "--manifest", manifest, "--target", target, "--wait-pid", "0", "--no-restart"];
    }

    [Fact]
    public void AppliesStagedUpdate()
    {
        Assert.Equal(0, UpdaterEntry.Run(Stage()));

        Assert.Equal(Payload, File.ReadAllBytes(Path.Combine(target, "DordeLor.Loader.exe")));
        Assert.False(File.Exists(Path.Combine(target, "DordeLorPlugin.dll")));
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(updates, "Backups"), "1.2.0-*"));
        AssertUntouched(backup);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(updates, "Install")));
        Assert.False(File.Exists(Path.Combine(target, "restarted.txt")));
    }

    [Fact]
    public void StartsNewLoaderUnlessNoRestart()
    {
        Assert.Equal(0, UpdaterEntry.Run(Stage()[..^1]));

        var marker = Path.Combine(target, "restarted.txt");
        for (var attempt = 0; attempt < 100 && !File.Exists(marker); attempt++)
            Thread.Sleep(100);
        Assert.True(File.Exists(marker));
    }

    [Fact]
    public void WaitsForLoaderToExit()
    {
        // The running loader leaves a plug-in behind as its last act; it is removed only if the install waited.
        File.Delete(Path.Combine(target, "DordeLorPlugin.dll"));
        using var loader = Process.Start(new ProcessStartInfo("sh", ["-c", "sleep 1; echo plugin > DordeLorPlugin.dll"]) { WorkingDirectory = target })!;
        var args = Stage();
        args[^2] = loader.Id.ToString();

        Assert.Equal(0, UpdaterEntry.Run(args));

        Assert.True(loader.HasExited);
        Assert.False(File.Exists(Path.Combine(target, "DordeLorPlugin.dll")));
    }

    [Fact]
    public void RefusesHashMismatchAndLogsWhy()
    {
        Assert.Equal(2, UpdaterEntry.Run(Stage(sha256: new string('0', 64))));

        AssertUntouched(target);
#if DEBUG
        Assert.Contains("SHA-256 does not match", File.ReadAllText(Path.Combine(updates, "updater.log")));
#endif
    }

    [Theory]
    [InlineData("size")]
    [InlineData("manifestVersion")]
    [InlineData("platform")]
    [InlineData("folder")]
    [InlineData("outside cache")]
    [InlineData("not an installation")]
    [InlineData("target in cache")]
    public void RefusesUpdateThatBreaksARule(string rule)
    {
        var args = rule switch
        {
            "size" => Stage(size: Payload.Length + 1),
            "manifestVersion" => Stage(manifestVersion: 1),
            "platform" => Stage(platform: "linux-x64"),
            "folder" => Stage(folder: "1.1.0"),
            "outside cache" => Stage(cache: Path.Combine(root, "elsewhere")),
            _ => Stage(),
        };
        if (rule == "not an installation")
            args[6] = Directory.CreateDirectory(Path.Combine(root, "empty")).FullName;
        if (rule == "target in cache")
            args[6] = MakeInstallation(Path.Combine(updates, "app"));

        Assert.Equal(2, UpdaterEntry.Run(args));

        AssertUntouched(target);
        if (rule == "target in cache")
            AssertUntouched(args[6]);
    }

    [Theory]
    [InlineData("--update --package p --manifest m --target t --wait-pid 0")]
    [InlineData("--apply-update --package p --manifest m --wait-pid 0")]
    [InlineData("--apply-update --package p --manifest m --target t --wait-pid soon")]
    [InlineData("--apply-update --package p --manifest m --target t --wait-pid -1")]
    [InlineData("--apply-update --package p --manifest m --target t --wait-pid")]
    public void RejectsBadArguments(string commandLine)
    {
        Assert.Equal(1, UpdaterEntry.Run(commandLine.Split(' ')));
    }

    [Fact]
    public void RollsBackWhenInstallFails()
    {
        // A dangling link passes the installation check, but backing it up fails after the plug-in was removed.
        var loader = Path.Combine(target, "DordeLor.Loader.exe");
        File.Delete(loader);
        File.CreateSymbolicLink(loader, Path.Combine(root, "missing"));

        Assert.Equal(2, UpdaterEntry.Run(Stage()));

        Assert.Equal("plugin", File.ReadAllText(Path.Combine(target, "DordeLorPlugin.dll")));
        Assert.NotNull(new FileInfo(loader).LinkTarget);
    }
}
