using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace GameLauncher
{
    public static class Program
    {
        /// <summary>Given to the launcher that a self-update starts.</summary>
        public const string UpdatedArgument = "--updated";

        // One launcher at a time: the running one listens on this loopback port, and a second
        // start connects to it and exits. Named mutexes do not cross processes under Mono.
        private const int InstancePort = 47615;

        [STAThread]
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, InstancePort);
            // After a self-update the old launcher holds the port for a moment while it closes, so
            // the new one waits for it for up to ten seconds.
            int attempts = args.Contains(UpdatedArgument) ? 50 : 1;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    listener.Start();
                    break;
                }
                catch (SocketException)
                {
                    if (attempt >= attempts)
                    {
                        HandOver();
                        return;
                    }
                    Thread.Sleep(200);
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm(Settings.Load());
            Thread thread = new Thread(delegate () { Listen(listener, form); }) { IsBackground = true };
            thread.Start();
            Application.Run(form);
            listener.Stop();
        }

        private static void HandOver()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                    client.Connect(IPAddress.Loopback, InstancePort);
            }
            catch (SocketException)
            {
                // The port holder is gone or is not a launcher; there is nobody to bring forward.
            }
        }

        private static void Listen(TcpListener listener, MainForm form)
        {
            try
            {
                while (true)
                {
                    listener.AcceptTcpClient().Close();
                    // Reveal touches the window, so it runs on the UI thread.
                    if (form.IsHandleCreated) form.BeginInvoke(new Action(form.Reveal));
                }
            }
            catch (SocketException)
            {
                // The listener was stopped as the launcher closed.
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }
    }
}
