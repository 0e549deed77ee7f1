// Stand-in for a real game, for trying the launcher: a window that stays open until it is closed.
// make-games.sh compiles it with Mono's mcs; the launcher starts it like any game exe.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

public static class DemoGame
{
    [STAThread]
    public static void Main(string[] args)
    {
        string version = File.Exists("data/version.txt") ? File.ReadAllText("data/version.txt").Trim() : "?";
        Form form = new Form { Text = "Демо-игра " + version, ClientSize = new Size(480, 200), BackColor = Color.Black };
        form.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter,
            Text = "Версия " + version + "\nПапка: " + Environment.CurrentDirectory + "\nАргументы: " + string.Join(" ", args),
        });
        Console.WriteLine("demo game " + version + " started in " + Environment.CurrentDirectory + " with: " + string.Join(" ", args));
        Application.Run(form);
    }
}
