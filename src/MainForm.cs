/*
 * Runs the launcher window: it fetches a game catalog over HTTP, merges it with the installs
 * recorded in settings, and drives install, update, verify, launch and uninstall for each game.
 * Work starts when the form is first shown. It loads the catalog, rebuilds the GameState list and
 * sidebar items, and selects a game. Every later change ends in RefreshView, which derives a
 * GameStatus from the shared fields and repaints the sidebar and details pane. At most one sync or
 * uninstall runs at a time, tracked by opGame (and opCts for syncs). Controls are positioned by
 * hand in the Layout methods, with every size passed through S for the monitor's DPI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GameLauncher
{
    /// <summary>
    /// Launcher window: game library on the left, details and actions on the right.
    /// Everything is painted by hand in dark colours, every UI metric goes through
    /// S() so the window looks the same on a 1080p monitor at 100 % and at 150 % on
    /// a laptop panel.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// One client is shared by the catalog load, banner downloads, the game installer and the
        /// launcher update. It is disposed together with the form in Dispose.
        /// </summary>
        private readonly HttpClient http = Net.CreateClient();
        private readonly Settings settings;
        /// <summary>
        /// Pixels per 96-DPI unit, measured once in the constructor. For example, 144 DPI gives
        /// 1.5, and S(280) becomes 420.
        /// </summary>
        private readonly float scale;
        /// <summary>
        /// The library in sidebar order: catalog games first, then installed games that the catalog
        /// no longer lists. Rebuilt by RebuildGames, which reuses existing GameState objects by id.
        /// </summary>
        private readonly List<GameState> games = new List<GameState>();

        private GameState selected;            // shown in the details pane
        private GameState opGame;              // the game an operation is running for
        /// <summary>
        /// Exists only while StartSync runs. Uninstall sets opGame without it, so an uninstall
        /// cannot be cancelled from the Busy button or the close prompt.
        /// </summary>
        private CancellationTokenSource opCts;

        /// <summary>
        /// Set by the last catalog load. While true, StatusOf never reports NotInstalled or
        /// UpdateAvailable, and no banners or launcher update are fetched.
        /// </summary>
        private bool offline;
        private string offlineReason;
        /// <summary>
        /// Guards LoadCatalogAsync against overlapping runs from Shown, the refresh button and the
        /// settings dialog.
        /// </summary>
        private bool loadingCatalog;
        /// <summary>
        /// Set before the update prompt is shown, so later catalog refreshes in the same session do
        /// not ask again, even if the user declined.
        /// </summary>
        private bool launcherUpdateOffered;
        /// <summary>
        /// Lets OnFormClosing skip the abort-download prompt when the window closes because a new
        /// launcher build was started.
        /// </summary>
        private bool closingForUpdate;

        private Panel listPanel;
        private Label connectionLabel;
        private FlatButton refreshButton;

        private BannerBox banner;
        private Panel info;
        private Label titleLabel, metaLabel, descriptionLabel, notesLabel;
        private PathLabel folderLabel;
        private FlowLayoutPanel actionsRow;
        private FlatButton verifyButton, folderButton, uninstallButton;

        private Panel bottomBar;
        private FlatButton primaryButton;
        private Label statusLabel;
        private ThinProgress progressBar;
        private Label emptyLabel;

        public MainForm(Settings settings)
        {
            this.settings = settings;
            // DpiX is read from the form's own Graphics, so scale reflects the monitor the form is
            // created on and is not updated afterwards.
            using (Graphics graphics = CreateGraphics())
                scale = graphics.DpiX / 96f;

            Text = "Game Launcher";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // Automatic scaling is off because every metric is scaled explicitly through S;
            // leaving both on would scale twice.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 9.5f);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(S(1080), S(680));
            MinimumSize = new Size(S(860), S(560));

            BuildLayout();
            // The catalog loads after the window is visible, so a slow or failed request never
            // delays the first paint.
            Shown += async delegate { await LoadCatalogAsync(); };
        }

        /// <summary>
        /// Rounds instead of truncating: S(36) at scale 1.25 is exactly 45, and S(30) at 1.5 gives
        /// 45 rather than a value cut short by float error.
        /// </summary>
        private int S(int value)
        {
            return (int)Math.Round(value * scale);
        }

        /// <summary>
        /// Restores a minimized window, then briefly sets TopMost and clears it again. This lifts
        /// the form above other windows while leaving it a normal window.
        /// </summary>
        public void Reveal()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            TopMost = true;
            TopMost = false;
        }
        #region Layout

        /// <summary>
        /// Builds the whole control tree once. Docked siblings are laid out from the last added to
        /// the first, which is why the Add calls run in the reverse of the visual order.
        /// </summary>
        private void BuildLayout()
        {
            // Layout is suspended while many docked children are added, so docking runs once at
            // ResumeLayout instead of after every Add.
            SuspendLayout();

            Panel right = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
            Panel left = new Panel
            {
                Dock = DockStyle.Left,
                Width = S(280),
                BackColor = Theme.Sidebar,
                Padding = new Padding(S(12), 0, S(12), 0),
            };
            // The left panel is added last, so it docks first and takes the left edge; the right
            // panel then fills what remains.
            Controls.Add(right);
            Controls.Add(left);

            // Sidebar: the game list under a section header, with settings and
            // refresh tucked into a footer.
            listPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Sidebar };
            // List items are positioned by LayoutList, not by docking, so they have to be
            // repositioned whenever the panel width changes.
            listPanel.Resize += delegate { LayoutList(); };
            Label listHeader = new Label
            {
                Dock = DockStyle.Top,
                Height = S(64),
                Text = "Game Launcher".ToUpperInvariant(),
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                ForeColor = Theme.Text,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(S(6), 0, 0, 0),
            };
            Label listLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = S(28),
                Text = "БИБЛИОТЕКА",
                ForeColor = Theme.Muted,
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                Padding = new Padding(S(6), 0, 0, 0),
            };
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = S(64), BackColor = Theme.Sidebar };
            footer.Paint += delegate (object sender, PaintEventArgs e)
            {
                using (Pen border = new Pen(Theme.Border))
                    e.Graphics.DrawLine(border, 0, 0, footer.Width, 0);
            };
            FlatButton settingsButton = new FlatButton
            {
                Kind = FlatButton.Style.Ghost,
                Text = "Настройки",
                Font = new Font("Segoe UI", 9),
                Bounds = new Rectangle(0, S(14), S(110), S(34)),
            };
            settingsButton.Click += delegate { OpenSettings(); };
            refreshButton = new FlatButton
            {
                Kind = FlatButton.Style.Ghost,
                Text = "Обновить",
                Font = new Font("Segoe UI", 9),
                Bounds = new Rectangle(S(112), S(14), S(100), S(34)),
            };
            refreshButton.Click += async delegate { await LoadCatalogAsync(); };
            connectionLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Right,
                Width = S(56),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Theme.Muted,
                Font = new Font("Segoe UI", 8),
                Text = "v1.1.0",
            };
            footer.Controls.AddRange(new Control[] { settingsButton, refreshButton, connectionLabel });

            // Added in reverse: footer docks first at the bottom, the header at the top, the small
            // label under it, and the list fills the rest.
            left.Controls.Add(listPanel);
            left.Controls.Add(listLabel);
            left.Controls.Add(listHeader);
            left.Controls.Add(footer);

            // Banner on top, action bar at the bottom
            banner = new BannerBox { Dock = DockStyle.Top, Height = S(300) };

            // The height of 104 leaves room for the 54-high primary button centred vertically, as
            // computed in LayoutBottomBar.
            bottomBar = new Panel { Dock = DockStyle.Bottom, Height = S(104), BackColor = Theme.Background };
            bottomBar.Paint += delegate (object sender, PaintEventArgs e)
            {
                using (Pen border = new Pen(Theme.Border))
                    e.Graphics.DrawLine(border, S(36), 0, bottomBar.Width - S(36), 0);
            };
            // This can fire before primaryButton exists; LayoutBottomBar returns early in that
            // case.
            bottomBar.Resize += delegate { LayoutBottomBar(); };

            // Details pane inside a scroll container
            info = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, AutoScroll = true };
            info.Resize += delegate { LayoutInfo(); };

            // Banner is docked first at the top, the bottom bar next, and the details pane fills
            // the space between them.
            right.Controls.Add(info);
            right.Controls.Add(bottomBar);
            right.Controls.Add(banner);

            titleLabel = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 22, FontStyle.Bold),
                ForeColor = Theme.Text,
                UseMnemonic = false,
            };
            metaLabel = new Label
            {
                AutoSize = true,
                ForeColor = Theme.Muted,
                Font = new Font("Segoe UI", 9.5f),
                UseMnemonic = false,
            };
            folderLabel = new PathLabel { ForeColor = Theme.Muted, Font = new Font("Segoe UI", 9) };
            descriptionLabel = new Label
            {
                AutoSize = true,
                ForeColor = Theme.Text,
                Font = new Font("Segoe UI", 10.5f),
                UseMnemonic = false,
            };
            notesLabel = new Label
            {
                AutoSize = true,
                ForeColor = Theme.Muted,
                Font = new Font("Segoe UI", 9.5f),
                UseMnemonic = false,
            };

            actionsRow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                BackColor = Theme.Background,
                Margin = Padding.Empty,
            };
            // These handlers read selected when clicked, not when created, so the same three
            // buttons serve whichever game is shown.
            verifyButton = ActionButton("Проверить файлы", delegate { StartSync(selected, true); });
            folderButton = ActionButton("Открыть папку", delegate { OpenFolder(selected); });
            uninstallButton = ActionButton("Удалить", delegate { Uninstall(selected); });
            uninstallButton.Kind = FlatButton.Style.Danger;
            actionsRow.Controls.AddRange(new Control[] { verifyButton, folderButton, uninstallButton });

            info.Controls.AddRange(new Control[] { titleLabel, metaLabel, folderLabel, actionsRow, descriptionLabel, notesLabel });

            emptyLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.Muted,
                Font = new Font("Segoe UI", 11),
                Visible = false,
            };
            // BringToFront puts the empty-state label above the details pane in the z-order, so it
            // covers the pane whenever RefreshView makes it visible.
            right.Controls.Add(emptyLabel);
            emptyLabel.BringToFront();

            primaryButton = new FlatButton
            {
                Kind = FlatButton.Style.Primary,
                Text = "…",
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
            };
            primaryButton.Click += delegate { OnPrimaryClick(); };
            statusLabel = new Label
            {
                AutoSize = false,
                ForeColor = Theme.Muted,
                Font = new Font("Segoe UI", 9.5f),
                TextAlign = ContentAlignment.BottomLeft,
                UseMnemonic = false,
                AutoEllipsis = true,
            };
            progressBar = new ThinProgress { Visible = false };
            bottomBar.Controls.AddRange(new Control[] { primaryButton, statusLabel, progressBar });

            // The Resize handlers may have returned early during construction. The two explicit
            // calls position the bottom bar and details pane once all their children exist.
            ResumeLayout(true);
            LayoutBottomBar();
            LayoutInfo();
        }

        /// <summary>
        /// Sizes the button to its measured text plus S(28) of horizontal padding. The right margin
        /// spaces buttons inside the non-wrapping actionsRow.
        /// </summary>
        private FlatButton ActionButton(string text, EventHandler onClick)
        {
            FlatButton button = new FlatButton
            {
                Kind = FlatButton.Style.Secondary,
                Text = text,
                Font = new Font("Segoe UI", 9),
                Size = new Size(TextRenderer.MeasureText(text, new Font("Segoe UI", 9)).Width + S(28), S(32)),
                Margin = new Padding(0, 0, S(8), 0),
            };
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// Stacks the details labels top to bottom, each placed below the previous one's Bottom.
        /// Hidden rows (folder, actions) take no space, and the null check covers Resize events
        /// fired during construction.
        /// </summary>
        private void LayoutInfo()
        {
            if (info == null || titleLabel == null) return;
            int x = S(36);
            // Text width is the pane minus S(36) on each side, but never below S(200). For
            // example, an 800-pixel pane at 100 % gives 728.
            int width = Math.Max(S(200), info.ClientSize.Width - x * 2);
            // Children of an AutoScroll panel sit in scrolled client coordinates, so starting at
            // minus the scroll offset keeps the stack in place after a scroll.
            int y = -info.VerticalScroll.Value;
            // The large title is shifted S(3) left so its glyphs line up optically with the
            // smaller labels at x.
            titleLabel.Location = new Point(x - S(3), y);
            y = titleLabel.Bottom + S(2);
            metaLabel.Location = new Point(x, y);
            y = metaLabel.Bottom + S(2);
            if (folderLabel.Visible)
            {
                folderLabel.Bounds = new Rectangle(x, y, width, S(20));
                y = folderLabel.Bottom;
            }
            // The S(12) gap is added whether or not the folder line is shown.
            y += S(12);
            if (actionsRow.Visible)
            {
                actionsRow.Location = new Point(x, y);
                y = actionsRow.Bottom + S(18);
            }
            // A MaximumSize with zero height lets the auto-sized label wrap at width and grow
            // downward. It must be set before reading Bottom for the next row.
            descriptionLabel.MaximumSize = new Size(width, 0);
            descriptionLabel.Location = new Point(x, y);
            y = descriptionLabel.Bottom + S(14);
            notesLabel.MaximumSize = new Size(width, 0);
            notesLabel.Location = new Point(x, y);
        }

        /// <summary>
        /// Positions the primary button at the left and the status text and progress bar to its
        /// right. At 100 %, a 104-high bar puts the button at y 25, the status text at x 284, and
        /// the progress bar at y 63.
        /// </summary>
        private void LayoutBottomBar()
        {
            if (primaryButton == null) return;
            int pad = S(36);
            primaryButton.Bounds = new Rectangle(pad, (bottomBar.Height - S(54)) / 2, S(220), S(54));
            // Text is left-aligned against the button, progress bar starts under it
            int x = primaryButton.Right + S(28);
            // Status and progress share the width left of the right padding, with a floor of S(50)
            // for very narrow windows.
            int width = Math.Max(S(50), bottomBar.Width - x - pad);
            statusLabel.Bounds = new Rectangle(x, primaryButton.Top, width, S(30));
            progressBar.Bounds = new Rectangle(x, primaryButton.Top + S(38), width, S(6));
        }

        /// <summary>
        /// Gives each sidebar item a 64-pixel slot every 68 pixels, leaving a 4-pixel gap. At 100
        /// %, the third game sits at 136 minus the scroll offset.
        /// </summary>
        private void LayoutList()
        {
            int width = listPanel.ClientSize.Width;
            int offset = 0;
            foreach (GameState game in games)
            {
                game.Item.Bounds = new Rectangle(0, offset - listPanel.VerticalScroll.Value, width, S(64));
                offset += S(68);
            }
        }
        #endregion

        #region Catalog

        /// <summary>
        /// A single file shared by LoadCatalogAsync, which writes it after a successful download,
        /// and by both offline fallbacks that read it.
        /// </summary>
        private string CatalogCachePath
        {
            get { return Path.Combine(Settings.CacheDir, "catalog.json"); }
        }

        /// <summary>
        /// Downloads the catalog, or falls back to the cached copy, then rebuilds the library. When
        /// online it also fetches banners and offers a launcher update, in that order. The footer
        /// label shows an ellipsis while loading, the version when online, and the offline text on
        /// failure.
        /// </summary>
        private async Task LoadCatalogAsync()
        {
            if (loadingCatalog) return;
            loadingCatalog = true;
            refreshButton.Enabled = false;
            connectionLabel.Text = "…";

            Catalog catalog = null;
            try
            {
                // The ticks query value changes on every call, so an intermediate HTTP cache
                // cannot answer with an older copy of the catalog.
                string text = await Net.GetStringAsync(http, settings.BaseUrl + "catalog.json?t=" + DateTime.UtcNow.Ticks,
                    CancellationToken.None);
                // Parsing happens before the cache write, so text that fails to parse is handled
                // like a failed download and never replaces the cached catalog.
                catalog = Json.Parse<Catalog>(text);
                try
                {
                    Directory.CreateDirectory(Settings.CacheDir);
                    File.WriteAllText(CatalogCachePath, text);
                }
                catch
                {
                    // The cache is only the offline fallback; a catalog that could not be cached
                    // is still fresh, so the launcher stays online with it.
                }
                offline = false;
            }
            catch (Exception exception)
            {
                // The reason is kept for the empty-library text and the Unavailable status line.
                offline = true;
                offlineReason = Describe(exception);
                try
                {
                    if (File.Exists(CatalogCachePath))
                        catalog = Json.Parse<Catalog>(File.ReadAllText(CatalogCachePath));
                }
                catch
                {
                    // No cache either, the library shows locally installed games only
                }
            }
            finally
            {
                loadingCatalog = false;
                refreshButton.Enabled = true;
            }

            // With neither a download nor a cache, an empty Catalog still lets RebuildGames list
            // the installs recorded in settings.
            RebuildGames(catalog ?? new Catalog());
            connectionLabel.Text = "v1.1.0";
            connectionLabel.ForeColor = Theme.Muted;
            if (offline)
            {
                connectionLabel.Text = "офлайн";
                connectionLabel.ForeColor = Theme.Danger;
            }
            else
            {
                await LoadBannersAsync();
                // Only a downloaded catalog reaches this branch. The launcher update check
                // therefore never runs against a cached catalog.
                if (catalog != null) await OfferLauncherUpdateAsync(catalog.Launcher);
            }
        }

        /// <summary>
        /// A game stays in the library after it is removed from the catalog, as
        /// long as it is installed, so it can still be launched or deleted.
        /// </summary>
        private void RebuildGames(Catalog catalog)
        {
            // Existing states are kept by id, case-insensitively, so a running Process, a result
            // Message, loaded images and the object that opGame points to all survive a refresh.
            Dictionary<string, GameState> previous = games.ToDictionary(g => g.Id, StringComparer.OrdinalIgnoreCase);
            games.Clear();

            // Entries that are null or have no id are skipped, and a missing Games list counts as
            // empty.
            foreach (GameEntry entry in (catalog.Games ?? new List<GameEntry>()).Where(e => e != null && !string.IsNullOrEmpty(e.Id)))
            {
                GameState state;
                // Reusing the same object matters for an operation in progress: StatusOf compares
                // opGame by reference, so the game stays Busy after the rebuild.
                if (!previous.TryGetValue(entry.Id, out state)) state = new GameState();
                state.Entry = entry;
                state.InCatalog = true;
                games.Add(state);
            }
            // Installs maps a game id to its folder, as written by StartSync. Ids already listed
            // by the catalog are skipped here.
            foreach (var install in settings.Installs)
            {
                if (games.Any(g => string.Equals(g.Id, install.Key, StringComparison.OrdinalIgnoreCase))) continue;
                // Only a folder with a readable manifest keeps a delisted game in the library. Its
                // entry is built from the manifest, with the id used as the title.
                Manifest manifest = GameInstaller.LoadInstalled(install.Value);
                if (manifest == null) continue;
                GameState state;
                if (!previous.TryGetValue(install.Key, out state)) state = new GameState();
                state.Entry = new GameEntry
                {
                    Id = install.Key,
                    Title = install.Key,
                    Version = manifest.Version,
                    Exe = manifest.Exe,
                };
                state.InCatalog = false;
                games.Add(state);
            }

            // Install state is always re-read from disk, while icon and banner are loaded only
            // when the state has none yet.
            foreach (GameState game in games)
            {
                string dir = settings.GameDir(game.Id);
                game.Installed = dir == null ? null : GameInstaller.LoadInstalled(dir);
                if (game.Icon == null) game.Icon = LoadGameIcon(game);
                if (game.Banner == null) game.Banner = LoadCachedBanner(game);
            }

            // Rebuild the sidebar list
            listPanel.SuspendLayout();
            // ToList copies the items first, because removing controls while enumerating the
            // Controls collection would change it underneath the loop.
            foreach (GameListItem old in listPanel.Controls.OfType<GameListItem>().ToList())
            {
                listPanel.Controls.Remove(old);
                old.Dispose();
            }
            foreach (GameState game in games)
            {
                // Each click handler captures its own game, so every list item selects the game it
                // was built for.
                GameState state = game;
                game.Item = new GameListItem { Title = game.Title, Text = game.Title };
                game.Item.Click += delegate { Select(state); };
                listPanel.Controls.Add(game.Item);
            }
            listPanel.ResumeLayout();
            LayoutList();

            // The previous selection is kept by id when it still exists; otherwise the first game
            // is chosen, or null for an empty library, which shows the empty-state text.
            GameState keep = selected == null ? null : games.FirstOrDefault(g => g.Id == selected.Id);
            Select(keep ?? games.FirstOrDefault());
        }

        /// <summary>
        /// The single way to change the selection: it updates every item's highlight, then repaints
        /// the details for the new game.
        /// </summary>
        private void Select(GameState game)
        {
            selected = game;
            foreach (GameState state in games) state.Item.Selected = ReferenceEquals(state, game);
            RefreshView();
        }
        #endregion

        #region View

        /// <summary>
        /// Computed fresh on every refresh by StatusOf and never stored, so it always matches the
        /// current fields.
        /// </summary>
        private enum GameStatus
        {
            NotInstalled,
            Ready,
            UpdateAvailable,
            Busy,
            Running,
            Unavailable   // not installed and cannot be installed right now
        }

        /// <summary>
        /// The order of checks sets priority. A game with an operation running is Busy even while
        /// its process runs, and a running game is never offered an update.
        /// </summary>
        private GameStatus StatusOf(GameState game)
        {
            if (ReferenceEquals(game, opGame)) return GameStatus.Busy;
            if (game.Process != null) return GameStatus.Running;
            // Offline, or once delisted, a game that is not installed cannot be fetched and shows
            // as Unavailable.
            if (game.Installed == null)
                return game.InCatalog && !offline ? GameStatus.NotInstalled : GameStatus.Unavailable;
            // Versions are compared for inequality, not order, so any catalog version that differs
            // from the installed one counts as an update. Offline or delisted games stay Ready.
            if (!offline && game.InCatalog && game.Entry.Version != game.Installed.Version)
                return GameStatus.UpdateAvailable;
            return GameStatus.Ready;
        }

        /// <summary>
        /// Repaints every sidebar item, then the selected game's details and bottom bar, from
        /// StatusOf and the GameState fields. Ends with LayoutInfo, because label heights change
        /// with their text.
        /// </summary>
        private void RefreshView()
        {
            foreach (GameState state in games) RefreshItem(state);

            bool any = selected != null;
            emptyLabel.Visible = !any;
            if (!any)
            {
                emptyLabel.Text = offline
                    ? "Нет связи с сервером обновлений.\n" + offlineReason + "\n\nПроверьте интернет и нажмите «Обновить»."
                    : "Каталог игр пуст.";
                return;
            }

            GameState game = selected;
            GameStatus status = StatusOf(game);
            GameEntry entry = game.Entry;

            banner.Title = game.Title;
            banner.Image = game.Banner;
            titleLabel.Text = game.Title;

            List<string> meta = new List<string>();
            if (game.Installed != null) meta.Add("Установлена версия " + game.Installed.Version);
            // The catalog version is shown only when it is not installed yet or differs from the
            // installed one.
            if (game.InCatalog && (game.Installed == null || status == GameStatus.UpdateAvailable))
                meta.Add("Доступна версия " + entry.Version);
            if (entry.Size > 0) meta.Add(FormatSize(entry.Size) + " на диске");
            if (game.Installed == null && entry.DownloadSize > 0)
                meta.Add("загрузка " + FormatSize(entry.DownloadSize));
            if (!game.InCatalog) meta.Add("больше не распространяется");
            metaLabel.Text = string.Join("  ·  ", meta);

            string path = settings.GameDir(game.Id);
            // The folder line needs both a recorded folder and a valid install. The text is set
            // even when hidden.
            folderLabel.Visible = game.Installed != null && path != null;
            folderLabel.Text = "Папка: " + path;

            descriptionLabel.Text = entry.Description ?? "";
            notesLabel.Text = string.IsNullOrWhiteSpace(entry.Notes) ? "" : "Что нового в " + entry.Version + ":\n" + entry.Notes;

            // True only when an operation is running for a different game. The shown game's own
            // operation is covered by the Busy status instead.
            bool busy = opGame != null && !ReferenceEquals(opGame, game);
            actionsRow.Visible = game.Installed != null;
            // Verifying downloads from the server, so it needs the catalog entry and a connection.
            // A game that needs an update uses the primary button instead.
            verifyButton.Enabled = status == GameStatus.Ready && game.InCatalog && !offline && !busy;
            folderButton.Enabled = true;
            // Uninstall is allowed for any installed game that is not busy or running, even while
            // offline.
            uninstallButton.Enabled = (status == GameStatus.Ready || status == GameStatus.UpdateAvailable) && !busy;

            primaryButton.Kind = FlatButton.Style.Primary;
            switch (status)
            {
                case GameStatus.NotInstalled:
                    primaryButton.Text = "УСТАНОВИТЬ";
                    primaryButton.Enabled = !busy;
                    break;
                case GameStatus.UpdateAvailable:
                    primaryButton.Text = "ОБНОВИТЬ";
                    primaryButton.Enabled = !busy;
                    break;
                case GameStatus.Ready:
                    primaryButton.Text = "ИГРАТЬ";
                    // Launching does not depend on busy, so a ready game can be played while
                    // another one downloads.
                    primaryButton.Enabled = true;
                    break;
                case GameStatus.Busy:
                    primaryButton.Text = "ОТМЕНА";
                    primaryButton.Kind = FlatButton.Style.Secondary;
                    // After Cancel the button greys out until the operation ends. An uninstall has
                    // no token source, so it can never be cancelled here.
                    primaryButton.Enabled = opCts != null && !opCts.IsCancellationRequested;
                    break;
                case GameStatus.Running:
                    primaryButton.Text = "ЗАПУЩЕНА";
                    primaryButton.Enabled = false;
                    break;
                default:
                    primaryButton.Text = "НЕДОСТУПНА";
                    primaryButton.Enabled = false;
                    break;
            }
            primaryButton.Invalidate();

            // During an operation, the status line and bar come from the last progress report.
            // Otherwise the last result message wins, and failing that a hint for the status.
            progressBar.Visible = status == GameStatus.Busy;
            statusLabel.ForeColor = Theme.Muted;
            if (status == GameStatus.Busy)
            {
                statusLabel.Text = game.Progress == null ? "Подготовка…" : DescribeProgress(game.Progress);
                progressBar.Value = game.Progress == null ? 0 : OverallFraction(game.Progress);
            }
            else if (game.Message != null)
            {
                statusLabel.Text = game.Message;
                statusLabel.ForeColor = game.MessageIsError ? Theme.Danger : Theme.Success;
            }
            else
            {
                switch (status)
                {
                    case GameStatus.NotInstalled:
                        string partial = settings.GameDir(game.Id);
                        // A download state folder inside the recorded folder means an earlier
                        // install stopped partway. The hint then names where the partial files
                        // were kept.
                        statusLabel.Text = partial != null && Directory.Exists(GameInstaller.StateDir(partial))
                            ? "Загрузка не завершена, скачанное сохранено в " + partial
                            : "Папку для установки можно будет выбрать";
                        break;
                    case GameStatus.UpdateAvailable:
                        statusLabel.Text = "Скачаются только изменённые файлы";
                        break;
                    case GameStatus.Running:
                        statusLabel.Text = "Игра запущена";
                        break;
                    case GameStatus.Unavailable:
                        statusLabel.Text = offline ? "Нет связи с сервером: " + offlineReason : "Игра недоступна";
                        break;
                    default:
                        statusLabel.Text = offline ? "Офлайн: обновления не проверялись" : "Установлена последняя версия";
                        break;
                }
            }
            // For a game waiting on another game's operation, this replaces the hint and tells the
            // user which download blocks it. Ready and Running games keep their own text.
            if (busy && status != GameStatus.Ready && status != GameStatus.Running)
                statusLabel.Text = "Дождитесь завершения загрузки " + opGame.Title;

            LayoutInfo();
        }

        /// <summary>
        /// Repaints one sidebar item from its status. The default branch is Ready, where StatusOf
        /// guarantees Installed is set.
        /// </summary>
        private void RefreshItem(GameState game)
        {
            GameListItem item = game.Item;
            if (item == null) return;
            item.Icon = game.Icon;
            item.Progress = null;
            item.SubtitleColor = Theme.Muted;
            switch (StatusOf(game))
            {
                case GameStatus.NotInstalled:
                    item.Subtitle = "Не установлена" + (game.Entry.DownloadSize > 0 ? " · " + FormatSize(game.Entry.DownloadSize) : "");
                    break;
                case GameStatus.UpdateAvailable:
                    item.Subtitle = "Доступно обновление";
                    item.SubtitleColor = Theme.Accent;
                    break;
                case GameStatus.Busy:
                    item.Subtitle = game.Progress == null ? "Подготовка…" : ShortProgress(game.Progress);
                    item.SubtitleColor = Theme.Accent;
                    item.Progress = game.Progress == null ? 0 : OverallFraction(game.Progress);
                    break;
                case GameStatus.Running:
                    item.Subtitle = "Запущена";
                    item.SubtitleColor = Theme.Success;
                    break;
                case GameStatus.Unavailable:
                    item.Subtitle = "Недоступна";
                    break;
                default:
                    item.Subtitle = "Версия " + game.Installed.Version;
                    break;
            }
            item.Invalidate();
        }

        /// <summary>
        /// Maps a phase fraction onto one bar: checking fills 0–10 %, downloading 10–95 %, and
        /// anything later 95–100 %. For example, downloading at 0.5 gives 0.10 + 0.425 = 0.525.
        /// </summary>
        private static double OverallFraction(ProgressInfo p)
        {
            switch (p.Phase)
            {
                case Phase.Checking: return p.Fraction * 0.10;
                case Phase.Downloading: return 0.10 + p.Fraction * 0.85;
                default: return 0.95 + p.Fraction * 0.05;
            }
        }

        /// <summary>
        /// The compact sidebar wording. Only the download phase shows a percentage; Fraction 0.374
        /// gives 37 %, since the cast truncates.
        /// </summary>
        private static string ShortProgress(ProgressInfo p)
        {
            switch (p.Phase)
            {
                case Phase.Checking: return "Проверка файлов…";
                case Phase.Downloading: return "Загрузка " + (int)(p.Fraction * 100) + "%";
                default: return "Установка…";
            }
        }

        /// <summary>
        /// The full status line for the bottom bar, with byte counts, speed and remaining time
        /// while downloading.
        /// </summary>
        private static string DescribeProgress(ProgressInfo p)
        {
            switch (p.Phase)
            {
                case Phase.Checking:
                    return p.Total > 0 ? "Проверка файлов… " + (int)(p.Fraction * 100) + "%" : "Проверка файлов…";
                case Phase.Downloading:
                    string text = "Загрузка: " + FormatSize(p.Done) + " из " + FormatSize(p.Total);
                    // Below 1 KB/s, speed and remaining time are left out, which also avoids
                    // dividing by a zero rate.
                    if (p.BytesPerSecond > 1024)
                    {
                        // Remaining bytes over the current rate. For example, 300 MB left at 2
                        // MB/s is 150 s, shown as 2:30, while 5400 s is shown as 1 ч 30 мин.
                        TimeSpan left = TimeSpan.FromSeconds(Math.Max(0, p.Total - p.Done) / p.BytesPerSecond);
                        text += "  ·  " + FormatSize((long)p.BytesPerSecond) + "/с  ·  осталось " +
                                (left.TotalHours >= 1 ? (int)left.TotalHours + " ч " + left.Minutes + " мин"
                                                      : left.Minutes + ":" + left.Seconds.ToString("00"));
                    }
                    return text;
                default:
                    return "Установка файлов…";
            }
        }

        /// <summary>
        /// Picks one unit: GB with one decimal, whole MB, or whole KB with a floor of 1. So 1.5 GiB
        /// reads as 1.5 ГБ and 0 or 500 bytes read as 1 КБ. The decimal separator follows the
        /// current culture.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0") + " ГБ";
            if (bytes >= 1024L * 1024) return (bytes / (1024.0 * 1024)).ToString("0") + " МБ";
            return Math.Max(1, bytes / 1024) + " КБ";
        }

        /// <summary>
        /// The inner exception says what really went wrong (no network at all,
        /// an incomplete certificate chain, a bad URL), the task exception only
        /// says the task failed.
        /// </summary>
        private static string Describe(Exception exception)
        {
            while (exception is AggregateException && exception.InnerException != null) exception = exception.InnerException;
            // After unwrapping AggregateException, the deepest inner message replaces the outer
            // one, because it names the concrete cause.
            string message = exception.Message;
            for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException)
                message = inner.Message;
            // The cancellation check is made on the unwrapped exception itself, not its inners. A
            // request timeout from HttpClient surfaces this way.
            if (exception is TaskCanceledException) message = "сервер не ответил вовремя";
            return message;
        }
        #endregion

        #region Actions

        /// <summary>
        /// The primary button's meaning follows the status at click time. Running and Unavailable
        /// games do nothing, because their button is disabled anyway.
        /// </summary>
        private void OnPrimaryClick()
        {
            GameState game = selected;
            if (game == null) return;
            switch (StatusOf(game))
            {
                case GameStatus.NotInstalled:
                case GameStatus.UpdateAvailable:
                    StartSync(game, false);
                    break;
                case GameStatus.Ready:
                    Launch(game);
                    break;
                case GameStatus.Busy:
                    // Only signals the token. StartSync's catch and finally clear the state, while
                    // this refresh disables the button at once.
                    if (opCts != null) opCts.Cancel();
                    RefreshView();
                    break;
            }
        }

        /// <summary>
        /// Installs, updates or verifies one game on a worker thread, reporting progress back to
        /// the UI. It is async void because button handlers start it. Every failure is caught here
        /// and stored as game.Message, which the final refresh shows.
        /// </summary>
        private async void StartSync(GameState game, bool verifyAll)
        {
            // Enforces one operation at a time across all games. A second click while something
            // runs is ignored.
            if (game == null || opGame != null) return;

            string dir = settings.GameDir(game.Id);
            // An installed game syncs into its recorded folder. Otherwise the user picks one, and
            // cancelling the dialog starts nothing.
            if (game.Installed == null)
            {
                dir = AskInstallDir(game);
                if (dir == null) return;
            }

            // From here the game counts as Busy, and the Cancel button needs opCts to exist.
            opGame = game;
            opCts = new CancellationTokenSource();
            game.Message = null;
            game.Progress = null;
            RefreshView();

            // Progress<T> created on the UI thread posts each report back to that thread, so this
            // handler can touch controls directly.
            Progress<ProgressInfo> progress = new Progress<ProgressInfo>(delegate (ProgressInfo p)
            {
                // Reports still queued after the operation ended are dropped; without this they
                // would restore a stale Progress after finally cleared it.
                if (!ReferenceEquals(opGame, game)) return;
                game.Progress = p;
                RefreshItem(game);
                if (ReferenceEquals(selected, game))
                {
                    statusLabel.Text = DescribeProgress(p);
                    progressBar.Value = OverallFraction(p);
                }
            });

            // Captured before the sync, because Installed is reloaded afterwards and the result
            // message distinguishes install from update.
            bool wasInstalled = game.Installed != null;
            try
            {
                Directory.CreateDirectory(dir);
                // The folder is recorded before downloading, so an interrupted install is
                // remembered and the partial download hint can find it next time.
                settings.Installs[game.Id] = dir;
                settings.Save();
                GameInstaller installer = new GameInstaller(http, settings.BaseUrl);
                CancellationToken token = opCts.Token;
                // Task.Run keeps even the synchronous start of SyncAsync off the UI thread. The
                // token is read first, because opCts is disposed and cleared in finally.
                await Task.Run(() => installer.SyncAsync(game.Entry, dir, verifyAll, progress, token));
                game.Installed = GameInstaller.LoadInstalled(dir);
                // A failed icon load keeps the previous icon rather than blanking it.
                game.Icon = LoadGameIcon(game) ?? game.Icon;
                game.Message = verifyAll ? "Файлы проверены и исправлены" : (wasInstalled ? "Игра обновлена" : "Игра установлена");
                game.MessageIsError = false;
            }
            catch (Exception) when (opCts != null && opCts.IsCancellationRequested)
            {
                // The filter runs before finally, while opCts still exists. Any exception after a
                // cancel request is therefore reported as a user stop, not an error.
                game.Message = "Загрузка остановлена. Скачанное сохранено, можно продолжить.";
                game.MessageIsError = false;
            }
            catch (Exception exception)
            {
                game.Message = "Ошибка: " + Describe(exception);
                game.MessageIsError = true;
            }
            finally
            {
                // Cleared before the refresh below, so the game leaves the Busy status and other
                // games' buttons are enabled again.
                opGame = null;
                opCts.Dispose();
                opCts = null;
                game.Progress = null;
            }
            // The window may have been closed during the await, which OnFormClosing allows after
            // cancelling; its controls must not be touched then.
            if (!IsDisposed) RefreshView();
        }

        /// <summary>
        /// Starts the installed executable, watches for its exit to return the game to Ready, and
        /// minimizes the launcher. Only the Ready status reaches here, so Installed and the game
        /// folder are both set.
        /// </summary>
        private void Launch(GameState game)
        {
            // The manifest's executable path wins over the catalog's. Forward slashes are turned
            // into backslashes before joining with the folder.
            string exe = Path.Combine(settings.GameDir(game.Id), (game.Installed.Exe ?? game.Entry.Exe ?? "").Replace('/', '\\'));
            if (!File.Exists(exe))
            {
                game.Message = "Не найден файл игры. Нажмите «Проверить файлы».";
                game.MessageIsError = true;
                RefreshView();
                return;
            }
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(exe, game.Entry.Args ?? "")
                {
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    UseShellExecute = false,
                };
                Process process = Process.Start(startInfo);
                // With UseShellExecute off, a null process is not expected; the check only keeps
                // the code below from running on one.
                if (process == null) return;
                // The handler is attached before exit events are enabled, so a game that exits
                // at once is still seen to end.
                process.Exited += delegate
                {
                    if (IsDisposed) return;
                    // Exited is raised on a thread-pool thread, so the state change and repaint
                    // are marshalled to the UI thread.
                    BeginInvoke(new Action(delegate
                    {
                        game.Process = null;
                        process.Dispose();
                        RefreshView();
                    }));
                };
                process.EnableRaisingEvents = true;
                game.Process = process;
                game.Message = null;
                RefreshView();
                // Minimizing comes after the refresh, so the form already shows the Running status
                // when restored.
                WindowState = FormWindowState.Minimized;
            }
            catch (Exception exception)
            {
                game.Message = "Не удалось запустить: " + exception.Message;
                game.MessageIsError = true;
                RefreshView();
            }
        }

        /// <summary>
        /// Opens the game's folder in Explorer only if it still exists. The quotes keep a path with
        /// spaces as one argument.
        /// </summary>
        private void OpenFolder(GameState game)
        {
            if (game == null) return;
            string dir = settings.GameDir(game.Id);
            if (dir != null && Directory.Exists(dir))
                Process.Start("explorer.exe", "\"" + dir + "\"");
        }

        /// <summary>
        /// Removes the game files recorded in the manifest. Deliberately does not
        /// touch anything else in the folder: the user may have pointed the
        /// launcher at an existing library and other games live there.
        /// </summary>
        private async void Uninstall(GameState game)
        {
            // Shares the single-operation guard with StartSync and needs a recorded folder. The
            // user must confirm before anything is deleted.
            if (game == null || opGame != null) return;
            string dir = settings.GameDir(game.Id);
            if (dir == null) return;
            if (MessageBox.Show(this,
                    "Удалить " + game.Title + "?\n\nБудут удалены файлы игры из папки\n" + dir + "\n\nДругие файлы в этой папке останутся.",
                    "Удаление", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // Marks the game Busy without creating opCts, so neither the Cancel button nor the
            // close prompt applies during uninstall.
            opGame = game;
            // A non-null progress keeps the Busy views from showing the preparing text. The status
            // line is then overwritten with the uninstall text.
            game.Progress = new ProgressInfo { Phase = Phase.Installing };
            RefreshView();
            statusLabel.Text = "Удаление…";
            try
            {
                // The bool tells whether the folder itself could be removed. The message then says
                // whether other files remain there.
                bool directoryRemoved = await Task.Run(() => GameInstaller.Uninstall(dir));
                settings.Installs.Remove(game.Id);
                settings.Save();
                game.Installed = null;
                game.Icon = null;
                game.Message = directoryRemoved ? "Игра удалена" : "Игра удалена. В папке остались другие файлы: " + dir;
                game.MessageIsError = false;
            }
            catch (Exception exception)
            {
                // After a failure, the manifest is re-read so the view reflects what is actually
                // left on disk.
                game.Installed = GameInstaller.LoadInstalled(dir);
                game.Message = "Не удалось удалить: " + Describe(exception) +
                    (exception is IOException ? " Закройте игру и попробуйте снова." : "");
                game.MessageIsError = true;
            }
            finally
            {
                opGame = null;
                game.Progress = null;
            }
            // A delisted game with no install must leave the list. The cached catalog is used for
            // the rebuild, so no network request is made.
            if (!game.InCatalog && game.Installed == null)
                RebuildGames(CachedCatalog());
            else
                RefreshView();
        }

        /// <summary>
        /// Where to put the game: a browsed folder that does not already hold the
        /// game gets a subfolder named after the game. The suggestion is the
        /// game's existing folder or the default library folder.
        /// </summary>
        private string AskInstallDir(GameState game)
        {
            // Shows the install-folder dialog and returns the chosen path, or null if the user
            // cancels. The dialog's hooks adjust browsed folders, describe space needs and
            // validate the choice against the other installs.
            string folderName = FolderPromptForm.FolderName(game.Title);
            string suggested = settings.GameDir(game.Id) ?? Path.Combine(settings.LibraryDir, folderName);
            string exeName = (game.Entry.Exe ?? "").Replace('/', '\\');
            // Requires the installed size plus 5 % headroom. For example, 20 GB needs 21 GB free.
            long needed = game.Entry.Size + game.Entry.Size / 20;
            using (FolderPromptForm dialog = new FolderPromptForm(scale, "Установка " + game.Title,
                game.Title, "Папка установки", suggested,
                "Если игра уже скачана в выбранную папку, лаунчер проверит файлы и докачает только недостающие.",
                "Установить", "Отмена"))
            {
                dialog.AdjustBrowsed = delegate (string picked)
                {
                    // A browsed folder that already holds the executable, a download state, or has
                    // the game's folder name is used as is. Any other folder gets a subfolder with
                    // that name appended.
                    bool bare = !(File.Exists(Path.Combine(picked, exeName)) ||
                        Directory.Exists(GameInstaller.StateDir(picked)) ||
                        string.Equals(Path.GetFileName(picked.TrimEnd('\\')), folderName, StringComparison.OrdinalIgnoreCase));
                    return bare ? Path.Combine(picked, folderName) : picked;
                };
                dialog.Describe = delegate (string path)
                {
                    // The space line reads free space fresh for each path. A negative value leaves
                    // the free part off.
                    long free = FolderPromptForm.FreeSpace(path);
                    string text = "Нужно " + FormatSize(needed) + " (загрузка " + FormatSize(game.Entry.DownloadSize) + ")";
                    return free >= 0 ? text + "  ·  свободно " + FormatSize(free) : text;
                };
                // Checks run in order: writable, enough free space when it is known, not the
                // folder of another installed game, and finally confirmation for a non-empty
                // folder. A null return means every check passed.
                dialog.ValidatePath = delegate (string path)
                {
                    string writable = FolderPromptForm.CheckWritable(path);
                    if (writable != null) return writable;
                    long free = FolderPromptForm.FreeSpace(path);
                    if (free >= 0 && free < needed)
                        return "Недостаточно места: нужно " + FormatSize(needed) + ", свободно " + FormatSize(free) + ".";
                    // Both sides are compared without trailing backslashes and ignoring case.
                    // Other games' folders are expanded with GetFullPath first.
                    GameState other = games.FirstOrDefault(g => !ReferenceEquals(g, game) && settings.GameDir(g.Id) != null &&
                        string.Equals(Path.GetFullPath(settings.GameDir(g.Id)).TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
                    if (other != null) return "В этой папке уже установлена " + other.Title + ". Выберите другую.";
                    // An empty folder or one that already holds the game files is fine without
                    // asking. Anything else gets an explicit confirmation, so a game folder
                    // chosen by accident is never silently polluted.
                    bool looksLikeGame = File.Exists(Path.Combine(path, exeName)) || Directory.Exists(GameInstaller.StateDir(path));
                    if (!looksLikeGame && Directory.EnumerateFileSystemEntries(path).Any() &&
                        MessageBox.Show(this, "Папка " + path + " не пуста.\n\n" +
                            "Установить игру прямо в неё? Файлы игры лягут рядом с тем, что там уже есть.",
                            "Установка", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return "";
                    return null;
                };
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                // Runs only after OK, so cancelling the dialog leaves any earlier partial install
                // untouched.
                ForgetUnfinishedInstall(game, dialog.SelectedPath);
                return dialog.SelectedPath;
            }
        }

        /// <summary>
        /// A second install attempt into another folder must not leave an empty
        /// folder behind. The previous folder is kept as it is if it holds a
        /// completed install; otherwise its download state is deleted, and the
        /// folder itself too if nothing else is left in it.
        /// </summary>
        private void ForgetUnfinishedInstall(GameState game, string newDir)
        {
            // Nothing happens when there is no earlier folder, or when it matches the new one,
            // compared by full path ignoring case and trailing backslashes.
            string previous = settings.GameDir(game.Id);
            if (previous == null || string.Equals(Path.GetFullPath(previous).TrimEnd('\\'),
                newDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
            // A folder with a readable manifest is a finished install and is left alone entirely,
            // including its settings entry.
            if (GameInstaller.LoadInstalled(previous) != null) return;
            GameInstaller.TryDeleteDirectory(GameInstaller.StateDir(previous));
            try
            {
                // Only an empty folder is deleted. Lock and permission errors are ignored, leaving
                // the folder in place.
                if (Directory.Exists(previous) && !Directory.EnumerateFileSystemEntries(previous).Any())
                    Directory.Delete(previous);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // The entry is dropped here, and StartSync records the new folder right after the
            // dialog returns.
            settings.Installs.Remove(game.Id);
            settings.Save();
        }

        /// <summary>
        /// Any read or parse failure gives an empty catalog, so the rebuild then lists installed
        /// games only.
        /// </summary>
        private Catalog CachedCatalog()
        {
            try
            {
                return Json.Parse<Catalog>(File.ReadAllText(CatalogCachePath));
            }
            catch
            {
                return new Catalog();
            }
        }

        private void OpenSettings()
        {
            // The form learns whether an operation is running through the last argument.
            using (SettingsForm form = new SettingsForm(settings, scale, opGame == null))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                if (form.LauncherRelaunched)
                {
                    // The settings form already replaced the executable and started the new one
                    closingForUpdate = true;
                    // The flag is set before Close so OnFormClosing does not ask about an ongoing
                    // download.
                    Close();
                    return;
                }
                settings.Save();
                // The reload is not awaited. The loadingCatalog guard keeps it from overlapping
                // another load.
                LoadCatalogAsync();
            }
        }

        /// <summary>
        /// The launcher ships through the same catalog as everything else, so an
        /// update is just a newer version listed there. A dialog offers it; after
        /// the update is downloaded the launcher closes.
        /// </summary>
        private async Task OfferLauncherUpdateAsync(LauncherInfo launcher)
        {
            // Runs at most once per session, and only when the catalog lists a download URL and a
            // newer version.
            if (launcherUpdateOffered || launcher == null || string.IsNullOrEmpty(launcher.Url)) return;
            // Compared with this build's version. It is written out wherever it is used, here and in
            // the message below as in the footer label and the settings dialog, so all are kept in step.
            if (!LauncherSetup.IsNewer(launcher.Version, "1.1.0")) return;
            launcherUpdateOffered = true;
            if (MessageBox.Show(this, "Доступна новая версия лаунчера: " + launcher.Version +
                    " (сейчас 1.1.0).\nОбновить сейчас?",
                    "Game Launcher", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                return;
            // Checked after the modal prompt, so a confirmed update still does not start while a
            // game operation is running.
            if (opGame != null) return;
            try
            {
                connectionLabel.Text = "…";
                await LauncherSetup.UpdateAsync(http, settings.BaseUrl, launcher);
                closingForUpdate = true;
                // Close is reached only after UpdateAsync finished without throwing, and the flag
                // stops the close prompt from interfering.
                Close();
            }
            catch (Exception exception)
            {
                // The footer ellipsis set above is restored to the version text before the
                // warning.
                connectionLabel.Text = "v1.1.0";
                MessageBox.Show(this, "Не удалось обновить лаунчер: " + Describe(exception),
                    "Game Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Asks before closing during a download. Only a user close is intercepted, so a system
        /// shutdown or an update restart closes without asking.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // opCts is checked as well, so an uninstall in progress (which has no token source)
            // closes without the prompt.
            if (opGame != null && opCts != null && !closingForUpdate && e.CloseReason == CloseReason.UserClosing)
            {
                if (MessageBox.Show(this, "Идёт загрузка " + opGame.Title + ". Прервать? Скачанное сохранится, продолжить можно позже.",
                        "Game Launcher", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                // Cancelling lets StartSync finish in the background, and its IsDisposed check
                // skips the repaint once the form is gone.
                opCts.Cancel();
            }
            base.OnFormClosing(e);
        }
        #endregion

        #region Media

        /// <summary>
        /// The banner of each catalog game, cached on disk between runs.
        /// </summary>
        private async Task LoadBannersAsync()
        {
            // Downloads one banner at a time. ToList takes a snapshot, because the library can be
            // rebuilt during the awaits. A failure for one game does not stop the rest.
            foreach (GameState game in games.Where(g => g.InCatalog && !string.IsNullOrEmpty(g.Entry.Banner)).ToList())
            {
                try
                {
                    string cache = BannerCachePath(game);
                    // A banner already on disk is never downloaded again, even if the server copy
                    // under the same name has changed.
                    if (File.Exists(cache)) continue;
                    byte[] bytes = await Net.GetBytesAsync(http, Net.Combine(settings.BaseUrl, game.Entry.Banner), CancellationToken.None);
                    Directory.CreateDirectory(Settings.CacheDir);
                    File.WriteAllBytes(cache, bytes);
                    game.Banner = LoadCachedBanner(game);
                    // Only the selected game's banner box is updated at once; other games pick up
                    // their image when selected.
                    if (ReferenceEquals(game, selected)) banner.Image = game.Banner;
                }
                catch
                {
                    // No media is not an error, the placeholder is painted instead
                }
            }
        }

        /// <summary>
        /// Builds the cache file name as id, a dash, and the banner's file name with any query
        /// removed. For example, id a with banner img/b.jpg?v=2 gives a-b.jpg in the cache folder.
        /// </summary>
        private static string BannerCachePath(GameState game)
        {
            string name = Path.GetFileName(game.Entry.Banner.Split('?')[0]);
            string baseDir = Path.GetFullPath(Settings.CacheDir);
            string path = Path.GetFullPath(Path.Combine(baseDir, game.Id + "-" + name));
            string prefix = baseDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The full path must stay inside the cache folder. An id or name with separators or
            // dot-dot parts that would escape it makes this throw, which every caller catches.
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Недопустимое имя файла баннера: " + game.Id);
            return path;
        }

        /// <summary>
        /// A copy that owns its own memory, the image file in the cache folder
        /// must not stay locked.
        /// </summary>
        private static Image LoadCachedBanner(GameState game)
        {
            // Returns null for no banner configured, no cached file, or any read or decode error,
            // and the banner box then paints its placeholder.
            if (string.IsNullOrEmpty(game.Entry.Banner)) return null;
            try
            {
                string cache = BannerCachePath(game);
                if (!File.Exists(cache)) return null;
                // GDI+ needs the source stream for an image's whole life. Copying into a new
                // Bitmap lets both the stream and the decoded image be disposed right away.
                using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(cache)))
                using (Image image = Image.FromStream(stream))
                    return new Bitmap(image);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The icon embedded in the game executable itself, shown in the library
        /// list. Loaded at the list's size with the shell extractor, with
        /// ExtractAssociatedIcon as the fallback.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHDefExtractIcon(string iconFile, int index, uint flags, out IntPtr large, out IntPtr small, uint iconSize);

        /// <summary>
        /// Frees the icon handles returned by SHDefExtractIcon; Icon.FromHandle does not take
        /// ownership of them.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Returns the first icon of the installed executable as a bitmap, or null when the game is
        /// not installed, the file is missing, or extraction fails.
        /// </summary>
        private Image LoadGameIcon(GameState game)
        {
            string dir = settings.GameDir(game.Id);
            if (game.Installed == null || dir == null) return null;
            string exe = Path.Combine(dir, (game.Installed.Exe ?? "").Replace('/', '\\'));
            if (!File.Exists(exe)) return null;
            try
            {
                // The requested size follows the DPI: 48 pixels at 100 % and 72 at 150 %.
                uint size = (uint)S(48);
                IntPtr large, small;
                // A zero result means success. A call that succeeds without a large icon falls
                // through to the fallback below.
                if (SHDefExtractIcon(exe, 0, 0, out large, out small, size | 0x100000) == 0 && large != IntPtr.Zero)
                {
                    try
                    {
                        // ToBitmap copies the pixels, so the bitmap stays valid after the finally
                        // block destroys the handles.
                        using (Icon icon = Icon.FromHandle(large))
                            return icon.ToBitmap();
                    }
                    finally
                    {
                        DestroyIcon(large);
                        if (small != IntPtr.Zero) DestroyIcon(small);
                    }
                }
                // Used when the shell extractor fails; this gives the icon at the system's default
                // size.
                using (Icon icon = Icon.ExtractAssociatedIcon(exe))
                    return icon == null ? null : icon.ToBitmap();
            }
            catch
            {
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Disposes the shared HttpClient along with the form's controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) http.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Mutable per-game state shared by the view, the operations and RebuildGames. It is reused
        /// across catalog refreshes, so identity comparisons with opGame and selected stay valid.
        /// </summary>
        private sealed class GameState
        {
            public GameEntry Entry;
            /// <summary>
            /// False for games kept only because they are installed locally.
            /// </summary>
            public bool InCatalog;
            /// <summary>
            /// The manifest read from the game folder, or null when nothing valid is installed
            /// there.
            /// </summary>
            public Manifest Installed;
            public Image Icon;
            public Image Banner;
            /// <summary>
            /// The last report of the running operation, or null before the first report and after
            /// the end.
            /// </summary>
            public ProgressInfo Progress;
            /// <summary>
            /// The last operation or launch result, shown until the next one replaces it.
            /// </summary>
            public string Message;
            public bool MessageIsError;
            /// <summary>
            /// Set while the launched game runs and cleared on the UI thread when it exits.
            /// </summary>
            public Process Process;
            /// <summary>
            /// The sidebar control, recreated on every rebuild and disposed with the old list.
            /// </summary>
            public GameListItem Item;

            public string Id
            {
                get { return Entry.Id; }
            }

            /// <summary>
            /// Falls back to the id when the entry has no title, which is the case for every
            /// delisted install.
            /// </summary>
            public string Title
            {
                get { return string.IsNullOrEmpty(Entry.Title) ? Entry.Id : Entry.Title; }
            }
        }
    }
}
