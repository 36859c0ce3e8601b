using System.IO;

namespace ATLauncher.Services
{
  /// <summary>
  /// Space arithmetic for the game folder's drive. Sizes are counted in whole clusters, because a
  /// file takes its length rounded up to the cluster size on disk.
  /// </summary>
  internal sealed class UpdateDiskSpace
  {
    /// <summary>
    /// The NTFS default cluster size.
    /// </summary>
    private const long ClusterSize = 4096;

    private readonly string directory;

    public UpdateDiskSpace(string directory)
    {
      this.directory = directory;
    }

    /// <summary>
    /// Rounded up: a new file of this length takes that much. Checked, so that a hostile size fails
    /// with OverflowException instead of wrapping to a small number.
    /// </summary>
    public long AllocationSize(long bytes)
    {
      return checked((bytes + ClusterSize - 1) / ClusterSize * ClusterSize);
    }

    /// <summary>
    /// Rounded down: an existing file of this length surely holds that much, and a small file that
    /// sits in the file table may hold none.
    /// </summary>
    public long KnownAllocation(long bytes)
    {
      return bytes / ClusterSize * ClusterSize;
    }

    public void Require(long bytes)
    {
      long available = new DriveInfo(directory).AvailableFreeSpace;
      if (available < bytes) {
        // ERROR_DISK_FULL, so that FileUpdater.IsDiskFull recognises it.
        throw new IOException("Недостаточно места на диске: нужно " + bytes
            + " байт, свободно " + available + " байт.", unchecked((int)0x80070070));
      }
    }
  }
}
