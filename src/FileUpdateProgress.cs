namespace ATLauncher.Services
{
  /// <summary>
  /// One progress report of FileUpdater: the stage shown to the user, and the files and bytes done
  /// out of the totals of that stage.
  /// </summary>
  internal sealed class FileUpdateProgress
  {
    public string Stage { get; set; }
    public int FilesDone { get; set; }
    public int FilesTotal { get; set; }
    public long BytesDone { get; set; }
    public long BytesTotal { get; set; }
  }
}
