using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GameLauncher.Tests
{
    public class FolderPromptFormTests
    {
        [Fact]
        public void OkAcceptsOnlyAFullPathThatValidatePathLetsThrough()
        {
            Ui.OnUiThread(delegate
            {
                string root = Ui.NewTempDir();
                int validated = 0;
                using (FolderPromptForm dialog = new FolderPromptForm(1f, "Установка", "Игра", "Папка установки", "", "", "Установить", "Отмена"))
                {
                    dialog.ValidatePath = delegate (string path)
                    {
                        validated++;
                        if (path.EndsWith("taken")) return "В этой папке уже установлена другая игра.";
                        return path.EndsWith("declined") ? "" : null;
                    };
                    TextBox box = Ui.All(dialog).OfType<TextBox>().Single();
                    Label error = Ui.All(dialog).OfType<Label>().Single(l => l.ForeColor == Theme.Danger);
                    FlatButton ok = Ui.All(dialog).OfType<FlatButton>().Single(b => b.Text == "Установить");

                    foreach (string refused in new[] { "", "relative/dir" })
                    {
                        box.Text = refused;
                        Ui.Click(ok);
                        Assert.NotEqual("", error.Text);
                    }
                    Assert.Equal(0, validated);

                    box.Text = Path.Combine(root, "taken");
                    Ui.Click(ok);
                    Assert.Equal("В этой папке уже установлена другая игра.", error.Text);
                    box.Text = Path.Combine(root, "declined");
                    Ui.Click(ok);
                    Assert.Equal("", error.Text);
                    Assert.Equal(DialogResult.None, dialog.DialogResult);

                    box.Text = Path.Combine(root, "x", "..", "fine") + " ";
                    Ui.Click(ok);
                    Assert.Equal(DialogResult.OK, dialog.DialogResult);
                    Assert.Equal(Path.Combine(root, "fine"), dialog.SelectedPath);
                }
            });
        }

        [Fact]
        public void FolderChecks()
        {
            Assert.Equal("Игра Часть 2", FolderPromptForm.FolderName("Игра: Часть 2?"));
            Assert.Equal("Game", FolderPromptForm.FolderName(" .. "));

            string root = Ui.NewTempDir();
            string created = Path.Combine(root, "a", "b");
            Assert.Null(FolderPromptForm.CheckWritable(created));
            Assert.True(Directory.Exists(created));
            File.WriteAllText(Path.Combine(root, "file"), "");
            Assert.NotNull(FolderPromptForm.CheckWritable(Path.Combine(root, "file", "sub")));

            // A folder that does not exist yet counts on the drive of its nearest existing parent.
            Assert.True(FolderPromptForm.FreeSpace(Path.Combine(root, "not", "yet")) > 0);
            Assert.Equal(-1, FolderPromptForm.FreeSpace("bad\0path"));
        }
    }
}
