/*
 * Installs a staged single-executable update of the loader into an existing installation and
 * restarts it on request. Apply keeps the package and manifest in one version folder directly
 * under the update cache, checks the manifest and the package's size and SHA-256, and waits for
 * the running loader to exit. It then copies the package into a fresh folder under Install and
 * checks that copy again. InstallWithRollback removes the listed obsolete files and copies the new
 * ones over the target, keeping backups under Backups so completed steps are undone newest first
 * if a later step fails. Apply returns 0 on success and 2 on any failure.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace DordeLor.Loader.Updater;

internal sealed class UpdateInstaller
{
    /// <summary>
    /// Files that must exist in the extracted folder before anything in the target is touched; the
    /// package is one executable copied under this name, so this is the only entry.
    /// </summary>
    private static readonly string[] RequiredPackageFiles =
    {
        "DordeLor.Loader.exe",
    };

    /// <summary>
    /// Files removed from the target before the new files are copied in; each one present is backed
    /// up first so rollback can restore it.
    /// </summary>
    private static readonly string[] ObsoletePackageFiles =
    {
        "DordeLorPlugin.dll",
        "DordeLor.Loader.dll",
        "DordeLor.Loader.deps.json",
        "DordeLor.Loader.runtimeconfig.json",
        "DordeLor.Auth.json",
        "DordeLor.LoaderHost.dll",
        "DordeLor.Loader.Updater.exe",
        "DordeLor.Loader.Updater.dll",
        "DordeLor.Loader.Updater.deps.json",
        "DordeLor.Loader.Updater.runtimeconfig.json",
    };
    private UpdateOptions options;
    /// <summary>
    /// Upper bound on the declared package size, 256 MiB (268,435,456 bytes); a larger declaration
    /// is rejected before any hashing.
    /// </summary>
    private const long MaximumPackageBytes = 256L * 1024 * 1024;

    public UpdateInstaller(UpdateOptions options)
    {
        this.options = options;
    }

    /// <summary>
    /// Every path and manifest check runs before the loader is waited for or any file is written,
    /// so a bad request fails without touching the installation.
    /// </summary>
    public int Apply()
    {
        var cacheRoot = ResolveUpdateRoot();
        var log = new UpdateLog(cacheRoot);
        string? extractionRoot = null;
        try
        {
            var packagePath = RequireContainedFile(options.PackagePath, cacheRoot, "package");
            var manifestPath = RequireContainedFile(options.ManifestPath, cacheRoot, "manifest");
            // Both files must sit in one folder, for example <cache>\1.4.0\DordeLor.Loader.exe
            // beside the manifest in <cache>\1.4.0; the next check requires that folder to be a
            // direct child of the cache.
            if (!string.Equals(Path.GetDirectoryName(packagePath), Path.GetDirectoryName(manifestPath), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The package and manifest must share one staging directory.");
            var stagingDirectory = Path.GetDirectoryName(packagePath)!;
            if (!string.Equals(Path.GetDirectoryName(stagingDirectory), cacheRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The package must be in a direct version staging directory.");
            var targetDirectory = Path.GetFullPath(options.TargetDirectory);
            // Refuses a target inside the update cache, keeping installed files apart from the
            // staging, Install and Backups folders there.
            if (IsContained(targetDirectory, cacheRoot))
                throw new InvalidOperationException("The installation target cannot be inside the update cache.");

            RequireExistingInstallation(targetDirectory);
            var manifest = LoadAndValidateManifest(manifestPath, packagePath);
            // The version must already be in sanitized form and must name the staging folder:
            // "1.4.0" staged in <cache>\1.4.0 passes, while "1.4.0+rc" sanitizes to "1.4.0rc" and
            // is rejected. This keeps the version usable as part of the backup folder name.
            if (!string.Equals(manifest.Version, SanitizeVersion(manifest.Version), StringComparison.Ordinal) ||
                !string.Equals(Path.GetFileName(stagingDirectory), manifest.Version, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The staged version directory does not match the manifest.");
            }

            WaitForLoaderExit(options.WaitProcessId, log);
            // A GUID-named folder per run keeps copies from different runs apart; once this
            // variable is set, the finally block deletes the folder whether the install succeeds
            // or not.
            extractionRoot = Path.Combine(cacheRoot, "Install", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(extractionRoot);
            var stagedLoader = Path.Combine(extractionRoot, "DordeLor.Loader.exe");
            File.Copy(packagePath, stagedLoader, overwrite: false);
            // Hashes the copy against the manifest again, so the file that gets installed is the
            // one that was verified, not only the staged original.
            LoadAndValidateManifest(manifestPath, stagedLoader);
            ValidateExtractedPackage(extractionRoot);

            // The backup folder name joins the sanitized version, a UTC timestamp and a GUID, in
            // the form 1.4.0-yyyyMMdd-HHmmss-<32 hex digits>.
            var backupRoot = Path.Combine(cacheRoot, "Backups", $"{SanitizeVersion(manifest.Version)}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
            InstallWithRollback(extractionRoot, targetDirectory, backupRoot, log);

            if (options.Restart)
            {
                // Starts the installed loader unless --no-restart was given; if this start throws,
                // the catch below returns 2 even though the files are already installed.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(targetDirectory, "DordeLor.Loader.exe"),
                    WorkingDirectory = targetDirectory,
                    UseShellExecute = true,
                });
            }

            return 0;
        }
        catch (Exception ex)
        {
            UpdateLog.TryWriteFatal(ex);
            // Exit code 2 means validation or installation failed; any completed steps were rolled
            // back before the exception reached here, or it names the steps that could not be.
            return 2;
        }
        finally
        {
            // Cleanup only runs once the Install folder was chosen; a failure before that point
            // leaves nothing there to delete.
            if (extractionRoot is not null)
                DeleteOwnedDirectory(extractionRoot, Path.Combine(cacheRoot, "Install"));
        }
    }

    /// <summary>
    /// DORDELOR_LOADER_DATA_ROOT overrides the data folder; otherwise DordeLor.Loader under the
    /// local application data folder is used. The Updates folder below it is created here, so the
    /// log and the staging checks can use it at once.
    /// </summary>
    internal static string ResolveUpdateRoot()
    {
        var dataRoot = Environment.GetEnvironmentVariable("DORDELOR_LOADER_DATA_ROOT");
        if (string.IsNullOrWhiteSpace(dataRoot))
            dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DordeLor.Loader");
        var root = Path.GetFullPath(Path.Combine(dataRoot, "Updates"));
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// Checks run from cheap to costly: manifest size (1 byte to 1 MiB), manifest fields, the
    /// single windows-x64 entry with its declared name, size and hash format, and only then a full
    /// SHA-256 of the package.
    /// </summary>
    private static UpdateManifest LoadAndValidateManifest(string manifestPath, string packagePath)
    {
        var fileInfo = new FileInfo(manifestPath);
        if (fileInfo.Length <= 0 || fileInfo.Length > 1024 * 1024)
            throw new InvalidDataException("The staged manifest size is invalid.");
        var json = File.ReadAllText(manifestPath);
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ??
            throw new InvalidDataException("The staged manifest is empty.");
        // Exactly one package entry is allowed, and the lookup below requires it to be the
        // windows-x64 one.
        if (manifest.ManifestVersion != 2 || string.IsNullOrWhiteSpace(manifest.Version) || manifest.Packages.Count != 1)
            throw new InvalidDataException("The staged manifest version is invalid.");
        var package = manifest.Packages.SingleOrDefault(candidate => string.Equals(candidate.Platform, "windows-x64", StringComparison.OrdinalIgnoreCase)) ??
            throw new InvalidDataException("The staged manifest has no Windows x64 package.");
        var packageInfo = new FileInfo(packagePath);
        // The entry must name DordeLor.Loader.exe, match the checked file's name and byte length,
        // and carry 64 hex digits, the length of a SHA-256 written in hex.
        if (package.FileName != "DordeLor.Loader.exe" || !string.Equals(package.FileName, packageInfo.Name, StringComparison.Ordinal) ||
            package.Size <= 0 || package.Size > MaximumPackageBytes || packageInfo.Length != package.Size ||
            package.Sha256.Length != 64 || !package.Sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("The staged package metadata is invalid.");
        }
        using var stream = File.OpenRead(packagePath);
        // Convert.ToHexString yields uppercase, so the comparison ignores case to accept a
        // lowercase manifest hash.
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        if (!string.Equals(hash, package.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("The staged package SHA-256 does not match its manifest.");
        return manifest;
    }

    /// <summary>
    /// A process id of 0 means there is nothing to wait for. An ArgumentException from
    /// GetProcessById means no such process is running, which counts as already exited. A process
    /// still alive after 60 seconds aborts the update before any file changes.
    /// </summary>
    private static void WaitForLoaderExit(int processId, UpdateLog log)
    {
        if (processId == 0)
            return;
        try
        {
            using var process = Process.GetProcessById(processId);
            if (!process.WaitForExit(TimeSpan.FromSeconds(60)))
                throw new TimeoutException("The loader did not exit within 60 seconds.");
        }
        catch (ArgumentException)
        {
        }
    }

    private static void ValidateExtractedPackage(string extractionRoot)
    {
        foreach (var file in RequiredPackageFiles)
        {
            if (!File.Exists(Path.Combine(extractionRoot, file)))
                throw new InvalidDataException($"The update package is missing {file}.");
        }
    }

    /// <summary>
    /// Each finished step is recorded as (target, backup), with backup null when the target did not
    /// exist before. On failure the steps are undone newest first: new files are deleted and
    /// replaced files are copied back from their backups.
    /// </summary>
    private static void InstallWithRollback(string sourceRoot, string targetRoot, string backupRoot, UpdateLog log)
    {
        var completed = new List<(string Target, string? Backup)>();
        try
        {
            foreach (var obsolete in ObsoletePackageFiles)
            {
                var target = Path.GetFullPath(Path.Combine(targetRoot, obsolete));
                // The entries are fixed names, but the check still keeps each deletion inside the
                // target.
                RequireContained(target, targetRoot, "obsolete installation file");
                if (!File.Exists(target))
                    continue;
                var backup = Path.Combine(backupRoot, obsolete);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                // The backup is written before the delete, so the step recorded next can be
                // restored from it.
                File.Copy(target, backup, overwrite: true);
                File.Delete(target);
                completed.Add((target, backup));
            }

            foreach (var source in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(sourceRoot, source);
                var target = Path.GetFullPath(Path.Combine(targetRoot, relative));
                // Relative paths from the extracted folder are resolved again and checked, so each
                // written path stays inside the target.
                RequireContained(target, targetRoot, "installation file");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                string? backup = null;
                if (File.Exists(target))
                {
                    backup = Path.Combine(backupRoot, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Copy(target, backup, overwrite: true);
                }

                // New content is written beside the target under a unique name and then moved over
                // it, so the target is replaced by one move of a complete copy rather than written
                // in place.
                var temp = target + $".lwupdate.{Guid.NewGuid():N}.new";
                File.Copy(source, temp, overwrite: true);
                File.Move(temp, target, overwrite: true);
                completed.Add((target, backup));
            }
        }
        catch (Exception installFailure)
        {
            var failures = new List<Exception> { installFailure };
            // Undo keeps going after a step that fails, collecting each failure alongside the
            // install failure.
            for (var index = completed.Count - 1; index >= 0; index--)
            {
                var (target, backup) = completed[index];
                try
                {
                    if (backup is null)
                    {
                        File.Delete(target);
                    }
                    else
                    {
                        var temp = target + $".rollback.{Guid.NewGuid():N}.new";
                        File.Copy(backup, temp, overwrite: true);
                        File.Move(temp, target, overwrite: true);
                    }
                }
                catch (Exception ex)
                {
                    failures.Add(ex);
                }
            }

            // A step that could not be undone is reported with the install failure, so the
            // installation is not taken as restored.
            if (failures.Count > 1)
                throw new AggregateException("The install failed and rollback did not restore every file.", failures);
            // When every step was undone, the original exception is rethrown with its stack
            // intact.
            throw;
        }
    }

    /// <summary>
    /// The target must already hold the loader executable, so this updater replaces an existing
    /// installation and does not create one.
    /// </summary>
    private static void RequireExistingInstallation(string targetDirectory)
    {
        if (!Directory.Exists(targetDirectory) || !File.Exists(Path.Combine(targetDirectory, "DordeLor.Loader.exe")))
            throw new InvalidOperationException("The update target is not a DordeLor Loader installation.");
    }

    private static string RequireContainedFile(string path, string root, string label)
    {
        var fullPath = Path.GetFullPath(path);
        RequireContained(fullPath, root, label);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException($"The staged {label} does not exist.", fullPath);
        return fullPath;
    }

    private static void RequireContained(string path, string root, string label)
    {
        if (!IsContained(path, root))
            throw new InvalidOperationException($"The {label} path is outside the allowed directory.");
    }

    /// <summary>
    /// The root plus a separator must prefix the path, so the root itself and siblings that share
    /// its prefix fail: with root C:\Data\Updates, C:\Data\Updates\1.4.0\x passes but
    /// C:\Data\UpdatesOld\x does not. Case is ignored in the comparison.
    /// </summary>
    private static bool IsContained(string path, string root)
    {
        var fullPath = Path.GetFullPath(path);
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        return fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps ASCII letters, digits, '-', '.' and '_', caps the result at 64 characters, and returns
    /// "unknown" when nothing is left, for example for "+++".
    /// </summary>
    private static string SanitizeVersion(string version)
    {
        var value = new string(version.Where(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_').ToArray());
        return string.IsNullOrEmpty(value) ? "unknown" : value[..Math.Min(value.Length, 64)];
    }

    /// <summary>
    /// A folder is deleted only if it lies inside ownerRoot.
    /// </summary>
    private static void DeleteOwnedDirectory(string path, string ownerRoot)
    {
        try
        {
            RequireContained(path, ownerRoot, "cleanup");
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
            // Cleanup is best-effort and must not mask the install result.
        }
    }
}
