/*
 * Keeps a game folder in line with a remote manifest of files named by SHA-256. SynchronizeAsync
 * drives the run. It reads and validates the manifest, stages a newer launcher first if one is
 * published, and checks every listed file against a stamp cache or a full hash. It can then
 * download each changed object once and install it to every path that needs it, and finally
 * commits the published game version file. All HTTP goes through GetResponseAsync, which can
 * switch the instance to TLS 1.2 for good. All local paths go through ResolvePath, which refuses
 * reparse points. The cache files and temporary files live in the work folder, and each is written
 * to a unique temporary file and then swapped into place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ATLauncher.Services
{
  internal sealed partial class FileUpdater
  {
    /// <summary>
    /// Name of the optional text file, read from the directory given to ReadRepository, that holds
    /// the repository address.
    /// </summary>
    internal const string UrlFile = "ATLauncher.update-url.txt";
    /// <summary>
    /// ReadRepository falls back to this when the URL file is absent, and the fallback must pass
    /// the same scheme and component checks as a file-supplied address.
    /// </summary>
    private const string DefaultRepository = "https://patch.example/public/patchmgr/Russia/files-v1/";
    /// <summary>
    /// Listed in LocalFolders, so no manifest can manage it. Manifest paths starting with
    /// ".atlauncher-" are also rejected.
    /// </summary>
    internal const string WorkFolder = ".atlauncher-update";
    /// <summary>
    /// One 64 KiB buffer size, used for hashing, manifest reads and downloads.
    /// </summary>
    private const int BufferSize = 64 * 1024;
    /// <summary>
    /// Sets the per-server connection limit, the number of download workers in ApplyChangesAsync,
    /// and how many peak allowances RequireUpdateSpace adds.
    /// </summary>
    private const int ConcurrentDownloads = 6;
    private const string GameVersionFile = "version";
    /// <summary>
    /// Upper bound in bytes for a version file, whether it is local, fetched or decoded from the
    /// manifest.
    /// </summary>
    private const int GameVersionLimit = 32 * 1024;
    /// <summary>
    /// Cap on the manifest body. It also bounds the size of the stamp cache file, and the manifest
    /// cache file allows an extra 8192 bytes for its header strings.
    /// </summary>
    private const int ManifestLimit = 64 * 1024 * 1024;

    /// <summary>
    /// Checked against each manifest path segment in IsManagedPath.
    /// </summary>
    private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars();
    /// <summary>
    /// Accepts exactly 64 lowercase hex digits; \A and \z also reject a trailing newline, which $
    /// would allow.
    /// </summary>
    private static readonly Regex HashPattern = new Regex(
        @"\A[a-f0-9]{64}\z",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches a Windows device name on its own or followed by a dot, in any case, so "con" and
    /// "Nul.txt" match but "CONSOLE" does not.
    /// </summary>
    private static readonly Regex ReservedDevice = new Regex(
        @"\A(?:CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[0-9\u00b9\u00b2\u00b3]|" +
        @"LPT[0-9\u00b9\u00b2\u00b3])(?:\.|\z)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Compared only with the first segment of a manifest path, so "Config/a.ini" is refused while
    /// "Data/Config/a.ini" is not.
    /// </summary>
    private static readonly HashSet<string> LocalFolders = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase)
    {
      WorkFolder,
      "Config",
      "CrashLogs",
      "Downloaded Patches",
      "log",
      "Log Files",
      "ScreenShot",
      "VideoCapture",
      "LauncherRelease"
    };
    /// <summary>
    /// Compared with the final segment at any depth, so a nested "Maps/setting.ini" is refused as
    /// well.
    /// </summary>
    private static readonly HashSet<string> LocalFiles = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase)
    {
      GameVersionFile,
      ".update-in-progress",
      ".htaccess",
      ".htpasswd",
      ".user.ini",
      "web.config",
      "setting.ini",
      "n3dconfig.ini",
      "DlgPos.dat",
      "DlgPosName.dat",
      "SelectChar.dat",
      "ShortKey.dat",
      "SoundConfig.dat",
      "ChattingMacro.dat"
    };
    /// <summary>
    /// Suffixes of the final path segment, compared case-insensitively, that a manifest may never
    /// manage.
    /// </summary>
    private static readonly string[] LocalExtensions =
    {
      ".tmp",
      ".part",
      ".upload",
      ".log",
      ".pdb",
      ".map",
      ".exp",
      ".lib"
    };

    /// <summary>
    /// Redirects are not followed, so every response comes straight from the requested URL; a 3xx
    /// fails the success checks in the callers.
    /// </summary>
    private static HttpClient CreateHttpClient(SslProtocols protocols)
    {
      return new HttpClient(new HttpClientHandler
      {
        AllowAutoRedirect = false,
        MaxConnectionsPerServer = ConcurrentDownloads,
        SslProtocols = protocols
      });
    }
    // Some older Windows systems select TLS 1.0 before negotiating with the
    // server. Keep HttpClient's normal negotiation on current systems, then
    // retry the same request with an explicit TLS 1.2 requirement.
    private static readonly HttpClient Http = CreateHttpClient(SslProtocols.None);
    /// <summary>
    /// Built only on the first request after a TLS failure, so systems that negotiate normally
    /// never create a second client.
    /// </summary>
    private static readonly Lazy<HttpClient> Tls12Http =
        new Lazy<HttpClient>(() => CreateHttpClient(SslProtocols.Tls12));

    /// <summary>
    /// Absolute game directory; every relative path is resolved under it.
    /// </summary>
    private readonly string root;
    private readonly string work;
    /// <summary>
    /// Always ends with "/" (see ReadRepository), so relative URIs such as "manifest.json" resolve
    /// inside the folder and do not replace its last segment.
    /// </summary>
    private readonly Uri repository;
    /// <summary>
    /// Set once by any concurrent request that hits a TLS failure and then read by all later
    /// requests on this instance, hence volatile.
    /// </summary>
    private volatile bool useTls12;

    /// <summary>
    /// Manifest paths that Windows security blocked, keyed case-insensitively. It is cleared at the
    /// start of each SynchronizeAsync, and if it is not empty at the end the run does not report
    /// success.
    /// </summary>
    public ConcurrentDictionary<string, IOException> BlockedFiles { get; } =
        new ConcurrentDictionary<string, IOException>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resolving the work folder here already runs the reparse point checks on the root and the
    /// work folder.
    /// </summary>
    public FileUpdater(string gameDirectory, Uri repository)
    {
      root = Path.GetFullPath(gameDirectory);
      this.repository = repository;
      work = ResolvePath(WorkFolder);
    }

    /// <summary>
    /// Set only when SynchronizeAsync has staged a verified launcher and stopped early; it is reset
    /// to null at the start of every run.
    /// </summary>
    public string PendingLauncherHash { get; private set; }
    /// <summary>
    /// Revision from the published or legacy version file, or null when neither gave one.
    /// </summary>
    public int? ServerGameVersion { get; private set; }

    /// <summary>
    /// Accepts an absolute https URL, or plain http only for a loopback host, with no user info,
    /// query or fragment; anything else throws InvalidDataException.
    /// </summary>
    public static Uri ReadRepository(string directory)
    {
      string file = Path.Combine(directory, UrlFile);
      Uri url;
      if (!Uri.TryCreate(File.Exists(file) ? File.ReadAllText(file).Trim() : DefaultRepository,
          UriKind.Absolute, out url)
          || (url.Scheme != Uri.UriSchemeHttps
          && (!url.IsLoopback || url.Scheme != Uri.UriSchemeHttp))
          || !string.IsNullOrEmpty(url.UserInfo) || !string.IsNullOrEmpty(url.Query)
          || !string.IsNullOrEmpty(url.Fragment)) {
        throw new InvalidDataException(
            "В " + UrlFile + " нужен HTTPS-адрес папки обновлений.");
      }
      // Normalizes to one trailing slash, for example ".../files-v1" and ".../files-v1//" both
      // become ".../files-v1/".
      return new Uri(url.AbsoluteUri.TrimEnd('/') + "/");
    }
    /// <summary>
    /// Fallback used when the manifest carries no gameVersion. It fetches the "version" file one
    /// level above the repository folder, waits at most four seconds, and turns any listed failure
    /// into null so that a missing version never stops synchronization.
    /// </summary>
    private async Task<(int Revision, byte[] Bytes)?> ReadLegacyGameVersionAsync(
        CancellationToken token)
    {
      using(CancellationTokenSource timeout =
          CancellationTokenSource.CreateLinkedTokenSource(token)) {
        timeout.CancelAfter(TimeSpan.FromSeconds(4));
        try {
          using (HttpResponseMessage response = await GetResponseAsync(
              new Uri(repository, "../version"), timeout.Token, headers => {
                headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
              }).ConfigureAwait(false)) {
            // A 404 or any other non-success status means there is no legacy version, not an
            // error.
            if (!response.IsSuccessStatusCode) {
              return null;
            }
            // Keep the timeout active while the body is read.
            using (timeout.Token.Register(response.Dispose)) {
              // Buffering with a limit stops a response larger than GameVersionLimit before it is
              // read in full.
              await response.Content.LoadIntoBufferAsync(GameVersionLimit)
                  .ConfigureAwait(false);
              return ReadGameVersion(await response.Content.ReadAsByteArrayAsync()
                  .ConfigureAwait(false));
            }
          }
        } catch (Exception error) when (error is HttpRequestException
            || error is IOException || error is OperationCanceledException
            || error is InvalidOperationException) {
          return null;
        }
      }
    }
    /// <summary>
    /// Reads the local version file. A missing, unreadable or oversized file gives null, because
    /// FileNotFoundException is itself an IOException.
    /// </summary>
    public int? ReadInstalledGameVersion()
    {
      try {
        using (FileStream stream = File.OpenRead(ResolvePath(GameVersionFile))) {
          if (stream.Length > GameVersionLimit) {
            return null;
          }
          using (StreamReader reader = new StreamReader(stream)) {
            return ReadGameVersion(reader);
          }
        }
      } catch (Exception error) when (error is IOException
          || error is UnauthorizedAccessException) {
        return null;
      }
    }
    /// <summary>
    /// Returns the parsed revision together with the exact bytes, so that SaveInstalledGameVersion
    /// can later write the published file unchanged.
    /// </summary>
    private static (int Revision, byte[] Bytes)? ReadGameVersion(byte[] contents)
    {
      using (StreamReader reader = new StreamReader(new MemoryStream(contents, false))) {
        int? revision = ReadGameVersion(reader);
        return revision == null ? ((int Revision, byte[] Bytes)?)null
            : (revision.Value, contents);
      }
    }
    /// <summary>
    /// The length cap is the Base64 length of GameVersionLimit bytes: (32768 + 2) / 3 = 10923
    /// groups, times 4 = 43692 characters. Invalid Base64 throws FormatException from the decoder
    /// and is not caught here.
    /// </summary>
    private static (int Revision, byte[] Bytes) ReadPublishedGameVersion(string encoded)
    {
      // Reject before decoding; a hostile manifest must not force a large allocation.
      if (encoded.Length > (GameVersionLimit + 2) / 3 * 4) {
        throw new InvalidDataException("Файл version превышает допустимый размер.");
      }
      byte[] contents = Convert.FromBase64String(encoded);
      // Padding can still decode a few bytes over the limit, so the decoded length is checked
      // again before parsing.
      var version = contents.Length <= GameVersionLimit ? ReadGameVersion(contents) : null;
      if (version == null) {
        throw new InvalidDataException("В опубликованном файле version отсутствует номер версии.");
      }
      return version.Value;
    }
    /// <summary>
    /// Scans every line and keeps the last one that is a positive integer of digits only, so "12",
    /// "beta", "15" gives 15, and "0", "-3" or "+4" give null.
    /// </summary>
    private static int? ReadGameVersion(TextReader reader)
    {
      int? revision = null;
      string value;
      while ((value = reader.ReadLine()) != null) {
        int number;
        if (int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture,
            out number) && number > 0) {
          revision = number;
        }
      }
      return revision;
    }
    /// <summary>
    /// Writes the version file only if its bytes differ. An identical file is left alone, which
    /// keeps its timestamps.
    /// </summary>
    private void SaveInstalledGameVersion(byte[] contents)
    {
      string path = ResolvePath(GameVersionFile);
      FileInfo info = new FileInfo(path);
      if (info.Exists && info.Length == contents.Length
          && File.ReadAllBytes(path).SequenceEqual(contents)) {
        return;
      }
      // The temporary file is created in the work folder under the same root, so Replace is a
      // rename or replace and never a cross-volume copy.
      string temporary = Path.Combine(work, Guid.NewGuid().ToString("N") + ".tmp");
      try {
        File.WriteAllBytes(temporary, contents);
        Replace(temporary, path);
      } finally {
        TryDelete(temporary);
      }
    }

    /// <summary>
    /// Returns the installed manifest revision only when every required file is valid.
    /// </summary>
    public async Task<int?> SynchronizeAsync(bool fullCheck, bool applyChanges,
        Action beforeChanges, IProgress<FileUpdateProgress> progress,
        CancellationToken cancellationToken)
    {
      // Creates the work and parts folders up front, because every temporary file and cache write
      // below assumes they exist.
      Directory.CreateDirectory(ResolvePath(WorkFolder + "/parts"));
      Manifest manifest = await ReadManifestAsync(cancellationToken).ConfigureAwait(false);
      // Generated shader files and ShaderDbg.ini are removed from the manifest before checking, so
      // they are neither verified nor downloaded, and they are also dropped from the saved cache.
      manifest.Files = manifest.Files.Where(file =>
          !file.Path.StartsWith("Shaders/Generated/", StringComparison.OrdinalIgnoreCase)
          && !file.Path.Equals("ShaderDbg.ini", StringComparison.OrdinalIgnoreCase)).ToArray();
      PendingLauncherHash = null;
      BlockedFiles.Clear();

      // Prepare this revision's launcher before any normal game file.
      if (manifest.Launcher != null) {
        try {
          // When the current launcher differs from the published one, it is staged and the run
          // stops there with a null result. No game file is touched, and PendingLauncherHash tells
          // the caller which staged file to use.
          if (await PrepareLauncherAsync(manifest.Launcher, progress, cancellationToken)
              .ConfigureAwait(false)) {
            PendingLauncherHash = manifest.Launcher.Sha256;
            return null;
          }
        } catch (IOException error) when (IsWindowsSecurityBlock(error)) {
          // A blocked launcher is recorded, and the game files are still checked; the blocked
          // entry makes the final result null.
          BlockedFiles[manifest.Launcher.Path] = error;
        }
      }

      // A published gameVersion is decoded and must be valid, or the run throws. Without one, the
      // legacy network fetch is tried and may give null.
      var gameVersion = manifest.GameVersion == null
          ? await ReadLegacyGameVersionAsync(cancellationToken).ConfigureAwait(false)
          : ReadPublishedGameVersion(manifest.GameVersion);
      ServerGameVersion = gameVersion?.Revision;
      ConcurrentDictionary<string, FileStamp> cache =
          new ConcurrentDictionary<string, FileStamp>(ReadCache(), StringComparer.OrdinalIgnoreCase);
      var changes = new List<(ManifestFile File, long Existing)>();
      byte[] buffer = new byte[BufferSize];
      bool cacheChanged = false;
      int checkedFiles = 0;
      Stopwatch reportTimer = Stopwatch.StartNew();

      // Grouping by directory lets each folder be listed once. All files in it are then looked up
      // in a dictionary instead of being probed one by one.
      foreach (var directoryGroup in manifest.Files.GroupBy(file => file.Directory,
          StringComparer.OrdinalIgnoreCase)) {
        cancellationToken.ThrowIfCancellationRequested();
        string directoryPath = directoryGroup.Key.Length == 0
            ? root : ResolvePath(directoryGroup.Key);
        DirectoryInfo directory = new DirectoryInfo(directoryPath);
        // A missing directory simply gives an empty lookup, so every file in it counts as absent.
        Dictionary<string, FileInfo> existingFiles = directory.Exists
            ? directory.EnumerateFiles().ToDictionary(file => file.Name,
                StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);

        foreach (ManifestFile file in directoryGroup) {
          cancellationToken.ThrowIfCancellationRequested();
          FileStamp cached;
          cache.TryGetValue(file.Path, out cached);
          try {
            FileStamp existing = null;
            FileInfo info;
            if (existingFiles.TryGetValue(file.Name, out info)) {
              // A listed file that is itself a link throws here. Unless Windows security blocked
              // it, this aborts the whole run.
              if ((info.Attributes & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("Путь обновления содержит ссылку: " + info.FullName);
              }
              existing = MakeStamp(info, file.Sha256);
            }
            // Unchanged means the size, both timestamps and the expected hash all equal the stamp
            // saved after the last successful check.
            bool unchanged = existing != null && cached != null && existing.Matches(cached);
            // A file is valid when its size matches and either the quick path applies (no full
            // check, not .exe or .dll, stamp unchanged) or its content hashes correctly.
            // HasContent is reached only when the file exists, so info is never null there.
            bool valid = existing != null && existing.Size == file.Size
                && ((!fullCheck && !IsExecutable(file.Name) && unchanged)
                || HasContent(info.FullName, file, buffer, cancellationToken));
            if (!valid) {
              // Records the present logical size (0 if absent or special) so RequireUpdateSpace
              // can credit the space freed when the file is replaced.
              changes.Add((file, ExistingBytes(info)));
              // Drops the stale stamp; the flag turns true only if an entry was actually removed.
              cacheChanged |= cache.TryRemove(file.Path, out _);
            } else if (!unchanged) {
              // A file verified by hash gets a fresh stamp, so the next run without a full check
              // can skip hashing it.
              cache[file.Path] = existing;
              cacheChanged = true;
            }
          } catch (IOException error) when (IsWindowsSecurityBlock(error)) {
            // A file blocked by Windows security cannot be verified or repaired here.
            BlockedFiles[file.Path] = error;
            cacheChanged |= cache.TryRemove(file.Path, out _);
          }
          checkedFiles++;
          // Reports at most every 150 ms, but always for the last file so the display reaches the
          // total.
          if (reportTimer.ElapsedMilliseconds >= 150
              || checkedFiles == manifest.Files.Length) {
            progress.Report(new FileUpdateProgress {
              Stage = "Проверка файлов",
              FilesDone = checkedFiles,
              FilesTotal = manifest.Files.Length
            });
            reportTimer.Restart();
          }
        }
      }

      // A cache holding more entries than the manifest has files must contain stale paths; saving
      // rewrites it with manifest paths only.
      if (cacheChanged || cache.Count > manifest.Files.Length) {
        SaveCache(manifest, cache);
      }
      if (changes.Count != 0) {
        // Check-only mode stops here; null means the install is not complete.
        if (!applyChanges) {
          return null;
        }
        // Called only when something will be written, and before the first download or file
        // change.
        beforeChanges();
        await ApplyChangesAsync(changes, gameVersion?.Bytes.Length ?? 0, cache, progress,
            cancellationToken).ConfigureAwait(false);
        SaveCache(manifest, cache);
      }
      cancellationToken.ThrowIfCancellationRequested();
      // Any file blocked during the check or the install makes the run incomplete, and in that
      // case the version file is not written.
      if (!BlockedFiles.IsEmpty) {
        return null;
      }
      if (gameVersion != null) {
        // Commit only after every file for this server version is present and cached.
        SaveInstalledGameVersion(gameVersion.Value.Bytes);
      }
      // Runs only after a complete and unblocked synchronization.
      RemoveLegacyLauncherCopies();
      return manifest.Revision;
    }
    /// <summary>
    /// Returns true only when a different launcher was downloaded, verified by hash and found to
    /// support file updates. It returns false when there is no current ATLauncher.exe, when the
    /// current one already matches, or when the published one lacks support.
    /// </summary>
    private async Task<bool> PrepareLauncherAsync(ManifestFile launcher,
        IProgress<FileUpdateProgress> progress, CancellationToken token)
    {
      string current = ResolvePath("ATLauncher.exe");
      byte[] buffer = new byte[BufferSize];
      if (!File.Exists(current) || HasContent(current, launcher, buffer, token)) {
        return false;
      }
      // The staged file name is derived from the published hash, so a partial download can resume
      // only into the object it was meant for.
      string staged = ResolvePath(LauncherSelfUpdate.StagedPath(launcher.Sha256));
      UpdateDiskSpace storage = new UpdateDiskSpace(root);
      // Account for resuming an existing staged file and a copy of the
      // current executable kept while it is replaced.
      long requiredSpace = checked(storage.AllocationSize(launcher.Size)
          - storage.KnownAllocation(Math.Min(launcher.Size,
              ExistingBytes(new FileInfo(staged))))
          + storage.AllocationSize(new FileInfo(current).Length));
      // For example, a 10 MiB launcher with 4 MiB already staged, replacing an 8 MiB executable,
      // needs about 10 - 4 + 8 = 14 MiB, rounded to allocation units.
      storage.Require(requiredSpace);
      progress.Report(new FileUpdateProgress {
        Stage = "Обновление лаунчера",
        FilesTotal = 1,
        BytesTotal = launcher.Size
      });
      try {
        await DownloadAsync(launcher, staged, buffer, bytes => progress.Report(new FileUpdateProgress {
          Stage = "Обновление лаунчера",
          FilesTotal = 1,
          BytesDone = bytes,
          BytesTotal = launcher.Size
        }), token).ConfigureAwait(false);
        // The download has already passed the hash check; this rejects a build that cannot take
        // part in file updates, and the caller keeps the current launcher.
        if (LauncherSelfUpdate.SupportsFileUpdates(staged)) {
          return true;
        }
        Trace.TraceWarning("The published ATLauncher.exe does not support file updates.");
        return false;
      } catch (IOException error) when (IsWindowsSecurityBlock(error)) {
        // Do not leave a blocked executable for a later launch to trip over.
        TryDelete(staged);
        throw;
      }
    }
    /// <summary>
    /// Matches the same two Win32 codes, whether they come as a Win32Exception's native code or
    /// packed into an HResult with the 0x8007 Win32 facility prefix.
    /// </summary>
    internal static bool IsWindowsSecurityBlock(Exception error)
    {
      Win32Exception windowsError = error as Win32Exception;
      if (windowsError != null) {
        return windowsError.NativeErrorCode == 0xE1 || windowsError.NativeErrorCode == 0xE2;
      }
      return error.HResult == unchecked((int)0x800700E1)
          || error.HResult == unchecked((int)0x800700E2);
    }
    /// <summary>
    /// True only for the two HResult values listed; any other I/O error gives false.
    /// </summary>
    internal static bool IsDiskFull(IOException error)
    {
      return error.HResult == unchecked((int)0x80070070)
          || error.HResult == unchecked((int)0x80070027);
    }
    /// <summary>
    /// Returns the logical length of a plain existing file, else 0, which gives no resume or
    /// replacement credit in the space estimates.
    /// </summary>
    private static long ExistingBytes(FileInfo file)
    {
      // Sparse, compressed, or encrypted allocations can make the logical size
      // several times larger than the physical bytes it consumes. Do not give
      // such files partial-resume credit when calculating required space.
      if (file == null || !file.Exists
          || (file.Attributes & (FileAttributes.SparseFile | FileAttributes.ReparsePoint
          | FileAttributes.Compressed | FileAttributes.Encrypted)) != 0) {
        return 0;
      }
      return file.Length;
    }
    /// <summary>
    /// Failures are ignored. This includes a reparse point rejection from ResolvePath, which is an
    /// IOException.
    /// </summary>
    private void RemoveLegacyLauncherCopies()
    {
      // These were produced by previous self-update strategies. Removing them
      // recovers their disk space.
      foreach (string path in new[] { "ATLauncher_OLD", "ATLauncher_OLD.exe", "ATLauncher.exe_old" }) {
        try {
          File.Delete(ResolvePath(path));
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
      }
    }

    /// <summary>
    /// The cached manifest is read once and reused for every attempt as the If-None-Match
    /// validator.
    /// </summary>
    private async Task<Manifest> ReadManifestAsync(CancellationToken token)
    {
      var cached = TryReadManifestCache();
      // Makes at most three attempts, waiting 1 s and then 2 s. The third failure, or any failure
      // after the caller cancels, propagates.
      for (int attempt = 1; ; attempt++) {
        try {
          return await RequestManifestAsync(cached, token).ConfigureAwait(false);
        } catch (Exception error) when (attempt < 3 && !token.IsCancellationRequested
            && IsTransientRequestFailure(error)) {
          // The delay honours the caller's token, so cancelling during a back-off throws at once.
          await Task.Delay(TimeSpan.FromSeconds(attempt), token).ConfigureAwait(false);
        }
      }
    }
    /// <summary>
    /// A cancellation reaching this point comes from the 30 s timeout, because caller cancellation
    /// is excluded by ReadManifestAsync, so it counts as transient along with any IOException.
    /// </summary>
    private static bool IsTransientRequestFailure(Exception error)
    {
      if (error is OperationCanceledException || error is IOException) {
        return true;
      }
      // Any other exception type, including InvalidDataException from a bad manifest, is never
      // retried.
      var requestError = error as HttpRequestException;
      if (requestError == null) {
        return false;
      }
      // An HTTP protocol error is a server response, not a failed request.
      var webError = requestError.InnerException as WebException;
      // Only a connection-level WebException is retried. Certificate and TLS failures would
      // repeat, and an HTTP error status is a real server answer.
      return webError != null && webError.Status != WebExceptionStatus.TrustFailure
          && webError.Status != WebExceptionStatus.SecureChannelFailure
          && webError.Status != WebExceptionStatus.ProtocolError;
    }
    /// <summary>
    /// A conditional GET. A 304 reuses the locally cached manifest, and otherwise the body is read
    /// with a size cap, parsed, and cached when the server sent an ETag.
    /// </summary>
    private async Task<Manifest> RequestManifestAsync(
        Tuple<EntityTagHeaderValue, Manifest> cached, CancellationToken token)
    {
      using(CancellationTokenSource timeout =
          CancellationTokenSource.CreateLinkedTokenSource(token)) {
        // Bounds the time to the response headers; each body read below restarts the same timer.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using (HttpResponseMessage response = await GetResponseAsync(
            new Uri(repository, "manifest.json"), timeout.Token, headers => {
              headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
              if (cached != null) {
                headers.IfNoneMatch.Add(cached.Item1);
              }
            }).ConfigureAwait(false)) {
          // A 304 without a cached copy is not a success status, so EnsureSuccessStatusCode throws
          // for it.
          if (response.StatusCode == HttpStatusCode.NotModified && cached != null) {
            return cached.Item2;
          }
          response.EnsureSuccessStatusCode();
          // Keep the timeout active while the bounded body is received.
          using (timeout.Token.Register(response.Dispose)) {
            byte[] bytes;
            using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (MemoryStream output = new MemoryStream()) {
              byte[] buffer = new byte[BufferSize];
              for (;;) {
                // Calling CancelAfter again resets the timer, so the 30 s limit applies to each
                // read and not to the whole body.
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                int read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)
                    .ConfigureAwait(false);
                if (read == 0) {
                  break;
                }
                // Checked before writing, so the buffer never grows beyond ManifestLimit.
                if (output.Length + read > ManifestLimit) {
                  throw new InvalidDataException("Список файлов превышает допустимый размер.");
                }
                output.Write(buffer, 0, read);
              }
              bytes = output.ToArray();
            }
            // Parsing comes before caching, so a manifest that fails validation is never stored.
            Manifest manifest = ParseManifest(bytes);
            // Without an ETag the manifest is not cached locally.
            if (response.Headers.ETag != null) {
              // The field order of the record (repository URI, ETag text, length, bytes) must
              // match what TryReadManifestCache reads.
              TrySave("manifest.cache", writer => {
                writer.Write(repository.AbsoluteUri);
                // Store the opaque validator as received, without weak/quoted parsing.
                writer.Write(response.Headers.ETag.ToString());
                writer.Write(bytes.Length);
                writer.Write(bytes);
              });
            }
            return manifest;
          }
        }
      }
    }
    /// <summary>
    /// Each attempt builds a new request, because a request message cannot be sent twice. The loop
    /// repeats at most once, after the first SecureChannelFailure on the default client.
    /// </summary>
    private async Task<HttpResponseMessage> GetResponseAsync(Uri uri,
        CancellationToken token, Action<HttpRequestHeaders> setHeaders)
    {
      for (int attempt = 0; ; attempt++) {
        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);
        try {
          setHeaders(request.Headers);
          // With ResponseHeadersRead, the call returns once the headers arrive and the body is
          // still unread; the caller owns and disposes the response.
          return await (useTls12 ? Tls12Http.Value : Http).SendAsync(request,
              HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        } catch (HttpRequestException error) when (!useTls12 && attempt == 0
            && IsTlsProtocolFailure(error)) {
          // The switch is permanent for this instance, so later requests, including parallel
          // downloads, go straight to the TLS 1.2 client.
          useTls12 = true;
        } finally {
          request.Dispose();
        }
      }
    }
    /// <summary>
    /// Only a SecureChannelFailure inside a WebException counts; certificate trust failures do not
    /// trigger the TLS 1.2 retry.
    /// </summary>
    private static bool IsTlsProtocolFailure(HttpRequestException error)
    {
      return (error.InnerException as WebException)?.Status
          == WebExceptionStatus.SecureChannelFailure;
    }
    /// <summary>
    /// Returns null on any mismatch or read failure. A truncated file raises EndOfStreamException,
    /// which is an IOException and so is covered by the catch.
    /// </summary>
    private Tuple<EntityTagHeaderValue, Manifest> TryReadManifestCache()
    {
      try {
        using (BinaryReader reader = new BinaryReader(
            File.OpenRead(ResolvePath(WorkFolder + "/manifest.cache")))) {
          EntityTagHeaderValue etag;
          // Manifest caches may come only from the same repository as the
          // trusted local URL. Never compare files against a foreign origin.
          if (reader.BaseStream.Length > ManifestLimit + 8192
              || reader.ReadString() != repository.AbsoluteUri
              || !EntityTagHeaderValue.TryParse(reader.ReadString(), out etag)
              || etag.Tag == "*") {
            return null;
          }
          // The stored length must equal exactly the bytes left in the file, which rejects both
          // truncated and padded caches.
          int length = reader.ReadInt32();
          if (length <= 0 || length > ManifestLimit
              || reader.BaseStream.Length - reader.BaseStream.Position != length) {
            return null;
          }
          // The cached bytes go through the same validation as a fresh download, so a cache
          // tampered with locally is still checked.
          return Tuple.Create(etag, ParseManifest(reader.ReadBytes(length)));
        }
      } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException
          || error is SerializationException || error is FormatException
          || error is InvalidDataException) {
        return null;
      }
    }
    /// <summary>
    /// Throws InvalidDataException unless the schema is 1, the revision is at least 1, there are at
    /// most 300000 files, every entry is valid and unique, both game clients are listed, and no
    /// path is both a file and a folder.
    /// </summary>
    private static Manifest ParseManifest(byte[] bytes)
    {
      using (MemoryStream stream = new MemoryStream(bytes, false)) {
        Manifest manifest = new DataContractJsonSerializer(typeof(Manifest)).ReadObject(stream)
            as Manifest;
        if (manifest == null || manifest.Schema != 1 || manifest.Revision < 1
            || manifest.Files == null || manifest.Files.Length > 300000) {
          throw new InvalidDataException("Недопустимый список файлов обновления.");
        }
        // Paths are unique regardless of case, matching the case-insensitive file system lookups
        // used elsewhere.
        HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Maps each hash to its size. Files sharing a hash are downloaded once as a single object,
        // so they must also agree on the size.
        Dictionary<string, long> objectSizes = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (ManifestFile file in manifest.Files) {
          long oldSize;
          if (file == null || !IsManagedPath(file.Path) || file.Size < 0
              || file.Sha256 == null || !HashPattern.IsMatch(file.Sha256) || !paths.Add(file.Path)
              || (objectSizes.TryGetValue(file.Sha256, out oldSize) && oldSize != file.Size)) {
            throw new InvalidDataException("Список файлов обновления содержит недопустимую запись.");
          }
          objectSizes[file.Sha256] = file.Size;
          // Splits off the folder and the name, for example "Data/Maps/a.dat" gives Directory
          // "Data/Maps" and Name "a.dat", and "Atlantica.exe" gives Directory "".
          int separator = file.Path.LastIndexOf('/');
          file.Directory = separator < 0 ? "" : file.Path.Substring(0, separator);
          file.Name = file.Path.Substring(separator + 1);
        }
        // The launcher entry must be exactly "ATLauncher.exe", between 1 byte and 128 MiB, with a
        // valid hash. IsManagedPath refuses the ATLauncher prefix, so the launcher can only arrive
        // through this entry.
        if (manifest.Launcher != null && (manifest.Launcher.Path != "ATLauncher.exe"
            || manifest.Launcher.Size <= 0 || manifest.Launcher.Size > 128L * 1024 * 1024
            || manifest.Launcher.Sha256 == null || !HashPattern.IsMatch(manifest.Launcher.Sha256))) {
          throw new InvalidDataException("Недопустимая запись обновления лаунчера.");
        }
        // Both the Win32 and the x64 executables must be listed; a manifest that lacks either is
        // refused as a whole.
        if (!paths.Contains("Atlantica.exe") || !paths.Contains("Atlantica_64.exe")) {
          throw new InvalidDataException("В списке обновления отсутствует Win32 или x64 клиент.");
        }
        // Walks every folder prefix of each path, for example "Data/Maps/a.dat" checks "Data/Maps"
        // and then "Data". If any prefix is itself a listed file, the manifest is refused. Empty
        // segments are already excluded, so no separator is at index 0.
        foreach (string path in paths) {
          for (int separator = path.LastIndexOf('/'); separator >= 0;
              separator = path.LastIndexOf('/', separator - 1)) {
            if (paths.Contains(path.Substring(0, separator))) {
              throw new InvalidDataException("Путь обновления одновременно указан как файл и как папка.");
            }
          }
        }
        return manifest;
      }
    }
    private static bool IsManagedPath(string path)
    {
      // Caps the total at 512 characters and each segment at 255.
      if (string.IsNullOrWhiteSpace(path) || path.Length > 512) {
        return false;
      }
      // Splitting on "/" alone means "a//b", a leading or trailing slash, "." and ".." all fail
      // below, because of an empty segment or a trailing dot.
      string[] parts = path.Split('/');
      foreach (string part in parts) {
        if (part.Length == 0 || part.Length > 255 || part.EndsWith(".") || part.EndsWith(" ")
            || part.IndexOfAny(InvalidNameChars) >= 0 || ReservedDevice.IsMatch(part)
            || part.StartsWith(".atlauncher-", StringComparison.OrdinalIgnoreCase)) {
          return false;
        }
      }
      // Never let a manifest cover game-generated data. These names guard against
      // a compromised update feed managing ordinary user state.
      string file = parts[parts.Length - 1];
      // Game-owned data is excluded by top folder, exact file name, the ATLauncher prefix and the
      // listed extensions, so a manifest can neither overwrite nor delete it.
      return !LocalFolders.Contains(parts[0]) && !LocalFiles.Contains(file)
          && !file.StartsWith("ATLauncher", StringComparison.OrdinalIgnoreCase)
          && !LocalExtensions.Any(ext => file.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
    }
    private string ResolvePath(string relative)
    {
      return ResolvePath(root, relative);
    }
    /// <summary>
    /// Combines one segment at a time and checks each prefix, so a junction or symbolic link at any
    /// level, including the root, throws IOException. Parts that do not exist yet are allowed.
    /// </summary>
    internal static string ResolvePath(string directory, string relative)
    {
      string current = directory;
      RejectReparsePoint(current);
      foreach (string part in relative.Split('/')) {
        current = Path.Combine(current, part);
        RejectReparsePoint(current);
      }
      return current;
    }
    /// <summary>
    /// A missing file or folder is not an error, because update targets are often created later.
    /// </summary>
    private static void RejectReparsePoint(string path)
    {
      try {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
          throw new IOException("Путь обновления содержит ссылку: " + path);
        }
      } catch (FileNotFoundException) {
      } catch (DirectoryNotFoundException) {
      }
    }
    /// <summary>
    /// Executables and DLLs always take the full hash path, even when their stamp matches.
    /// </summary>
    private static bool IsExecutable(string path)
    {
      return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
          || path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns null when the file is missing after install, which the caller turns into an
    /// IOException.
    /// </summary>
    private static FileStamp ReadStamp(string path, string hash)
    {
      FileInfo file = new FileInfo(path);
      if (!file.Exists) {
        return null;
      }
      return MakeStamp(file, hash);
    }
    /// <summary>
    /// Includes the expected hash, so a stamp no longer matches once the manifest publishes new
    /// content, even if the file on disk is untouched.
    /// </summary>
    private static FileStamp MakeStamp(FileInfo file, string hash)
    {
      return new FileStamp(file.Length, file.LastWriteTimeUtc.Ticks, file.CreationTimeUtc.Ticks, hash);
    }
    /// <summary>
    /// Returns false when the length differs, without reading any data. Otherwise it hashes the
    /// whole file, checking for cancellation after each 64 KiB chunk.
    /// </summary>
    private static bool HasContent(string path, ManifestFile file, byte[] buffer,
        CancellationToken token)
    {
      using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
          FileShare.Read, BufferSize, FileOptions.SequentialScan)) {
        if (stream.Length != file.Size) {
          return false;
        }
        using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)) {
          for (int read; (read = stream.Read(buffer, 0, buffer.Length)) != 0; ) {
            token.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
          }
          // BitConverter gives uppercase hex with dashes; after the dashes are removed, the
          // case-insensitive compare matches the lowercase hash in the manifest.
          return string.Equals(BitConverter.ToString(hash.GetHashAndReset()).Replace("-", ""),
              file.Sha256, StringComparison.OrdinalIgnoreCase);
        }
      }
    }
    /// <summary>
    /// The record layout is a count, then for each entry the path, size, modified ticks, created
    /// ticks and hash, matching SaveCache. On any error the result is empty, so every file loses
    /// its quick path and is hashed again.
    /// </summary>
    private Dictionary<string, FileStamp> ReadCache()
    {
      Dictionary<string, FileStamp> cache =
          new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
      try {
        using (BinaryReader reader = new BinaryReader(
            File.OpenRead(ResolvePath(WorkFolder + "/verified.cache")))) {
          if (reader.BaseStream.Length > ManifestLimit) {
            return cache;
          }
          // A count outside 0 to 300000 is treated as a corrupt file rather than allocated.
          int count = reader.ReadInt32();
          if (count < 0 || count > 300000) {
            return cache;
          }
          for (int index = 0; index < count; index++) {
            cache[reader.ReadString()] = new FileStamp(reader.ReadInt64(), reader.ReadInt64(),
                reader.ReadInt64(), reader.ReadString());
          }
          return cache;
        }
      } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException
          || error is FormatException) {
        // A fresh dictionary is returned so entries read before the failure are discarded.
        return new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
      }
    }
    private void SaveCache(Manifest manifest, ConcurrentDictionary<string, FileStamp> cache)
    {
      TrySave("verified.cache", writer => {
        // Writes entries for current manifest paths only, in manifest order, which also prunes
        // paths that left the manifest.
        ManifestFile[] files = manifest.Files.Where(file => cache.ContainsKey(file.Path)).ToArray();
        writer.Write(files.Length);
        foreach (ManifestFile file in files) {
          FileStamp stamp = cache[file.Path];
          writer.Write(file.Path);
          writer.Write(stamp.Size);
          writer.Write(stamp.Modified);
          writer.Write(stamp.Created);
          writer.Write(stamp.Hash);
        }
      });
    }
    /// <summary>
    /// Writes to a new temporary file and then swaps it in, so a reader never sees a half-written
    /// cache. The caches are optional, so I/O and access failures are ignored.
    /// </summary>
    private void TrySave(string name, Action<BinaryWriter> write)
    {
      string temporary = Path.Combine(work, Guid.NewGuid().ToString("N") + ".tmp");
      try {
        string target = ResolvePath(WorkFolder + "/" + name);
        using (BinaryWriter writer = new BinaryWriter(new FileStream(temporary,
            FileMode.CreateNew, FileAccess.Write, FileShare.None))) {
          // The writer is closed before Replace, because the file must be flushed and unlocked
          // before it can be moved.
          write(writer);
        }
        // After a successful move the temporary file is gone, and TryDelete in finally does
        // nothing.
        Replace(temporary, target);
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {
      } finally {
        TryDelete(temporary);
      }
    }
    /// <summary>
    /// Estimates the peak disk space the install needs and calls Require with it. The net growth of
    /// all groups and the version file are added up, and then the six largest transient peaks are
    /// added, since at most six groups are in progress at once.
    /// </summary>
    private void RequireUpdateSpace((ManifestFile File, long Existing)[][] groups, int versionBytes)
    {
      UpdateDiskSpace storage = new UpdateDiskSpace(root);
      List<long> peaks = new List<long>(groups.Length);
      long required = storage.AllocationSize(versionBytes);
      string partsFolder = ResolvePath(WorkFolder + "/parts");
      foreach (var group in groups) {
        ManifestFile source = group[0].File;
        long size = storage.AllocationSize(source.Size);
        string part = Path.Combine(partsFolder, source.Sha256 + ".part");
        long resumed = 0;
        try {
          // A partial file blocked by security gets no resume credit, and the estimate carries on.
          resumed = storage.KnownAllocation(Math.Min(source.Size,
              ExistingBytes(new FileInfo(part))));
        } catch (IOException error) when (IsWindowsSecurityBlock(error)) {
        }
        // Each destination but the last receives a copy of the part while its
        // old file still exists; the last one receives the part itself.
        long growth = checked(size - resumed);
        // For example, with an allocation size of 100, no resumed part and old files of 40 and 60:
        // the peak becomes 200 while a copy sits beside the part, growth goes to 160 after the
        // first install and ends at 100. The net is then 100 and the extra peak is 100.
        long peak = growth;
        for (int index = 0; index + 1 < group.Length; index++) {
          peak = Math.Max(peak, checked(growth + size));
          growth = checked(growth + (size - storage.KnownAllocation(group[index].Existing)));
        }
        // The final destination takes the part itself by rename, so only the space of the old file
        // it replaces is freed.
        growth = checked(growth - storage.KnownAllocation(group[group.Length - 1].Existing));
        // Net shrinkage is not credited, so other groups do not count on space that may not yet be
        // free.
        long net = Math.Max(0, growth);
        required = checked(required + net);
        // Only the excess over the group's lasting net growth is kept, so the same bytes are not
        // counted twice.
        peaks.Add(checked(peak - net));
      }
      // Takes the largest peaks, up to the number of workers, since only that many groups can be
      // in flight together.
      storage.Require(checked(required
          + peaks.OrderByDescending(bytes => bytes).Take(ConcurrentDownloads).Sum()));
    }
    /// <summary>
    /// The part is named by hash alone, so every path with the same content shares one resumable
    /// file.
    /// </summary>
    private string PartPath(ManifestFile file)
    {
      return ResolvePath(WorkFolder + "/parts/" + file.Sha256 + ".part");
    }
    /// <summary>
    /// Downloads each distinct object once on up to six workers and installs it to every path that
    /// needs it. Each new stamp is put in the shared cache, and security blocks are recorded per
    /// path. Any other failure stops all workers and is rethrown after they finish.
    /// </summary>
    private async Task ApplyChangesAsync(List<(ManifestFile File, long Existing)> changes,
        int versionBytes, ConcurrentDictionary<string, FileStamp> cache,
        IProgress<FileUpdateProgress> progress, CancellationToken token)
    {
      // Files with the same content are downloaded once and installed to every path.
      var groups = changes.GroupBy(change => change.File.Sha256, StringComparer.Ordinal)
          .Select(group => group.ToArray()).ToArray();
      // The space check runs before any download, so a full disk fails early and leaves nothing
      // half installed.
      RequireUpdateSpace(groups, versionBytes);
      // Progress counts each shared object once, by the size of its first file.
      long totalBytes = groups.Sum(files => files[0].File.Size);
      // Holds one byte counter per group, updated under the lock, so the summed progress stays
      // right however the workers interleave.
      long[] downloaded = new long[groups.Length];
      int filesDone = 0;
      // Starts at -1 so the first Interlocked.Increment hands out group 0; each group goes to
      // exactly one worker.
      int next = -1;
      object reportLock = new object();
      Stopwatch timer = Stopwatch.StartNew();
      // Holds only the first failure; later ones come from the shared cancellation and are
      // dropped.
      ExceptionDispatchInfo failure = null;
      using (CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(token)) {
        // Every call stores the group's bytes and installed count, but a report is sent only every
        // 150 ms or when all files are installed.
        void ReportProgress(int index, long bytes, int installed = 0)
        {
          lock (reportLock) {
            downloaded[index] = bytes;
            filesDone += installed;
            if (timer.ElapsedMilliseconds < 150 && filesDone != changes.Count) {
              return;
            }
            progress.Report(new FileUpdateProgress {
              Stage = "Обновление файлов",
              FilesDone = filesDone,
              FilesTotal = changes.Count,
              BytesDone = downloaded.Sum(),
              BytesTotal = totalBytes
            });
            timer.Restart();
          }
        }

        // Each worker takes groups until none remain or the shared source is cancelled, and uses
        // its own buffer so that concurrent hashing and downloads do not share memory.
        async Task DownloadGroupsAsync()
        {
          byte[] buffer = new byte[BufferSize];
          try {
            while (!stop.IsCancellationRequested) {
              int index = Interlocked.Increment(ref next);
              if (index >= groups.Length) {
                return;
              }
              var group = groups[index];
              ManifestFile source = group[0].File;
              int installed = 0;
              string part = null;
              try {
                part = PartPath(source);
                // The part is downloaded and verified by hash before any destination is touched.
                await DownloadAsync(source, part, buffer, bytes => ReportProgress(index, bytes),
                    stop.Token).ConfigureAwait(false);
                for (; installed < group.Length; installed++) {
                  stop.Token.ThrowIfCancellationRequested();
                  ManifestFile file = group[installed].File;
                  string path = ResolvePath(file.Path);
                  Directory.CreateDirectory(Path.GetDirectoryName(path));
                  // Every destination but the last gets a copy, so the part still exists for the
                  // next one; the last one takes the part itself.
                  InstallPart(part, path, installed + 1 == group.Length);
                  // The stamp is read back from the installed file, so the next run can skip
                  // hashing it.
                  cache[file.Path] = ReadStamp(path, file.Sha256)
                      ?? throw new IOException("После обновления отсутствует файл " + file.Path + ".");
                  ReportProgress(index, source.Size, 1);
                }
              } catch (IOException error) when (IsWindowsSecurityBlock(error)) {
                // Marks the destinations not yet installed as blocked and deletes the part. The
                // worker then moves on to the next group, as a security block does not stop the
                // run.
                for (; installed < group.Length; installed++) {
                  BlockedFiles[group[installed].File.Path] = error;
                }
                if (part != null) {
                  TryDelete(part);
                }
              }
            }
          } catch (Exception error) {
            // Only the first captured failure is kept, and cancelling the shared source makes
            // every other worker stop at its next check.
            Interlocked.CompareExchange(ref failure, ExceptionDispatchInfo.Capture(error), null);
            stop.Cancel();
          }
        }

        progress.Report(new FileUpdateProgress {
          Stage = "Обновление файлов",
          FilesTotal = changes.Count,
          BytesTotal = totalBytes
        });
        // Never starts more workers than there are groups; for example, two groups give only two
        // workers.
        await Task.WhenAll(Enumerable.Range(0, Math.Min(ConcurrentDownloads, groups.Length))
            .Select(_ => DownloadGroupsAsync())).ConfigureAwait(false);
        // Caller cancellation is reported before any worker failure, since that failure may only
        // be a result of the cancellation.
        token.ThrowIfCancellationRequested();
        // ExceptionDispatchInfo rethrows the original exception with its original stack trace.
        failure?.Throw();
      }
    }
    /// <summary>
    /// The last destination receives the part by replace or move. Earlier ones receive a copy
    /// through a temporary file, so a target is never left half written.
    /// </summary>
    private void InstallPart(string part, string path, bool lastDestination)
    {
      if (lastDestination) {
        Replace(part, path);
        return;
      }
      // Copying straight over the target would expose a partly written file, so the copy goes to a
      // temporary file first and is swapped in.
      string temporary = Path.Combine(work, Guid.NewGuid().ToString("N") + ".tmp");
      try {
        File.Copy(part, temporary);
        Replace(temporary, path);
      } finally {
        TryDelete(temporary);
      }
    }
    /// <summary>
    /// Objects are named by their SHA-256, so a download that does not hash to its name is deleted
    /// rather than installed or resumed.
    /// </summary>
    private async Task DownloadAsync(ManifestFile file, string path, byte[] buffer,
        Action<long> progress, CancellationToken token)
    {
      // A part that already has the full size is downloaded again from the start; only a shorter
      // part is resumed.
      await DownloadPartAsync(file, path, buffer, progress, token).ConfigureAwait(false);
      // Deleting a part that fails the hash check keeps it from being resumed or installed on a
      // later try.
      if (!HasContent(path, file, buffer, token)) {
        TryDelete(path);
        throw new InvalidDataException("Загруженный файл повреждён: " + file.Path);
      }
    }
    /// <summary>
    /// Fills the part file with the object's bytes, resuming from its current length when it is
    /// shorter than the expected size. Each read is timed out after 30 s, and the method throws if
    /// the server sends the wrong range or the wrong total.
    /// </summary>
    private async Task DownloadPartAsync(ManifestFile file, string part, byte[] buffer,
        Action<long> progress, CancellationToken token)
    {
      FileInfo existing = new FileInfo(part);
      // For example, a 10 MiB part of a 25 MiB object asks for bytes from 10485760 onward. A part
      // that is missing, complete or too long starts over at 0, and opening with FileMode.Create
      // then truncates it.
      long offset = existing.Exists && existing.Length < file.Size ? existing.Length : 0;
      using (CancellationTokenSource timeout =
          CancellationTokenSource.CreateLinkedTokenSource(token)) {
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using (HttpResponseMessage response = await GetResponseAsync(
            new Uri(repository, "objects/" + file.Sha256), timeout.Token, headers => {
              // Only a resumed download sends a Range header; a fresh one asks for the whole
              // object.
              if (offset > 0) {
                headers.Range = new RangeHeaderValue(offset, null);
              }
            }).ConfigureAwait(false)) {
          response.EnsureSuccessStatusCode();
          // A 206 must describe exactly the requested range in bytes: the start equals the offset
          // and the total equals the manifest size.
          if (response.StatusCode == HttpStatusCode.PartialContent) {
            ContentRangeHeaderValue range = response.Content.Headers.ContentRange;
            if (range == null || range.From != offset || range.Length != file.Size
                || !string.Equals(range.Unit, "bytes", StringComparison.OrdinalIgnoreCase)) {
              throw new IOException("Ответ сервера не соответствует запрошенной части: " + file.Path);
            }
          } else if (response.StatusCode == HttpStatusCode.OK) {
            // A 200 means the server sent the whole object, so the part is rewritten from the
            // start.
            offset = 0;
          } else {
            // Any other 2xx status is treated as a failed download.
            throw new IOException("Сервер не вернул файл: " + file.Path);
          }
          // Keep the timeout active while the body is received.
          using (timeout.Token.Register(response.Dispose))
          using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
          using (FileStream output = new FileStream(part,
              offset == 0 ? FileMode.Create : FileMode.Open, FileAccess.Write, FileShare.None,
              BufferSize, true)) {
            // In resume mode the file is opened without truncation and writing continues right
            // after the bytes already present.
            output.Position = offset;
            // Reports the resumed amount at once, so progress does not start from zero on a
            // resumed download.
            progress(offset);
            for (;;) {
              // Resets the timer for each read, as in RequestManifestAsync, so a slow but steady
              // transfer is never cut off.
              timeout.CancelAfter(TimeSpan.FromSeconds(30));
              int read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)
                  .ConfigureAwait(false);
              if (read == 0) {
                break;
              }
              // Stops before writing if the server sends more than the manifest size.
              if (offset + read > file.Size) {
                throw new IOException("Файл больше заявленного размера: " + file.Path);
              }
              await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
              offset += read;
              progress(offset);
            }
            // A body that ends early throws. The part stays on disk, so a later attempt can resume
            // from its length.
            if (offset != file.Size) {
              throw new IOException("Загрузка прервана: " + file.Path);
            }
          }
        }
      }
    }
    /// <summary>
    /// File.Replace needs an existing target, so a new target is moved into place instead; no
    /// backup copy is kept.
    /// </summary>
    private static void Replace(string temporary, string target)
    {
      if (File.Exists(target)) {
        File.Replace(temporary, target, null);
      } else {
        File.Move(temporary, target);
      }
    }
    /// <summary>
    /// A missing file, a locked file and denied access are all ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
      try {
        File.Delete(path);
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {
      }
    }

    /// <summary>
    /// Deserialized with DataContractJsonSerializer; the required members must be present in the
    /// JSON or reading fails.
    /// </summary>
    [DataContract]
    private sealed class Manifest
    {
      [DataMember(Name = "schema", IsRequired = true)]
      public int Schema { get; set; }
      [DataMember(Name = "revision", IsRequired = true)]
      public int Revision { get; set; }
      [DataMember(Name = "launcher", EmitDefaultValue = false)]
      public ManifestFile Launcher { get; set; }
      [DataMember(Name = "gameVersion", EmitDefaultValue = false)]
      public string GameVersion { get; set; }
      /// <summary>
      /// Defaults to empty, but ParseManifest still rejects a manifest whose files value ends up
      /// null.
      /// </summary>
      [DataMember(Name = "files", IsRequired = true)]
      public ManifestFile[] Files { get; set; } = Array.Empty<ManifestFile>();
    }

    /// <summary>
    /// One entry of the manifest, also used for the launcher entry.
    /// </summary>
    [DataContract]
    private sealed class ManifestFile
    {
      /// <summary>
      /// Directory and Name are not data members; ParseManifest fills them from the path.
      /// </summary>
      public string Directory { get; set; } = "";
      public string Name { get; set; } = "";
      [DataMember(Name = "path", IsRequired = true)]
      public string Path { get; set; } = "";
      [DataMember(Name = "size", IsRequired = true)]
      public long Size { get; set; }
      [DataMember(Name = "sha256", IsRequired = true)]
      public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// Snapshot of a verified file used to skip hashing when nothing has changed; it is saved in
    /// the stamp cache file.
    /// </summary>
    private sealed class FileStamp
    {
      public readonly long Size;
      public readonly long Modified;
      public readonly long Created;
      public readonly string Hash;

      public FileStamp(long size, long modified, long created, string hash)
      {
        Size = size;
        Modified = modified;
        Created = created;
        Hash = hash;
      }

      /// <summary>
      /// All four fields must be equal. Any change in size, modification time, creation time or
      /// expected hash forces a full hash.
      /// </summary>
      public bool Matches(FileStamp other)
      {
        return Size == other.Size && Modified == other.Modified && Created == other.Created
            && Hash == other.Hash;
      }
    }
  }
}
