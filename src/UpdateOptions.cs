/*
 * Parses the updater's command line, the arguments after the mode switch, into the package,
 * manifest and target paths, the process id to wait for, and whether to restart.
 */
namespace DordeLor.Loader.Updater;

internal sealed record UpdateOptions(
    string PackagePath,
    string ManifestPath,
    string TargetDirectory,
    int WaitProcessId,
    bool Restart)
{
    /// <summary>
    /// Every argument except --no-restart must be a --name followed by its value. A repeated name
    /// keeps its last value, and names other than the four read below are ignored. For example,
    /// "--package p --manifest m --target t --wait-pid 0 --no-restart" gives Restart false and no
    /// wait.
    /// </summary>
    public static UpdateOptions Parse(IReadOnlyList<string> args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < args.Count; index++)
        {
            var arg = args[index];
            if (arg is "--no-restart")
            {
                flags.Add(arg);
                continue;
            }
            if (!arg.StartsWith("--", StringComparison.Ordinal) || index + 1 >= args.Count)
                throw new ArgumentException("Invalid updater argument: " + arg);
            values[arg] = args[++index];
        }

        static string Required(IReadOnlyDictionary<string, string> source, string name)
            => source.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value
                : throw new ArgumentException("Missing updater argument: " + name);

        // Zero is allowed and means the installer does not wait; negative or non-numeric ids are
        // rejected.
        if (!int.TryParse(Required(values, "--wait-pid"), out var waitProcessId) || waitProcessId < 0)
            throw new ArgumentException("The updater process id is invalid.");

        return new UpdateOptions(
            Required(values, "--package"),
            Required(values, "--manifest"),
            Required(values, "--target"),
            waitProcessId,
            !flags.Contains("--no-restart"));
    }
}
