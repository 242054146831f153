/*
 * Integration tests run SmartUpdateManager against the update_server.py stub, which is started as
 * a child process serving a temp folder on a free loopback port. The constructor removes game
 * files and the state file from the launcher folder, then writes seeded random files to the server
 * folder, so each test starts with nothing downloaded. The tests cover a first full download,
 * later runs that fetch only changed or missing files, an unreachable server, and cleanup of .old
 * and .tmp leftovers. Dispose kills the server and deletes its folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AlnoRo.Models;
using Xunit;

namespace AlnoRo.Tests
{
    /// <summary>
    /// One class, since every test uses the launcher's folder (this test's output folder) and its
    /// state file. The update server is stubs/update_server.py on a free 127.0.0.1 port.
    /// </summary>
    public class SmartUpdateManagerTests : IDisposable
    {
        /// <summary>
        /// This is the folder the manager uses as its base directory, so the tests read and write
        /// game files where the manager does.
        /// </summary>
        private static readonly string LauncherFolder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string[] GameFiles = { "game.grf", "Data/sub/info.txt", "Data/readme.txt" };

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own server folder.
        /// </summary>
        private readonly string _serverFolder = Directory.CreateTempSubdirectory("update_server").FullName;
        /// <summary>
        /// These are concurrent queues because the manager raises its events on thread-pool
        /// threads.
        /// </summary>
        private readonly ConcurrentQueue<string> _statuses = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<double> _totals = new ConcurrentQueue<double>();
        private Process _server;

        public SmartUpdateManagerTests()
        {
            // File.Delete doesn't throw for a missing file, so these lines need no existence
            // checks.
            File.Delete(Path.Combine(LauncherFolder, "launcher_state.json"));
            File.Delete(Local("game.grf"));
            if (Directory.Exists(Local("Data"))) Directory.Delete(Local("Data"), true);

            // The fixed seed gives the same bytes on every run; at 300,000 bytes, game.grf spans
            // more than three 81,920-byte buffers.
            var random = new Random(7);
            foreach (string file in GameFiles)
            {
                byte[] bytes = new byte[file == "game.grf" ? 300_000 : 1_000];
                random.NextBytes(bytes);
                WriteServerFile(file, bytes);
            }
        }

        [Fact]
        public async Task FirstCheckDownloadsEveryFileAndMakesTheClientReady()
        {
            SmartUpdateManager manager = StartServerAndManager();
            bool runningDuringCheck = false;
            // This is read inside a status event, which fires while the check is in progress.
            manager.OnStatusChanged += _ => runningDuringCheck |= manager.IsUpdateRunning;

            Assert.True(await manager.ProcessUpdatesAsync());

            Assert.True(manager.IsClientReady);
            Assert.False(manager.IsUpdateRunning);
            Assert.True(runningDuringCheck);
            Assert.Contains(_statuses, s => s.Contains("Atualizando"));
            Assert.Equal(100, _totals.Last());
            foreach (string file in GameFiles)
                Assert.Equal(File.ReadAllBytes(Server(file)), File.ReadAllBytes(Local(file)));
        }

        [Fact]
        public async Task LaterChecksDownloadOnlyWhatDiffers()
        {
            SmartUpdateManager manager = StartServerAndManager();
            Assert.True(await manager.ProcessUpdatesAsync());
            // These write times show later whether a file was rewritten.
            DateTime grfWritten = File.GetLastWriteTimeUtc(Local("game.grf"));
            DateTime readmeWritten = File.GetLastWriteTimeUtc(Local("Data/readme.txt"));

            _statuses.Clear();
            // Every record still matches, so no file may be downloaded.
            Assert.True(await manager.ProcessUpdatesAsync());
            Assert.DoesNotContain(_statuses, s => s.Contains("Atualizando"));
            Assert.Equal(grfWritten, File.GetLastWriteTimeUtc(Local("game.grf")));

            // Same size, other bytes: only the hash tells it apart.
            byte[] changed = File.ReadAllBytes(Local("game.grf"));
            // Flipping the first byte keeps the size, so only the hash catches the change; it is
            // recomputed because the write time changed.
            changed[0] ^= 0xFF;
            File.WriteAllBytes(Local("game.grf"), changed);
            File.Delete(Local("Data/sub/info.txt"));
            _statuses.Clear();
            Assert.True(await manager.ProcessUpdatesAsync());
            // Exactly two downloads are expected: game.grf and the deleted info.txt.
            Assert.Equal(2, _statuses.Count(s => s.Contains("Atualizando")));
            Assert.Equal(File.ReadAllBytes(Server("game.grf")), File.ReadAllBytes(Local("game.grf")));
            Assert.Equal(File.ReadAllBytes(Server("Data/sub/info.txt")), File.ReadAllBytes(Local("Data/sub/info.txt")));
            // An unchanged write time shows that readme.txt was left alone.
            Assert.Equal(readmeWritten, File.GetLastWriteTimeUtc(Local("Data/readme.txt")));

            // A file changed on the server gives a newer manifest, though every local file is as recorded.
            WriteServerFile("Data/readme.txt", new byte[] { 1, 2, 3 });
            Assert.True(await manager.ProcessUpdatesAsync());
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Local("Data/readme.txt")));
        }

        [Fact]
        public async Task UnreachableServerFailsAndLeavesTheClientNotReady()
        {
            // The port was just freed and nothing listens on it, so the connection fails.
            var manager = new SmartUpdateManager { ServerBaseUrl = $"http://127.0.0.1:{FreePort()}" };
            manager.OnStatusChanged += _statuses.Enqueue;

            Assert.False(await manager.ProcessUpdatesAsync());

            Assert.False(manager.IsClientReady);
            Assert.False(manager.IsUpdateRunning);
            // The last status is the error message from the catch in ProcessUpdatesAsync.
            Assert.Contains("Erro", _statuses.Last());
        }

        [Fact]
        public void CleanUpRemovesWhatAnUpdateLeftBehindAndKeepsTheGameFiles()
        {
            // Both leftovers sit in the top folder, where CleanUpOldFiles looks.
            File.WriteAllText(Local("AlnoRo.exe.old"), "old launcher");
            File.WriteAllText(Local("game.grf.tmp"), "unfinished");
            File.WriteAllText(Local("game.grf"), "game");

            new SmartUpdateManager().CleanUpOldFiles();

            Assert.False(File.Exists(Local("AlnoRo.exe.old")));
            Assert.False(File.Exists(Local("game.grf.tmp")));
            Assert.True(File.Exists(Local("game.grf")));
        }

        public void Dispose()
        {
            // The server is killed only if it is still running.
            if (_server != null && !_server.HasExited) _server.Kill();
            Directory.Delete(_serverFolder, true);
        }

        private SmartUpdateManager StartServerAndManager()
        {
            int port = FreePort();
            string script = Path.Combine(RepositoryRoot(), "stubs", "update_server.py");
            // This needs python3 on the PATH; the script gets the served folder and the port as
            // arguments.
            _server = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { script, _serverFolder, port.ToString() } });
            // Polls until the server accepts a connection, retrying up to 100 times at 100 ms
            // intervals (about 10 seconds); after that the filter no longer matches and the
            // SocketException fails the test.
            for (int attempt = 0; ; attempt++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) when (attempt < 100) { Thread.Sleep(100); }
            }

            var manager = new SmartUpdateManager { ServerBaseUrl = $"http://127.0.0.1:{port}" };
            manager.OnStatusChanged += _statuses.Enqueue;
            manager.OnTotalProgressChanged += (percentage, mbInfo) => _totals.Enqueue(percentage);
            return manager;
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free port, which is read back and then released for the
            // server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string RepositoryRoot()
        {
            // Walks up from the output folder until it finds a folder that contains stubs.
            string folder = LauncherFolder;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }

        private void WriteServerFile(string file, byte[] bytes)
        {
            // Subfolders such as Data/sub are created before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(Server(file)));
            File.WriteAllBytes(Server(file), bytes);
        }

        private string Server(string file) => Path.Combine(_serverFolder, file);

        private static string Local(string file) => Path.Combine(LauncherFolder, file);
    }
}
