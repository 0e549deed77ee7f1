/*
 * Drives the main form on the shared UI thread through three catalog sources in turn: a live
 * TestServer, then the cached copy once the server is closed, then nothing once the cache file is
 * deleted. After each load it checks the game list's subtitles and also checks the selection, the
 * install button, the offline label or the no-connection message. Each step waits for the refresh
 * button to be enabled again before asserting.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GameLauncher.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// The two download sizes, 2048 and 4096 bytes, are expected to show as 2 and 4 KB in the
        /// subtitles.
        /// </summary>
        private const string CatalogText = @"{""launcher"": {""version"": ""1.1.0"", ""url"": ""launcher/GameLauncher.exe""},
            ""games"": [{""id"": ""demo"", ""title"": ""Демо"", ""version"": ""1.0"", ""downloadSize"": 2048},
                        {""id"": ""puzzle"", ""title"": ""Головоломка"", ""version"": ""1.0"", ""downloadSize"": 4096}]}";

        [Fact]
        public void LibraryComesFromTheServerThenFromTheCacheOfflineThenIsEmpty()
        {
            Ui.OnUiThread(delegate
            {
                string root = Ui.NewTempDir();
                File.WriteAllText(Path.Combine(root, "catalog.json"), CatalogText);
                TestServer server = new TestServer(root);
                Settings settings = Settings.Load();
                settings.BaseUrl = server.Url;
                // Settings.Load returns what earlier tests saved, so installs are cleared and both
                // games show as not installed.
                settings.Installs.Clear();
                using (MainForm form = new MainForm(settings))
                {
                    form.Show();
                    // This query is lazy and re-read on every check, so it always sees the form's
                    // current list items.
                    IEnumerable<GameListItem> items = Ui.All(form).OfType<GameListItem>();
                    // Waiting for every subtitle to be set, not only for two items, keeps the
                    // assertion below from seeing half-filled items.
                    Assert.True(Ui.PumpUntil(() => items.Count() == 2 && items.All(i => i.Subtitle != null)));
                    Assert.Equal(new[] { "Не установлена · 2 КБ", "Не установлена · 4 КБ" }, items.Select(i => i.Subtitle));
                    Assert.True(items.First().Selected);
                    Assert.Contains(Ui.All(form).OfType<FlatButton>(), b => b.Text == "УСТАНОВИТЬ" && b.Enabled);

                    // Closing the listener makes the next catalog fetch fail, so the refresh has
                    // to fall back to the catalog cached by the first load.
                    server.Dispose();
                    FlatButton refresh = Ui.All(form).OfType<FlatButton>().Single(b => b.Text == "Обновить");
                    Ui.Click(refresh);
                    Assert.True(Ui.PumpUntil(() => Ui.All(form).OfType<Label>().Any(l => l.Text == "офлайн") && refresh.Enabled));
                    Assert.Equal(new[] { "Недоступна", "Недоступна" }, items.Select(i => i.Subtitle));

                    // With the cache gone the third refresh has no source at all, so the list
                    // empties and the no-connection message is shown.
                    File.Delete(Path.Combine(Settings.CacheDir, "catalog.json"));
                    Ui.Click(refresh);
                    Assert.True(Ui.PumpUntil(() => !items.Any() && refresh.Enabled));
                    Assert.Contains(Ui.All(form).OfType<Label>(), l => l.Visible && l.Text.StartsWith("Нет связи с сервером обновлений."));
                }
            });
        }
    }
}
