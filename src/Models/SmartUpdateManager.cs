/*
 * Brings the game files in the launcher's folder in line with a JSON manifest served at the
 * configured base URL. ProcessUpdatesAsync runs CheckAndDownloadAsync on the thread pool, turns
 * any exception into an error status and a false result, and sets the running and ready flags
 * around it. The check loads the saved local state and fetches the manifest, conditionally when
 * every recorded file is unchanged. It then decides for each entry whether to download, streams
 * each pending file to a temp file, verifies its MD5 and moves it into place. The new state is
 * saved only after every pending file succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace AlnoRo.Models
{
    /// <summary>
    /// Compares the game's files in the launcher folder with {ServerBaseUrl}/manifest.json and
    /// downloads what differs. Events may be raised from any thread.
    /// </summary>
    public class SmartUpdateManager
    {
        /// <summary>
        /// The state file holds each file's hash with its size and write time, plus the manifest's
        /// Last-Modified, so unchanged files need no rehash.
        /// </summary>
        private const string StateFileName = "launcher_state.json";
        /// <summary>
        /// Both suffixed files are created only in the base folder, which is the one folder
        /// CleanUpOldFiles searches.
        /// </summary>
        private const string TempSuffix = ".tmp";
        private const string OldSuffix = ".old";

        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Game files, temp files, the moved-aside launcher and the state file all resolve against
        /// this folder.
        /// </summary>
        private readonly string _baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        public string ServerBaseUrl { get; set; }
        public bool IsUpdateRunning { get; private set; }
        public bool IsClientReady { get; private set; }
        public bool WasLauncherUpdated { get; private set; }

        public event Action<string> OnStatusChanged;
        public event Action<double, string> OnFileProgressChanged;
        public event Action<double, string> OnTotalProgressChanged;

        /// <summary>
        /// Deletes the launcher moved aside by a self-update and unfinished temporary downloads.
        /// </summary>
        public void CleanUpOldFiles()
        {
            // Directory.GetFiles with no search option looks only at the top folder, not inside
            // Data or other subfolders.
            foreach (string pattern in new[] { "*" + OldSuffix, "*" + TempSuffix })
            {
                foreach (string file in Directory.GetFiles(_baseDirectory, pattern))
                {
                    // A file that fails to delete is skipped, so the rest are still removed.
                    try { File.Delete(file); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Returns true when every file of the manifest is in place; any error is reported through
        /// OnStatusChanged and gives false.
        /// </summary>
        public async Task<bool> ProcessUpdatesAsync()
        {
            IsUpdateRunning = true;
            // Ready is cleared before the run, so a failed run reports false through both the
            // property and the result.
            IsClientReady = false;
            try
            {
                // Task.Run starts the async check on the thread pool, so every event fires off the
                // caller's thread; the unwrapped Task<bool> carries the check's result or its
                // exception.
                IsClientReady = await Task.Run(() => CheckAndDownloadAsync());
            }
            catch (Exception ex)
            {
                // HTTP errors, a hash mismatch and a null ServerBaseUrl all end here, and
                // IsClientReady stays false.
                OnStatusChanged?.Invoke($"Erro na atualização: {ex.Message}");
            }
            finally
            {
                IsUpdateRunning = false;
            }
            return IsClientReady;
        }

        private async Task<bool> CheckAndDownloadAsync()
        {
            OnStatusChanged?.Invoke("Verificando arquivos...");
            // The trailing slash is removed so that appending "/manifest.json", or "/" plus a file
            // path, gives a single separator.
            string baseUrl = ServerBaseUrl.TrimEnd('/');
            LocalState state = LoadState();

            // When every recorded file is as it was, an unchanged manifest (304) ends the check.
            bool recordsMatch = state.ManifestLastModified != null && state.Files.Count > 0
                && state.Files.All(f => MatchesRecord(LocalPath(f.Key), f.Value));

            List<FileManifestEntry> manifest;
            string manifestLastModified;
            using (var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/manifest.json"))
            {
                // The conditional header is sent only when the check above holds; otherwise the
                // full manifest is fetched.
                if (recordsMatch)
                    request.Headers.TryAddWithoutValidation("If-Modified-Since", state.ManifestLastModified);
                using (HttpResponseMessage response = await Http.SendAsync(request))
                {
                    if (response.StatusCode == HttpStatusCode.NotModified)
                    {
                        // Nothing is downloaded and the saved state is left as it was; the totals
                        // report 100 and "0.0 MB / 0.0 MB".
                        OnTotalProgressChanged?.Invoke(100, MbInfo(0, 0));
                        OnStatusChanged?.Invoke("Arquivos atualizados.");
                        return true;
                    }
                    response.EnsureSuccessStatusCode();
                    // The "R" format is the RFC 1123 date form that HTTP headers use, so it can be
                    // sent back next time; without a Last-Modified header this is null and the
                    // next run skips the conditional request.
                    manifestLastModified = response.Content.Headers.LastModified?.ToString("R");
                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                    {
                        manifest = (List<FileManifestEntry>)new DataContractJsonSerializer(typeof(List<FileManifestEntry>)).ReadObject(stream);
                    }
                }
            }

            // The new state is built from the manifest alone, so records of files it no longer
            // lists are dropped, though the files stay on disk.
            var newState = new LocalState { ManifestLastModified = manifestLastModified };
            var pending = new List<FileManifestEntry>();
            foreach (FileManifestEntry entry in manifest)
            {
                string path = LocalPath(entry.FilePath);
                LocalFileCache record;
                // A missing file, or one whose size differs from the manifest, is queued without
                // hashing.
                if (!File.Exists(path) || new FileInfo(path).Length != entry.Size)
                {
                    pending.Add(entry);
                    continue;
                }
                // The saved hash is reused only when size and UTC write-time ticks still match its
                // record; otherwise the file is hashed again.
                if (!state.Files.TryGetValue(entry.FilePath, out record) || !MatchesRecord(path, record))
                    record = NewRecord(path, ComputeHash(path));
                // ComputeHash yields lowercase hex and the comparison ignores case, so an
                // uppercase manifest hash still matches.
                if (string.Equals(record.Hash, entry.Hash, StringComparison.OrdinalIgnoreCase))
                    newState.Files[entry.FilePath] = record;
                else
                    pending.Add(entry);
            }

            long totalBytes = pending.Sum(e => e.Size);
            long doneBytes = 0;
            for (int i = 0; i < pending.Count; i++)
            {
                FileManifestEntry entry = pending[i];
                OnStatusChanged?.Invoke($"Atualizando {entry.FilePath} ({i + 1}/{pending.Count})...");
                string path = LocalPath(entry.FilePath);
                // The temp file sits in the base folder under the bare file name, where
                // CleanUpOldFiles finds it after an interrupted run; downloads run one at a time,
                // so same-named files from different subfolders never use it at once.
                string tempPath = Path.Combine(_baseDirectory, Path.GetFileName(path) + TempSuffix);
                long fileDone = 0;
                // The callback runs after each chunk is written and adds to both counters; e.g.
                // 81,920 bytes of a 327,680-byte entry gives 25 for the file.
                await DownloadAsync(baseUrl + "/" + entry.FilePath, tempPath, read =>
                {
                    fileDone += read;
                    doneBytes += read;
                    OnFileProgressChanged?.Invoke(Percent(fileDone, entry.Size), MbInfo(fileDone, entry.Size));
                    OnTotalProgressChanged?.Invoke(Percent(doneBytes, totalBytes), MbInfo(doneBytes, totalBytes));
                });

                string hash = ComputeHash(tempPath);
                if (!string.Equals(hash, entry.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    // The run stops here; files already moved in stay, and since the state file
                    // isn't rewritten, they are rehashed next time because their write times no
                    // longer match the old records.
                    File.Delete(tempPath);
                    throw new InvalidDataException($"O arquivo {entry.FilePath} chegou corrompido.");
                }
                MoveIntoPlace(tempPath, path);
                // The record is taken after the move, so it holds the file's size and write time
                // in its final place.
                newState.Files[entry.FilePath] = NewRecord(path, hash);
            }

            SaveState(newState);
            // With nothing pending, totalBytes is 0 and Percent returns 100.
            OnTotalProgressChanged?.Invoke(100, MbInfo(doneBytes, totalBytes));
            OnStatusChanged?.Invoke("Arquivos atualizados.");
            return true;
        }

        private static async Task DownloadAsync(string url, string tempPath, Action<int> onRead)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // instead of buffered in memory.
            using (HttpResponseMessage response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (FileStream target = File.Create(tempPath))
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read);
                        onRead(read);
                    }
                }
            }
        }

        /// <summary>
        /// The running launcher can't be overwritten on Windows, so it is moved aside first and
        /// deleted by CleanUpOldFiles at the next start.
        /// </summary>
        private void MoveIntoPlace(string tempPath, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The running executable's full path is compared, ignoring case, with the target's
            // full path.
            string launcherPath = Process.GetCurrentProcess().MainModule.FileName;
            if (string.Equals(Path.GetFullPath(path), launcherPath, StringComparison.OrdinalIgnoreCase))
            {
                string oldPath = Path.Combine(_baseDirectory, Path.GetFileName(path) + OldSuffix);
                // File.Move won't replace an existing file, so an earlier .old copy is deleted
                // first.
                if (File.Exists(oldPath)) File.Delete(oldPath);
                File.Move(path, oldPath);
                WasLauncherUpdated = true;
            }
            else if (File.Exists(path))
            {
                // The same File.Move rule applies to the target, so the existing copy is deleted
                // before the temp file is moved in.
                File.Delete(path);
            }
            File.Move(tempPath, path);
        }

        private string LocalPath(string filePath)
        {
            // Manifest paths use '/'; e.g. "Data/sub/info.txt" becomes Data\sub\info.txt under the
            // base folder on Windows.
            return Path.Combine(_baseDirectory, filePath.Replace('/', Path.DirectorySeparatorChar));
        }

        private static bool MatchesRecord(string path, LocalFileCache record)
        {
            var info = new FileInfo(path);
            // Equal size and UTC write-time ticks count as unchanged; the content isn't read.
            return info.Exists && info.Length == record.Size && info.LastWriteTimeUtc.Ticks == record.LastWriteTime;
        }

        private static LocalFileCache NewRecord(string path, string hash)
        {
            var info = new FileInfo(path);
            return new LocalFileCache { Hash = hash, Size = info.Length, LastWriteTime = info.LastWriteTimeUtc.Ticks };
        }

        private static string ComputeHash(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // The result is 32 lowercase hex digits, with the dashes from BitConverter's
                // output removed.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static double Percent(long done, long total)
        {
            // e.g. 150 of 600 gives 25; a zero total counts as complete.
            return total > 0 ? done * 100.0 / total : 100;
        }

        private static string MbInfo(long done, long total)
        {
            // One MB is 1,048,576 bytes, shown with one decimal: 1,572,864 bytes shows as 1.5 MB,
            // with the current culture's decimal separator.
            return $"{done / 1048576.0:0.0} MB / {total / 1048576.0:0.0} MB";
        }

        private LocalState LoadState()
        {
            string path = Path.Combine(_baseDirectory, StateFileName);
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    return (LocalState)new DataContractJsonSerializer(typeof(LocalState)).ReadObject(stream);
                }
            }
            catch (Exception) { }
            // A missing or unreadable state file gives a fresh LocalState, so any file of the
            // right size is hashed and checked against the manifest.
            return new LocalState();
        }

        private void SaveState(LocalState state)
        {
            // File.Create replaces the previous state file entirely.
            using (FileStream stream = File.Create(Path.Combine(_baseDirectory, StateFileName)))
            {
                new DataContractJsonSerializer(typeof(LocalState)).WriteObject(stream, state);
            }
        }
    }
}
