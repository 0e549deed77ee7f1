using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using GameLauncher;

// Forms and the settings folder are shared by the whole process, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GameLauncher.Tests
{
    /// <summary>Serves a folder on 127.0.0.1 and records the paths asked for.</summary>
    sealed class TestServer : IDisposable
    {
        public readonly string Root;
        public readonly string Url;
        public readonly List<string> Requests = new List<string>();
        private readonly HttpListener listener = new HttpListener();

        public TestServer(string root)
        {
            Root = root;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                lock (Requests) Requests.Add(path);
                string file = Path.Combine(Root, path);
                if (File.Exists(file))
                {
                    byte[] bytes = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        /// <summary>Lays out games/&lt;id&gt;/&lt;version&gt;/ with its files and their manifest.</summary>
        public void Publish(string id, string version, params string[] pathsAndContents)
        {
            string dir = Path.Combine(Root, "games", id, version);
            Manifest manifest = new Manifest { Version = version, Exe = "game.exe" };
            for (int i = 0; i < pathsAndContents.Length; i += 2)
            {
                string file = Path.Combine(dir, "files", pathsAndContents[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, pathsAndContents[i + 1]);
                using (SHA256 sha = SHA256.Create())
                    manifest.Files.Add(new ManifestFile { Path = pathsAndContents[i], Size = new FileInfo(file).Length,
                        Sha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "") });
            }
            File.WriteAllText(Path.Combine(dir, "manifest.json"), Json.Write(manifest));
        }

        public string[] TakeRequests()
        {
            lock (Requests)
            {
                string[] taken = Requests.ToArray();
                Requests.Clear();
                return taken;
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>Reports synchronously, so a test can act on a report before the next one.</summary>
    sealed class Recorder : IProgress<ProgressInfo>
    {
        public readonly List<ProgressInfo> Reports = new List<ProgressInfo>();
        public Action<ProgressInfo> OnReport;

        public void Report(ProgressInfo value)
        {
            Reports.Add(value);
            if (OnReport != null) OnReport(value);
        }
    }

    static class Ui
    {
        /// <summary>
        /// Settings and the catalog cache go to a folder of the test run's own, never to the
        /// user's (Mono reads the application-data folder from XDG_CONFIG_HOME on every call).
        /// </summary>
        static Ui()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewTempDir());
            Thread thread = new Thread(delegate ()
            {
                // As under Application.Run, awaits in a form resume on this thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action body in uiWork.GetConsumingEnumerable()) body();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        private static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        /// <summary>
        /// Runs a test body on the one thread that all tests use for forms, as the launcher runs
        /// all its forms on its main thread. Mono's WinForms posts every await continuation to a
        /// control made on the first thread that used it, so a form on any other thread would
        /// wait for continuations that never come.
        /// </summary>
        public static void OnUiThread(Action body)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                uiWork.Add(delegate
                {
                    try { body(); } catch (Exception exception) { error = exception; }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control grandchild in All(child)) yield return grandchild;
            }
        }

        /// <summary>A click as the mouse gives it; the painted buttons have no PerformClick.</summary>
        public static void Click(Control control)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        /// <summary>Runs the message loop until the condition holds; false after ten seconds.</summary>
        public static bool PumpUntil(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
