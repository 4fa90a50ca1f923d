using System.Diagnostics;

namespace DordeLor.Loader.Updater;

/// <summary>
/// Both write methods are conditional on DEBUG, so calls to them are removed from other builds.
/// </summary>
internal sealed class UpdateLog
{
    private readonly string path;

    public UpdateLog(string updateRoot)
    {
        path = string.Empty;
    }

    [Conditional("DEBUG")]
    public void Write(string message)
    {
    }

    [Conditional("DEBUG")]
    public static void TryWriteFatal(Exception exception)
    {
    }
}
