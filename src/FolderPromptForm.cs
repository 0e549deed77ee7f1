using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GameLauncher
{
    /// <summary>
    /// Asks for a folder: the path box with a browse button, a line that describes the typed path
    /// (for an install, the space it needs and the space free), a hint and an error line.
    /// </summary>
    public sealed class FolderPromptForm : Form
    {
        private readonly float scale;
        private readonly TextBox pathBox;
        private readonly Label describeLabel, errorLabel;

        private Func<string, string> adjustBrowsed, describe, validatePath;
        private string selectedPath;

        public FolderPromptForm(float scale, string caption, string heading, string label, string path,
            string hint, string okText, string cancelText)
        {
            this.scale = scale;
            Text = caption;
            Theme.StyleDialog(this);
            ClientSize = new Size(S(560), S(300));

            int x = S(24), width = ClientSize.Width - x * 2;
            Label headingLabel = new Label
            {
                Text = heading,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                Bounds = new Rectangle(x, S(18), width, S(32)),
                UseMnemonic = false,
                AutoEllipsis = true,
            };
            Label fieldLabel = new Label { Text = label, ForeColor = Theme.Muted, Bounds = new Rectangle(x, S(60), width, S(20)) };
            FlatButton browseButton = new FlatButton
            {
                Kind = FlatButton.Style.Secondary,
                Text = "Обзор…",
                Bounds = new Rectangle(x + width - S(96), S(82), S(96), S(28)),
            };
            browseButton.Click += delegate { Browse(); };
            pathBox = new TextBox
            {
                Text = path ?? "",
                BackColor = Theme.Sidebar,
                ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                Bounds = new Rectangle(x, S(84), width - S(104), S(26)),
            };
            // The description follows the path as it is typed; an old error no longer applies.
            pathBox.TextChanged += delegate
            {
                UpdateDescription();
                errorLabel.Text = "";
            };
            describeLabel = new Label { ForeColor = Theme.Muted, Bounds = new Rectangle(x, S(116), width, S(20)), UseMnemonic = false };
            Label hintLabel = new Label
            {
                Text = hint,
                ForeColor = Theme.Muted,
                Bounds = new Rectangle(x, S(146), width, S(40)),
                UseMnemonic = false,
            };
            errorLabel = new Label { ForeColor = Theme.Danger, Bounds = new Rectangle(x, S(192), width, S(40)), UseMnemonic = false };

            FlatButton cancelButton = new FlatButton
            {
                Kind = FlatButton.Style.Secondary,
                Text = cancelText,
                Bounds = new Rectangle(x + width - S(120), S(246), S(120), S(36)),
            };
            cancelButton.Click += delegate { DialogResult = DialogResult.Cancel; };
            FlatButton okButton = new FlatButton
            {
                Kind = FlatButton.Style.Primary,
                Text = okText,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Bounds = new Rectangle(cancelButton.Left - S(132), S(246), S(124), S(36)),
            };
            okButton.Click += delegate { Accept(); };

            Controls.AddRange(new Control[] { headingLabel, fieldLabel, pathBox, browseButton, describeLabel, hintLabel, errorLabel, okButton, cancelButton });
        }

        private int S(int value)
        {
            return (int)Math.Round(value * scale);
        }

        /// <summary>Turns a folder picked with the browse button into the path to use.</summary>
        public Func<string, string> AdjustBrowsed
        {
            get { return adjustBrowsed; }
            set { adjustBrowsed = value; }
        }

        /// <summary>The line shown under the path.</summary>
        public Func<string, string> Describe
        {
            get { return describe; }
            set { describe = value; UpdateDescription(); }
        }

        /// <summary>
        /// Gets the full path on OK: null accepts it, "" keeps the dialog open without a word (the
        /// user already declined a question), any other text is shown as the error.
        /// </summary>
        public Func<string, string> ValidatePath
        {
            get { return validatePath; }
            set { validatePath = value; }
        }

        public string SelectedPath
        {
            get { return selectedPath; }
        }

        private void UpdateDescription()
        {
            describeLabel.Text = describe == null ? "" : describe(pathBox.Text.Trim());
        }

        private void Browse()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                if (Directory.Exists(pathBox.Text.Trim())) dialog.SelectedPath = pathBox.Text.Trim();
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                pathBox.Text = adjustBrowsed == null ? dialog.SelectedPath : adjustBrowsed(dialog.SelectedPath);
            }
        }

        private void Accept()
        {
            string path = pathBox.Text.Trim();
            string full = null;
            try
            {
                if (path.Length > 0 && Path.IsPathRooted(path)) full = Path.GetFullPath(path);
            }
            catch (Exception)
            {
                // An invalid path is refused below like a relative one.
            }
            if (full == null)
            {
                errorLabel.Text = "Укажите полный путь к папке, начиная с диска.";
                return;
            }
            string error = validatePath == null ? null : validatePath(full);
            errorLabel.Text = error ?? "";
            if (error != null) return;
            selectedPath = full;
            DialogResult = DialogResult.OK;
        }

        /// <summary>A folder name made from a title: characters that no file system allows are dropped.</summary>
        public static string FolderName(string title)
        {
            char[] invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToArray();
            string name = new string((title ?? "").Where(c => !char.IsControl(c) && Array.IndexOf(invalid, c) < 0).ToArray());
            // Windows refuses a folder name that ends with a dot or a space.
            name = name.Trim().TrimEnd('.');
            return name.Length == 0 ? "Game" : name;
        }

        /// <summary>
        /// Bytes free on the drive that holds the path or its nearest existing parent; -1 when
        /// unknown. The drive is the one with the longest root that starts the path, so a mount
        /// point under / counts under Mono as a drive letter does on Windows.
        /// </summary>
        public static long FreeSpace(string path)
        {
            try
            {
                string full = Path.GetFullPath(path);
                while (full != null && !Directory.Exists(full)) full = Path.GetDirectoryName(full);
                if (full == null) return -1;
                DriveInfo drive = DriveInfo.GetDrives()
                    .Where(d => d.IsReady && full.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => d.RootDirectory.FullName.Length)
                    .FirstOrDefault();
                return drive == null ? -1 : drive.AvailableFreeSpace;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>Null when the folder can be created and written to, else the reason.</summary>
        public static string CheckWritable(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                string probe = Path.Combine(path, ".write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return "Нет прав на запись в папку " + path + ".";
            }
            catch (Exception exception)
            {
                return "В папку " + path + " нельзя записать: " + exception.Message;
            }
        }
    }
}
