using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ATLauncher.Services;

namespace ATLauncher
{
  internal static class Program
  {
    /// <summary>
    /// Exit code 0 when the game folder is up to date, 1 when changes are pending or files are
    /// blocked, and 2 when the update failed.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
      // FileUpdater reports a published launcher that cannot be installed as a trace warning.
      Trace.Listeners.Add(new ConsoleTraceListener());
      try {
        // The launcher lives in the game folder, with the update-url file beside it.
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        FileUpdater updater = new FileUpdater(folder, FileUpdater.ReadRepository(folder));
        bool fullCheck = args.Contains("--full");
        bool applyChanges = !args.Contains("--check");
        Console.WriteLine("Установленная версия игры: "
            + (updater.ReadInstalledGameVersion()?.ToString() ?? "нет"));
        Task<int?> Synchronize() => updater.SynchronizeAsync(fullCheck, applyChanges,
            () => Console.WriteLine("Применение изменений..."), new ConsoleProgress(),
            CancellationToken.None);
        int? revision = await Synchronize().ConfigureAwait(false);
        // A newer launcher was staged: it takes the place of this one, and the game files are then
        // checked against the same manifest. A check only reports it.
        if (revision == null && updater.PendingLauncherHash != null && applyChanges) {
          // On Windows a running executable can be renamed but not deleted, so its backup stays in
          // the work folder.
          File.Replace(
              FileUpdater.ResolvePath(folder, LauncherSelfUpdate.StagedPath(updater.PendingLauncherHash)),
              FileUpdater.ResolvePath(folder, "ATLauncher.exe"),
              FileUpdater.ResolvePath(folder, FileUpdater.WorkFolder + "/ATLauncher.exe.old"));
          Console.WriteLine("Лаунчер обновлён.");
          revision = await Synchronize().ConfigureAwait(false);
        }
        Console.WriteLine(revision != null ? "Установлена ревизия " + revision + "."
            : updater.PendingLauncherHash != null ? "Ожидает установки новый лаунчер."
            : "Есть неприменённые изменения.");
        Console.WriteLine("Версия игры на сервере: "
            + (updater.ServerGameVersion?.ToString() ?? "нет"));
        foreach (var blocked in updater.BlockedFiles) {
          Console.WriteLine("Заблокирован " + blocked.Key + ": " + blocked.Value.Message);
        }
        return revision != null ? 0 : 1;
      } catch (Exception error) {
        Console.Error.WriteLine(error.Message);
        return 2;
      }
    }

    /// <summary>
    /// Prints each report as it comes: Progress&lt;T&gt; would post them to the thread pool, out of
    /// order and possibly after the run has ended.
    /// </summary>
    private sealed class ConsoleProgress : IProgress<FileUpdateProgress>
    {
      public void Report(FileUpdateProgress value)
      {
        Console.WriteLine(value.Stage + ": файлов " + value.FilesDone + "/" + value.FilesTotal
            + ", байт " + value.BytesDone + "/" + value.BytesTotal);
      }
    }
  }
}
