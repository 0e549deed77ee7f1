/*
 * Starts the launcher as a process and waits until it accepts connections on a fixed loopback
 * port. It then starts a second copy, which must exit with code 0 within ten seconds while the
 * first keeps running.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Xunit;

namespace GameLauncher.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ASecondStartHandsOverToTheRunningLauncherAndExits()
        {
            Ui.OnUiThread(delegate
            {
                ProcessStartInfo start = new ProcessStartInfo(typeof(Program).Assembly.Location) { UseShellExecute = false };
                using (Process first = Process.Start(start))
                {
                    try
                    {
                        // A successful connect to port 47615 is taken as the sign that the first
                        // instance is ready to take a handover.
                        Assert.True(Ui.PumpUntil(delegate
                        {
                            try
                            {
                                using (TcpClient client = new TcpClient("127.0.0.1", 47615)) return true;
                            }
                            catch (SocketException)
                            {
                                return false;
                            }
                        }));
                        using (Process second = Process.Start(start))
                        {
                            Assert.True(second.WaitForExit(10000));
                            Assert.Equal(0, second.ExitCode);
                        }
                        Assert.False(first.HasExited);
                    }
                    finally
                    {
                        // This runs even when an assert fails, so the first launcher process does
                        // not outlive the test.
                        first.Kill();
                    }
                }
            });
        }
    }
}
