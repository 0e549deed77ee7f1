using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher
{
    /// <summary>
    /// The launcher's own update: the catalog lists the newest launcher, and a newer one replaces
    /// the running exe.
    /// </summary>
    public static class LauncherSetup
    {
        /// <summary>
        /// Missing parts count as 0, so "1.2" and "1.2.0" are the same version. An unparsable
        /// version is never newer.
        /// </summary>
        public static bool IsNewer(string candidate, string current)
        {
            Version a, b;
            if (!Version.TryParse(candidate ?? "", out a) || !Version.TryParse(current ?? "", out b)) return false;
            return Normalize(a) > Normalize(b);
        }

        private static Version Normalize(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
        }

        /// <summary>
        /// Downloads the new exe beside the running one, renames the running one to .old (a running
        /// exe can be renamed but not deleted on Windows), puts the new one in its place and starts
        /// it. Closing the old launcher is left to the caller.
        /// </summary>
        public static async Task UpdateAsync(HttpClient http, string baseUrl, LauncherInfo launcher)
        {
            string exe = Assembly.GetEntryAssembly().Location;
            string fresh = exe + ".new";
            string old = exe + ".old";
            byte[] bytes = await Net.GetBytesAsync(http, Net.Combine(baseUrl, launcher.Url), CancellationToken.None);
            File.WriteAllBytes(fresh, bytes);
            try
            {
                if (File.Exists(old)) File.Delete(old);
                File.Move(exe, old);
                try
                {
                    File.Move(fresh, exe);
                }
                catch
                {
                    File.Move(old, exe);
                    throw;
                }
            }
            finally
            {
                if (File.Exists(fresh)) File.Delete(fresh);
            }
            // The argument tells the new launcher to wait for this one to let go of the
            // single-instance port instead of handing over to it.
            Process.Start(new ProcessStartInfo(exe, Program.UpdatedArgument) { UseShellExecute = false });
        }
    }
}
