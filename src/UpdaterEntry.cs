/*
 * Recognizes an updater launch by --apply-update as the first argument, then parses the remaining
 * arguments and runs the install.
 */
namespace DordeLor.Loader.Updater;

public static class UpdaterEntry
{
    public const string ModeArgument = "--apply-update";

    public static bool IsUpdateInvocation(IReadOnlyList<string> args)
        => args.Count > 0 && string.Equals(args[0], ModeArgument, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns 1 when the mode switch is missing or the arguments fail to parse; otherwise it
    /// returns the installer's result, 0 on success or 2 on failure.
    /// </summary>
    public static int Run(IReadOnlyList<string> args)
    {
        try
        {
            if (!IsUpdateInvocation(args))
                return 1;

            var options = UpdateOptions.Parse(args.Skip(1).ToArray());
            return new UpdateInstaller(options).Apply();
        }
        catch (Exception ex)
        {
            UpdateLog.TryWriteFatal(ex);
            return 1;
        }
    }
}
