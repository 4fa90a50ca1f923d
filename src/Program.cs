// Passes the command line to the updater and exits with its code: 0 applied, 1 bad arguments, 2
// refused or failed.
return DordeLor.Loader.Updater.UpdaterEntry.Run(args);
