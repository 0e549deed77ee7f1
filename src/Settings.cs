using System;
using System.Collections.Generic;
using System.IO;

namespace GameLauncher
{
    /// <summary>
    /// The launcher's settings, kept as JSON in the user's application-data folder.
    /// </summary>
    public sealed class Settings
    {
        public const string DefaultBaseUrl = "http://localhost:8080/";

        public string BaseUrl = DefaultBaseUrl;
        public string LibraryDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games");
        // Game id -> install folder. Ids compare case-insensitively, as everywhere in MainForm.
        public Dictionary<string, string> Installs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GameLauncher"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(DataDir, "settings.json"); }
        }

        public static string CacheDir
        {
            get { return Path.Combine(DataDir, "cache"); }
        }

        /// <summary>The folder recorded for a game, or null when none is.</summary>
        public string GameDir(string id)
        {
            string dir;
            return id != null && Installs.TryGetValue(id, out dir) ? dir : null;
        }

        /// <summary>A missing or unreadable file gives the defaults.</summary>
        public static Settings Load()
        {
            Settings settings;
            try
            {
                settings = File.Exists(FilePath) ? Json.Parse<Settings>(File.ReadAllText(FilePath)) : new Settings();
            }
            catch (Exception)
            {
                settings = new Settings();
            }
            if (string.IsNullOrWhiteSpace(settings.BaseUrl)) settings.BaseUrl = DefaultBaseUrl;
            // MainForm appends file names straight to the address.
            if (!settings.BaseUrl.EndsWith("/")) settings.BaseUrl += "/";
            // The serializer builds the dictionary with the default, case-sensitive comparer.
            settings.Installs = new Dictionary<string, string>(settings.Installs ?? new Dictionary<string, string>(),
                StringComparer.OrdinalIgnoreCase);
            return settings;
        }

        public void Save()
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(FilePath, Json.Write(this));
        }
    }
}
