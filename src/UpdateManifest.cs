/*
 * Shapes the update manifest JSON read by the installer; the empty-string and empty-list defaults
 * mean a missing property arrives as a value the installer's checks reject.
 */
namespace DordeLor.Loader.Updater;

internal sealed class UpdateManifest
{
    public int ManifestVersion { get; init; }
    public string Version { get; init; } = string.Empty;
    public IReadOnlyList<UpdatePackage> Packages { get; init; } = Array.Empty<UpdatePackage>();
}

internal sealed class UpdatePackage
{
    public string Platform { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public long Size { get; init; }
    public string Sha256 { get; init; } = string.Empty;
}
