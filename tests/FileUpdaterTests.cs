/*
 * Integration tests that run FileUpdater end to end against a real HTTP server. The constructor
 * builds the repository and game folders, starts nginx on a free loopback port, waits until it
 * accepts connections and points the game folder's update-url file at it. Publish writes
 * content-addressed objects and a manifest into the served folder. Synchronize builds a fresh
 * FileUpdater on each call, so only what is on disk carries over between runs. Each test then
 * checks the game folder, the launcher's exit code or the exception type.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ATLauncher.Services;
using Xunit;

namespace ATLauncher.Tests
{
  /// <summary>
  /// Each test gets its own nginx, configured as stubs/nginx.conf, serving site/ of a temporary
  /// folder; the repository is site/files/ and the game folder game/.
  /// </summary>
  public sealed class FileUpdaterTests : IDisposable
  {
    /// <summary>
    /// The trailing space lets a test append more paths, because RefusedManifestWritesNothing
    /// splits the list on spaces.
    /// </summary>
    private const string Clients = "Atlantica.exe Atlantica_64.exe ";
    private static readonly byte[] Win32 = Encoding.UTF8.GetBytes("win32 client");
    private static readonly byte[] X64 = Encoding.UTF8.GetBytes("x64 client");

    /// <summary>
    /// A new GUID folder per test class instance; xUnit creates one instance per test, so tests
    /// never share files or servers.
    /// </summary>
    private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string repository;
    private readonly string game;
    private readonly Process nginx;

    public FileUpdaterTests()
    {
      repository = Path.Combine(temp, "site", "files");
      game = Path.Combine(temp, "game");
      Directory.CreateDirectory(Path.Combine(repository, "objects"));
      Directory.CreateDirectory(game);
      // Binding port 0 makes the OS choose a free port; the listener is stopped so that nginx can
      // bind the same port.
      TcpListener free = new TcpListener(IPAddress.Loopback, 0);
      free.Start();
      int port = ((IPEndPoint)free.LocalEndpoint).Port;
      free.Stop();
      // With daemon and master_process off, nginx stays the started process, so Kill in Dispose
      // stops it. The relative paths resolve against the -p prefix, so root site serves /files
      // from the repository folder.
      File.WriteAllText(Path.Combine(temp, "nginx.conf"),
          "daemon off; master_process off; pid nginx.pid; error_log stderr;\n"
          + "events {}\n"
          + "http { access_log off; default_type application/octet-stream;\n"
          + "  server { listen 127.0.0.1:" + port + "; root site; } }\n");
      nginx = Process.Start(new ProcessStartInfo("nginx",
          "-p " + temp + "/ -e stderr -c nginx.conf") { UseShellExecute = false });
      // Attempts 0 to 99 are caught and retried 50 ms apart, about five seconds in all; the
      // exception filter lets the SocketException of attempt 100 escape and fail the test.
      for (int attempt = 0; ; attempt++) {
        try {
          using (new TcpClient("127.0.0.1", port)) {
            break;
          }
        } catch (SocketException) when (attempt < 100) {
          Thread.Sleep(50);
        }
      }
      // Written without a trailing slash; the Theory below shows ReadRepository adds one.
      File.WriteAllText(Path.Combine(game, FileUpdater.UrlFile),
          "http://127.0.0.1:" + port + "/files");
    }

    public void Dispose()
    {
      // nginx is stopped first, because it writes its pid file inside temp and the folder is
      // deleted right after.
      nginx.Kill();
      nginx.WaitForExit();
      Directory.Delete(temp, true);
    }

    /// <summary>
    /// Writes each object under its hash and a schema 1 manifest listing them.
    /// </summary>
    private void Publish(int revision, string gameVersion, byte[] launcher,
        params (string Path, byte[] Bytes)[] files)
    {
      // Stores the bytes under their hash and returns the manifest entry, so equal contents share
      // one object file.
      string Entry(string path, byte[] bytes)
      {
        string hash = Hash(bytes);
        File.WriteAllBytes(Path.Combine(repository, "objects", hash), bytes);
        return "{\"path\":\"" + path + "\",\"size\":" + bytes.Length + ",\"sha256\":\""
            + hash + "\"}";
      }
      // The game version goes into the manifest as Base64 of its UTF-8 bytes; the first test
      // expects the raw text, "1042\n", in the installed version file.
      File.WriteAllText(Path.Combine(repository, "manifest.json"),
          "{\"schema\":1,\"revision\":" + revision
          + (gameVersion == null ? ""
              : ",\"gameVersion\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(gameVersion)) + "\"")
          + (launcher == null ? "" : ",\"launcher\":" + Entry("ATLauncher.exe", launcher))
          + ",\"files\":[" + string.Join(",", files.Select(file => Entry(file.Path, file.Bytes)))
          + "]}");
    }

    private static string Hash(byte[] bytes)
    {
      using (SHA256 sha = SHA256.Create()) {
        // BitConverter yields pairs such as "AB-CD"; removing dashes and lowering gives 64
        // lowercase hex digits.
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
      }
    }

    private string Game(string path)
    {
      return Path.Combine(game, path);
    }

    private Task<int?> Synchronize(bool fullCheck, bool applyChanges = true,
        Action beforeChanges = null)
    {
      // A Progress<T> with no handler discards reports, which these tests do not inspect.
      return new FileUpdater(game, FileUpdater.ReadRepository(game)).SynchronizeAsync(fullCheck,
          applyChanges, beforeChanges ?? (() => { }), new Progress<FileUpdateProgress>(),
          CancellationToken.None);
    }

    private string[] GameFiles()
    {
      // Leaves out the work folder and the URL file, so the result holds only files the update
      // wrote or the user placed.
      return Directory.GetFiles(game, "*", SearchOption.AllDirectories)
          .Where(file => !file.Contains(FileUpdater.WorkFolder) && !file.EndsWith(FileUpdater.UrlFile))
          .ToArray();
    }

    [Fact]
    public async Task UpdateInstallsMissingAndChangedFilesAndTheGameVersion()
    {
      byte[] shared = Encoding.UTF8.GetBytes("shared");
      Publish(3, "1042\n", null, ("Atlantica.exe", Win32), ("Atlantica_64.exe", X64),
          ("Data/a.dat", shared), ("Data/Sub/b.dat", shared));
      File.WriteAllText(Game("Atlantica_64.exe"), "old x64 client");
      File.WriteAllText(Game("notes.txt"), "mine");

      // notes.txt is not in the manifest and must survive; a.dat and b.dat come from the same
      // object.
      Assert.Equal(3, await Synchronize(false));

      Assert.Equal(Win32, File.ReadAllBytes(Game("Atlantica.exe")));
      Assert.Equal(X64, File.ReadAllBytes(Game("Atlantica_64.exe")));
      Assert.Equal(shared, File.ReadAllBytes(Game("Data/a.dat")));
      Assert.Equal(shared, File.ReadAllBytes(Game("Data/Sub/b.dat")));
      Assert.Equal("1042\n", File.ReadAllText(Game("version")));
      Assert.Equal("mine", File.ReadAllText(Game("notes.txt")));
    }

    [Fact]
    public async Task OnlyFullCheckRepairsFileChangedInPlace()
    {
      Publish(1, null, null, ("Atlantica.exe", Win32), ("Atlantica_64.exe", X64),
          ("a.dat", Encoding.UTF8.GetBytes("data")));
      // Mono sets times to the microsecond only, so the test sets a whole one before the first
      // check caches it.
      DateTime modified = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      // The first run records a.dat's state; the later write keeps the same length and the same
      // whole-second time.
      File.WriteAllText(Game("a.dat"), "data");
      File.SetLastWriteTimeUtc(Game("a.dat"), modified);
      await Synchronize(false);
      File.WriteAllText(Game("a.dat"), "DATA");
      File.SetLastWriteTimeUtc(Game("a.dat"), modified);

      // The quick check leaves "DATA" in place because length and time still match; only the full
      // check compares content and restores "data".
      Assert.Equal(1, await Synchronize(false));
      Assert.Equal("DATA", File.ReadAllText(Game("a.dat")));
      Assert.Equal(1, await Synchronize(true));
      Assert.Equal("data", File.ReadAllText(Game("a.dat")));
    }

    [Fact]
    public async Task CheckOnlyReportsChangesWithoutWriting()
    {
      Publish(1, "5", null, ("Atlantica.exe", Win32), ("Atlantica_64.exe", X64));
      bool called = false;

      // A check-only run returns null for pending changes, never calls beforeChanges and writes no
      // game files.
      Assert.Null(await Synchronize(false, false, () => called = true));
      Assert.False(called);
      Assert.Empty(GameFiles());
    }

    [Fact]
    public void LauncherReplacesItselfThenUpdatesFiles()
    {
      // The test assembly itself serves as the launcher; appending bytes changes its hash but not
      // the assembly name read from its metadata.
      string launcher = Game("ATLauncher.exe");
      byte[] published = File.ReadAllBytes(typeof(FileUpdater).Assembly.Location)
          .Concat(Encoding.UTF8.GetBytes("appended")).ToArray();
      File.Copy(typeof(FileUpdater).Assembly.Location, launcher);
      Publish(1, null, published, ("Atlantica.exe", Win32), ("Atlantica_64.exe", X64));

      // Exit code 0 means the launcher was replaced and the second synchronization reached a
      // revision.
      Assert.Equal(0, RunLauncher());
      Assert.Equal(published, File.ReadAllBytes(launcher));
      Assert.Equal(Win32, File.ReadAllBytes(Game("Atlantica.exe")));

      // A launcher that is no assembly would break every later update, so it is not installed.
      Publish(2, null, Encoding.UTF8.GetBytes("MZ no assembly"), ("Atlantica.exe", X64),
          ("Atlantica_64.exe", X64));
      // The "MZ" file is no assembly, so the launcher stays as it was, yet the game files are
      // still updated and the run succeeds.
      Assert.Equal(0, RunLauncher());
      Assert.Equal(published, File.ReadAllBytes(launcher));
      Assert.Equal(X64, File.ReadAllBytes(Game("Atlantica.exe")));
    }

    private int RunLauncher()
    {
      using (Process process = Process.Start(new ProcessStartInfo("mono", Game("ATLauncher.exe")) {
        UseShellExecute = false,
        RedirectStandardOutput = true
      })) {
        // Draining stdout before WaitForExit keeps the child from blocking on a full pipe.
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
      }
    }

    /// <summary>
    /// Accepted are https and http on loopback; refused are plain http to another host, a query
    /// string and user info.
    /// </summary>
    [Theory]
    [InlineData("https://patch.test/files", "https://patch.test/files/")]
    [InlineData("http://127.0.0.1:8089/files", "http://127.0.0.1:8089/files/")]
    [InlineData("http://patch.test/files/", null)]
    [InlineData("https://patch.test/files/?key=1", null)]
    [InlineData("https://user@patch.test/files/", null)]
    public void UpdateSourceIsHttpsOrLoopback(string url, string expected)
    {
      File.WriteAllText(Game(FileUpdater.UrlFile), url + "\n");
      if (expected == null) {
        Assert.Throws<InvalidDataException>(() => FileUpdater.ReadRepository(game));
      } else {
        Assert.Equal(expected, FileUpdater.ReadRepository(game).AbsoluteUri);
      }
    }

    [Fact]
    public async Task WithoutPublishedVersionTheFileBesideTheRepositoryIsCommitted()
    {
      Publish(1, null, null, ("Atlantica.exe", Win32), ("Atlantica_64.exe", X64));
      // The version file sits beside the files folder; ReadInstalledGameVersion reads 12 from this
      // text.
      File.WriteAllText(Path.Combine(repository, "../version"), "7\n12\n0\nbeta\n");

      Assert.Equal(1, await Synchronize(false));
      Assert.Equal("7\n12\n0\nbeta\n", File.ReadAllText(Game("version")));
      Assert.Equal(12, new FileUpdater(game, FileUpdater.ReadRepository(game))
          .ReadInstalledGameVersion());
    }

    [Theory]
    [InlineData(1, Clients + "../a.dat")]
    [InlineData(1, Clients + "COM1.txt")]
    [InlineData(1, Clients + "Config/a.dat")]
    [InlineData(1, Clients + "Data/setting.ini")]
    [InlineData(1, Clients + "Data/a.log")]
    [InlineData(1, Clients + "ATLauncher.dll")]
    [InlineData(1, Clients + "Data Data/a.dat")]
    [InlineData(1, "Atlantica.exe a.dat")]
    [InlineData(2, Clients)]
    [InlineData(1, Clients + "a.dat b.dat:2")]
    public async Task RefusedManifestWritesNothing(int schema, string paths)
    {
      // Every entry names one object; "path:size" gives it another size.
      string hash = Hash(Win32);
      // Every entry points to the Win32 object; the cases cover parent paths, a device name,
      // Config and settings or log files, a launcher DLL, a space in a folder name, a missing
      // client, schema 2 and one object declared with two sizes.
      File.WriteAllText(Path.Combine(repository, "manifest.json"),
          "{\"schema\":" + schema + ",\"revision\":1,\"files\":[" + string.Join(",",
          paths.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(entry =>
          "{\"path\":\"" + entry.Split(':')[0] + "\",\"size\":"
          + (entry.Contains(':') ? entry.Split(':')[1] : Win32.Length.ToString())
          + ",\"sha256\":\"" + hash + "\"}")) + "]}");

      await Assert.ThrowsAsync<InvalidDataException>(() => Synchronize(false));
      Assert.Empty(GameFiles());
    }

    [Fact]
    public async Task CorruptResumedPartIsDeletedAndDownloadedWholeNextTime()
    {
      // 20000 bytes with values 0 to 255 repeating, large enough that half of it makes a part
      // file.
      byte[] data = Enumerable.Range(0, 20000).Select(index => (byte)index).ToArray();
      Publish(1, null, null, ("Atlantica.exe", Win32), ("Atlantica_64.exe", X64), ("a.dat", data));
      string part = Game(FileUpdater.WorkFolder + "/parts/" + Hash(data) + ".part");
      Directory.CreateDirectory(Path.GetDirectoryName(part));
      // A part file of zeros, half the length, stands for an interrupted download whose content
      // does not match the object.
      File.WriteAllBytes(part, new byte[data.Length / 2]);

      await Assert.ThrowsAsync<InvalidDataException>(() => Synchronize(false));
      Assert.False(File.Exists(part));
      Assert.False(File.Exists(Game("a.dat")));
      Assert.Equal(1, await Synchronize(false));
      Assert.Equal(data, File.ReadAllBytes(Game("a.dat")));
    }

    [Fact]
    public async Task FileLargerThanFreeSpaceFailsBeforeAnyDownload()
    {
      Publish(1, null, null, ("Atlantica.exe", Win32), ("Atlantica_64.exe", X64));
      string manifest = Path.Combine(repository, "manifest.json");
      // 2^50 bytes, one pebibyte; the object is never published, so the IOException has to come
      // from the space check before any download.
      File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("]}",
          ",{\"path\":\"huge.dat\",\"size\":1125899906842624,\"sha256\":\"" + new string('a', 64) + "\"}]}"));

      IOException error = await Assert.ThrowsAsync<IOException>(() => Synchronize(false));
      Assert.True(FileUpdater.IsDiskFull(error));
      Assert.Empty(GameFiles());
    }

    [Fact]
    public async Task LinkOnManagedPathAbortsTheRun()
    {
      Publish(1, null, null, ("Atlantica.exe", Win32), ("Atlantica_64.exe", X64),
          ("Data/a.dat", Win32));
      string outside = Path.Combine(temp, "outside");
      Directory.CreateDirectory(outside);
      // Data becomes a symbolic link to a folder outside the game folder; the run must fail
      // without writing through it.
      Process.Start("ln", "-s " + outside + " " + Game("Data")).WaitForExit();

      await Assert.ThrowsAsync<IOException>(() => Synchronize(false));
      Assert.Empty(Directory.GetFiles(outside));
    }
  }
}
