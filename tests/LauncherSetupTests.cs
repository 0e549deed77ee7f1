/*
 * Checks how LauncherSetup compares version strings and that a self-update whose download fails
 * leaves the launcher's folder and executable untouched. The update test points LauncherSetup at a
 * TestServer over an empty folder, so the requested launcher file is answered with 404.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace GameLauncher.Tests
{
    public class LauncherSetupTests
    {
        [Fact]
        public void IsNewerComparesVersionsByNumber()
        {
            Assert.True(LauncherSetup.IsNewer("1.2.0", "1.1.0"));
            // Parts are compared as numbers, so 10 beats 9, although "1.10.0" sorts before "1.9.0"
            // as text.
            Assert.True(LauncherSetup.IsNewer("1.10.0", "1.9.0"));
            Assert.False(LauncherSetup.IsNewer("1.1.0", "1.1.0"));
            Assert.False(LauncherSetup.IsNewer("1.0.9", "1.1.0"));
            // Missing parts are zeros, and what does not parse is never newer.
            Assert.False(LauncherSetup.IsNewer("1.1", "1.1.0"));
            Assert.False(LauncherSetup.IsNewer("1.1.0", "1.1"));
            Assert.False(LauncherSetup.IsNewer("новая", "1.1.0"));
            Assert.False(LauncherSetup.IsNewer(null, "1.1.0"));
        }

        [Fact]
        public async Task AFailedDownloadLeavesTheRunningExeInPlace()
        {
            string exe = Assembly.GetEntryAssembly().Location;
            // The folder listing and the bytes are taken before the update so the final asserts
            // can show that no file was added, removed or changed.
            string[] before = Directory.GetFiles(Path.GetDirectoryName(exe));
            byte[] bytes = File.ReadAllBytes(exe);
            // Nothing is published under this root, so TestServer answers every path with 404.
            string root = Ui.NewTempDir();
            using (TestServer server = new TestServer(root))
            using (HttpClient http = Net.CreateClient())
            {
                HttpRequestException error = await Assert.ThrowsAsync<HttpRequestException>(() =>
                    LauncherSetup.UpdateAsync(http, server.Url, new LauncherInfo { Version = "1.2.0", Url = "launcher/GameLauncher.exe" }));
                // The failure has to surface as an HttpRequestException whose message carries the
                // status code.
                Assert.Contains("404", error.Message);
            }
            Assert.Equal(before, Directory.GetFiles(Path.GetDirectoryName(exe)));
            Assert.Equal(bytes, File.ReadAllBytes(exe));
        }
    }
}
