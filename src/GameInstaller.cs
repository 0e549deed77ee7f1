using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher
{
    /// <summary>
    /// Brings a game folder to the catalog's version. The server holds, per game version,
    /// games/&lt;id&gt;/&lt;version&gt;/manifest.json with every file's path, size and SHA-256, and the
    /// files themselves under games/&lt;id&gt;/&lt;version&gt;/files/&lt;path&gt;. Downloads go to a state
    /// folder inside the game folder first, so a cancelled or failed sync keeps them for the next.
    /// </summary>
    public sealed class GameInstaller
    {
        private const string ManifestName = ".launcher-manifest.json";
        private const string StateName = ".launcher-download";

        private readonly HttpClient http;
        private readonly string baseUrl;

        public GameInstaller(HttpClient http, string baseUrl)
        {
            this.http = http;
            this.baseUrl = baseUrl;
        }

        public static string StateDir(string dir)
        {
            return Path.Combine(dir, StateName);
        }

        /// <summary>Manifest paths use forward slashes; the local path uses this system's separator.</summary>
        private static string LocalPath(string dir, string path)
        {
            return Path.Combine(dir, path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
        }

        public static Manifest LoadInstalled(string dir)
        {
            try
            {
                string path = Path.Combine(dir, ManifestName);
                return File.Exists(path) ? Json.Parse<Manifest>(File.ReadAllText(path)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task SyncAsync(GameEntry entry, string dir, bool verifyAll, IProgress<ProgressInfo> progress, CancellationToken token)
        {
            string versionUrl = Net.Combine(baseUrl, "games/" + Uri.EscapeDataString(entry.Id) + "/" + Uri.EscapeDataString(entry.Version) + "/");
            Manifest manifest = Json.Parse<Manifest>(await Net.GetStringAsync(http, Net.Combine(versionUrl, "manifest.json"), token));
            Manifest installed = LoadInstalled(dir);
            string state = StateDir(dir);
            // The installed entries are looked up once per new file, so they are indexed once here.
            Dictionary<string, ManifestFile> trusted = new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);
            if (installed != null && !verifyAll)
                foreach (ManifestFile old in installed.Files)
                    if (!trusted.ContainsKey(old.Path)) trusted.Add(old.Path, old);

            // Checking: a file is kept when it is already right in the folder, or already downloaded
            // into the state folder by an earlier attempt.
            List<ManifestFile> toDownload = new List<ManifestFile>();
            List<ManifestFile> toMove = new List<ManifestFile>();
            long checkTotal = manifest.Files.Sum(f => f.Size), checkDone = 0;
            progress.Report(new ProgressInfo { Phase = Phase.Checking, Total = checkTotal });
            foreach (ManifestFile file in manifest.Files)
            {
                token.ThrowIfCancellationRequested();
                string target = LocalPath(dir, file.Path);
                if (!(IsTrusted(trusted, file, target) || Matches(target, file)))
                {
                    if (Matches(LocalPath(state, file.Path), file)) toMove.Add(file);
                    else toDownload.Add(file);
                }
                checkDone += file.Size;
                progress.Report(new ProgressInfo { Phase = Phase.Checking, Done = checkDone, Total = checkTotal });
            }

            long total = toDownload.Sum(f => f.Size), done = 0;
            Stopwatch clock = Stopwatch.StartNew();
            progress.Report(new ProgressInfo { Phase = Phase.Downloading, Total = total });
            foreach (ManifestFile file in toDownload)
            {
                done = await DownloadAsync(Net.Combine(versionUrl, "files/" + EscapePath(file.Path)), file, LocalPath(state, file.Path),
                    done, total, clock, progress, token);
                toMove.Add(file);
            }

            token.ThrowIfCancellationRequested();
            progress.Report(new ProgressInfo { Phase = Phase.Installing, Total = toMove.Count });
            for (int i = 0; i < toMove.Count; i++)
            {
                string target = LocalPath(dir, toMove[i].Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (File.Exists(target)) File.Delete(target);
                File.Move(LocalPath(state, toMove[i].Path), target);
                progress.Report(new ProgressInfo { Phase = Phase.Installing, Done = i + 1, Total = toMove.Count });
            }
            // Files of the old version that the new one no longer has.
            if (installed != null)
            {
                HashSet<string> kept = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
                foreach (ManifestFile old in installed.Files.Where(f => !kept.Contains(f.Path)))
                    DeleteFile(dir, LocalPath(dir, old.Path));
            }
            File.WriteAllText(Path.Combine(dir, ManifestName), Json.Write(manifest));
            TryDeleteDirectory(state);
        }

        /// <summary>
        /// A file that the installed manifest lists with the same size and hash as the new one is
        /// trusted by its size alone; hashing every file of a large game on each update is slow.
        /// The index is empty when every file must be hashed.
        /// </summary>
        private static bool IsTrusted(Dictionary<string, ManifestFile> trusted, ManifestFile file, string target)
        {
            ManifestFile old;
            return trusted.TryGetValue(file.Path, out old) && old.Size == file.Size && string.Equals(old.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(target) && new FileInfo(target).Length == file.Size;
        }

        private static bool Matches(string path, ManifestFile file)
        {
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return string.Equals(Hex(sha.ComputeHash(stream)), file.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        private static string Hex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        private static string EscapePath(string path)
        {
            return string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
        }

        /// <summary>
        /// Streams one file into the state folder, hashing as it goes. Returns the bytes done so
        /// far over the whole download.
        /// </summary>
        private async Task<long> DownloadAsync(string url, ManifestFile file, string path, long done, long total,
            Stopwatch clock, IProgress<ProgressInfo> progress, CancellationToken token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string part = path + ".part";
            bool valid;
            using (HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                Net.EnsureSuccess(response, url);
                using (SHA256 sha = SHA256.Create())
                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (FileStream output = File.Create(part))
                {
                    byte[] buffer = new byte[81920];
                    long lastReport = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        // Checked on every block too: not every stream honours the token.
                        token.ThrowIfCancellationRequested();
                        await output.WriteAsync(buffer, 0, read, token);
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        done += read;
                        // About ten reports a second; one per block would flood the UI thread.
                        if (clock.ElapsedMilliseconds - lastReport >= 100)
                        {
                            lastReport = clock.ElapsedMilliseconds;
                            progress.Report(Downloading(done, total, clock));
                        }
                    }
                    sha.TransformFinalBlock(buffer, 0, 0);
                    valid = output.Length == file.Size && string.Equals(Hex(sha.Hash), file.Sha256, StringComparison.OrdinalIgnoreCase);
                }
            }
            if (!valid)
            {
                File.Delete(part);
                throw new InvalidDataException("файл " + file.Path + " пришёл повреждённым: контрольная сумма не совпадает");
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(part, path);
            progress.Report(Downloading(done, total, clock));
            return done;
        }

        /// <summary>The speed is the average since the download phase began.</summary>
        private static ProgressInfo Downloading(long done, long total, Stopwatch clock)
        {
            return new ProgressInfo { Phase = Phase.Downloading, Done = done, Total = total,
                BytesPerSecond = done / Math.Max(0.001, clock.Elapsed.TotalSeconds) };
        }

        /// <summary>
        /// Removes the installed manifest's files, the manifest, the state folder and the folders
        /// this left empty; anything else in the folder stays. True when the folder itself is gone.
        /// </summary>
        public static bool Uninstall(string dir)
        {
            Manifest installed = LoadInstalled(dir);
            if (installed != null)
                foreach (ManifestFile file in installed.Files)
                    DeleteFile(dir, LocalPath(dir, file.Path));
            if (Directory.Exists(StateDir(dir))) Directory.Delete(StateDir(dir), true);
            DeleteFile(dir, Path.Combine(dir, ManifestName));
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            return !Directory.Exists(dir);
        }

        /// <summary>Deletes a file and then its parent folders up to the game folder while they are empty.</summary>
        private static void DeleteFile(string dir, string path)
        {
            if (File.Exists(path)) File.Delete(path);
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
            for (string parent = Path.GetDirectoryName(Path.GetFullPath(path));
                 parent != null && parent.Length > root.Length && Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any();
                 parent = Path.GetDirectoryName(parent))
                Directory.Delete(parent);
        }

        public static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
