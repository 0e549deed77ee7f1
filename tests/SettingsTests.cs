/*
 * Saves settings, loads them again as a restart would, and checks the install folders and the base
 * URL. It then corrupts the file and expects defaults.
 */
using System;
using System.IO;
using Xunit;

namespace GameLauncher.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void InstallFoldersSurviveARestartAndAnUnreadableFileGivesDefaults()
        {
            // Touching Ui first runs its static setup, which redirects application data to a temp
            // folder before Settings is used.
            string dir = Ui.NewTempDir();
            Settings settings = Settings.Load();
            settings.BaseUrl = "http://127.0.0.1:9000";
            settings.Installs["Demo"] = dir;
            settings.Save();

            Settings restarted = Settings.Load();
            // The folder saved under "Demo" is found by "demo", so the id lookup ignores case. An
            // unknown id gives null.
            Assert.Equal(dir, restarted.GameDir("demo"));
            Assert.Null(restarted.GameDir("other"));
            // The base URL comes back with a trailing slash added.
            Assert.Equal("http://127.0.0.1:9000/", restarted.BaseUrl);

            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GameLauncher", "settings.json");
            File.WriteAllText(file, "{ not json");
            Settings defaults = Settings.Load();
            Assert.Equal("http://localhost:8080/", defaults.BaseUrl);
            Assert.Empty(defaults.Installs);
        }
    }
}
