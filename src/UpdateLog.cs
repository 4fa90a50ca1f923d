/*
 * Appends timestamped single-line messages to updater.log in the update cache. Both methods are
 * marked Conditional("DEBUG"), so calls to them take effect only in builds that define DEBUG.
 */
using System.Diagnostics;

namespace DordeLor.Loader.Updater;

internal sealed class UpdateLog
{
    private readonly string path;

    public UpdateLog(string updateRoot)
    {
        path = Path.Combine(updateRoot, "updater.log");
    }

    [Conditional("DEBUG")]
    public void Write(string message)
    {
        // Line endings in the message become spaces so each entry stays on one line after its
        // round-trip UTC timestamp.
        File.AppendAllText(path, $"{DateTime.UtcNow:O} {message.ReplaceLineEndings(" ")}{Environment.NewLine}");
    }

    [Conditional("DEBUG")]
    public static void TryWriteFatal(Exception exception)
    {
        try
        {
            new UpdateLog(UpdateInstaller.ResolveUpdateRoot()).Write(exception.ToString());
        }
        catch
        {
            // A log that cannot be written must not change the exit code.
        }
    }
}
