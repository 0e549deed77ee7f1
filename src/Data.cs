using System.Collections.Generic;

namespace GameLauncher
{
    /// <summary>
    /// catalog.json on the server: every game the launcher offers and the newest launcher.
    /// JSON names are the field names in camelCase.
    /// </summary>
    public sealed class Catalog
    {
        public List<GameEntry> Games = new List<GameEntry>();
        public LauncherInfo Launcher;
    }

    public sealed class GameEntry
    {
        public string Id;
        public string Title;
        public string Version;
        public string Exe;
        public string Args;
        public string Description;
        public string Notes;
        public string Banner;
        public long Size;           // bytes on disk once installed
        public long DownloadSize;   // bytes to download for a fresh install
    }

    public sealed class LauncherInfo
    {
        public string Version;
        public string Url;          // relative to the server address, or absolute
    }

    /// <summary>
    /// games/&lt;id&gt;/&lt;version&gt;/manifest.json on the server; the same text is kept in the game
    /// folder once the version is installed.
    /// </summary>
    public sealed class Manifest
    {
        public string Version;
        public string Exe;
        public List<ManifestFile> Files = new List<ManifestFile>();
    }

    public sealed class ManifestFile
    {
        public string Path;         // relative to the game folder, forward slashes
        public long Size;
        public string Sha256;       // hex
    }

    public enum Phase
    {
        Checking,
        Downloading,
        Installing
    }

    public sealed class ProgressInfo
    {
        public Phase Phase;
        public long Done;
        public long Total;
        public double BytesPerSecond;

        public double Fraction
        {
            get { return Total > 0 ? System.Math.Min(1.0, (double)Done / Total) : 0; }
        }
    }
}
