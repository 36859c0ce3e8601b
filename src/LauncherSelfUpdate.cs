using System;
using System.IO;
using System.Reflection;

namespace ATLauncher.Services
{
  internal static class LauncherSelfUpdate
  {
    /// <summary>
    /// The published launcher is downloaded beside the other work files, under its hash, so that a
    /// download of another revision never resumes into it.
    /// </summary>
    public static string StagedPath(string sha256)
    {
      return FileUpdater.WorkFolder + "/ATLauncher-" + sha256 + ".exe";
    }

    /// <summary>
    /// A launcher supports file updates when it is this launcher's assembly. The name is read from
    /// the file's metadata, without loading it.
    /// </summary>
    public static bool SupportsFileUpdates(string path)
    {
      try {
        return string.Equals(AssemblyName.GetAssemblyName(path).Name,
            typeof(LauncherSelfUpdate).Assembly.GetName().Name, StringComparison.OrdinalIgnoreCase);
      } catch (BadImageFormatException) {
        return false;
      }
    }
  }
}
