using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GameLauncher.Tests
{
    public class GameInstallerTests : IDisposable
    {
        private readonly string work = Ui.NewTempDir();
        private readonly TestServer server;
        private readonly HttpClient http = Net.CreateClient();

        public GameInstallerTests()
        {
            server = new TestServer(Path.Combine(work, "server"));
            server.Publish("demo", "1.0", "game.exe", "exe", "data/levels.txt", "1", "data/old.txt", "old");
            server.Publish("demo", "1.1", "game.exe", "exe", "data/levels.txt", "12", "data/new.txt", "new");
        }

        public void Dispose()
        {
            server.Dispose();
            http.Dispose();
            GameInstaller.TryDeleteDirectory(work);
        }

        private string Dir
        {
            get { return Path.Combine(work, "game"); }
        }

        private string InGame(string path)
        {
            return Path.Combine(Dir, path);
        }

        private Task Sync(string version, bool verifyAll = false, Recorder progress = null, CancellationToken token = default(CancellationToken))
        {
            GameEntry entry = new GameEntry { Id = "demo", Version = version };
            return new GameInstaller(http, server.Url).SyncAsync(entry, Dir, verifyAll, progress ?? new Recorder(), token);
        }

        [Fact]
        public async Task InstallThenUpdateFetchesOnlyChangedFilesAndDropsOldOnes()
        {
            Recorder progress = new Recorder();
            await Sync("1.0", false, progress);
            Assert.Equal("1", File.ReadAllText(InGame("data/levels.txt")));
            Assert.False(Directory.Exists(GameInstaller.StateDir(Dir)));
            Assert.Equal("1.0", GameInstaller.LoadInstalled(Dir).Version);
            ProgressInfo last = progress.Reports.Last(p => p.Phase == Phase.Downloading);
            Assert.True(last.Total == 7 && last.Done == 7 && last.BytesPerSecond > 0);
            server.TakeRequests();

            await Sync("1.1");
            Assert.Equal(new[] { "games/demo/1.1/manifest.json", "games/demo/1.1/files/data/levels.txt", "games/demo/1.1/files/data/new.txt" },
                server.TakeRequests());
            Assert.Equal("12", File.ReadAllText(InGame("data/levels.txt")));
            Assert.False(File.Exists(InGame("data/old.txt")));
            Assert.Equal("1.1", GameInstaller.LoadInstalled(Dir).Version);
        }

        [Fact]
        public async Task CancelKeepsDownloadedFilesAndTheNextSyncFetchesTheRest()
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            Recorder progress = new Recorder();
            // Cancelled as soon as the first file (game.exe, 3 bytes) is down.
            progress.OnReport = delegate (ProgressInfo p) { if (p.Phase == Phase.Downloading && p.Done > 0) cts.Cancel(); };
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Sync("1.0", false, progress, cts.Token));
            Assert.Null(GameInstaller.LoadInstalled(Dir));
            Assert.False(File.Exists(InGame("game.exe")));
            Assert.True(File.Exists(Path.Combine(GameInstaller.StateDir(Dir), "game.exe")));
            server.TakeRequests();

            await Sync("1.0");
            Assert.DoesNotContain("games/demo/1.0/files/game.exe", server.TakeRequests());
            Assert.Equal("exe", File.ReadAllText(InGame("game.exe")));
            Assert.False(Directory.Exists(GameInstaller.StateDir(Dir)));
        }

        [Fact]
        public async Task ADownloadThatFailsItsHashInstallsNothing()
        {
            File.WriteAllText(Path.Combine(server.Root, "games/demo/1.0/files/data/levels.txt"), "2");
            InvalidDataException error = await Assert.ThrowsAsync<InvalidDataException>(() => Sync("1.0"));
            Assert.Contains("data/levels.txt", error.Message);
            Assert.False(File.Exists(InGame("game.exe")));
            Assert.Null(GameInstaller.LoadInstalled(Dir));
        }

        [Fact]
        public async Task PlainSyncTrustsTheManifestAndVerifyRehashesEveryFile()
        {
            await Sync("1.0");
            File.WriteAllText(InGame("data/levels.txt"), "x");   // same size, other content
            File.Delete(InGame("game.exe"));
            server.TakeRequests();

            await Sync("1.0");
            Assert.Equal(new[] { "games/demo/1.0/manifest.json", "games/demo/1.0/files/game.exe" }, server.TakeRequests());
            Assert.Equal("x", File.ReadAllText(InGame("data/levels.txt")));

            await Sync("1.0", true);
            Assert.Equal(new[] { "games/demo/1.0/manifest.json", "games/demo/1.0/files/data/levels.txt" }, server.TakeRequests());
            Assert.Equal("1", File.ReadAllText(InGame("data/levels.txt")));
        }

        [Fact]
        public async Task UninstallRemovesOnlyTheGameFiles()
        {
            await Sync("1.0");
            File.WriteAllText(InGame("save.dat"), "mine");
            Assert.False(GameInstaller.Uninstall(Dir));
            Assert.Equal(new[] { InGame("save.dat") }, Directory.GetFileSystemEntries(Dir));

            File.Delete(InGame("save.dat"));
            await Sync("1.0");
            Assert.True(GameInstaller.Uninstall(Dir));
            Assert.False(Directory.Exists(Dir));
        }
    }
}
