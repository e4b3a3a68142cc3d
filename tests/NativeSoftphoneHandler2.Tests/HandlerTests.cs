/*
 * Runs the built handler from a fresh Installed copy with --pipe and drives it the way websocketd
 * does. Each test writes command lines to stdin and waits for expected lines on stdout. Together
 * the tests cover start-up, version and terminate, closed stdin, an unknown argument, log
 * rotation, adopting and quitting a running softphone, and the stacktrace command. The using
 * blocks dispose the Child, which kills the process if it is still running, and the Installed,
 * which pkills NativeSoftphone and deletes the temporary root.
 */
using System.IO;
using Xunit;

namespace NativeSoftphoneHandler2.Tests
{
    /// <summary>
    /// The websocket worker as websocketd starts it: --pipe, one command per stdin line.
    /// </summary>
    public class HandlerTests
    {
        [Fact]
        public void PipeStartLogsAnswersVersionAndTerminates()
        {
            using (var app = new Installed())
            using (var handler = app.StartHandler())
            {
                // The update-check line is used as the sign that start-up is done before any
                // command is sent.
                handler.WaitFor("check updates");
                handler.Send("handler version");
                // The version must match the 2.3.0 that Installed writes to version.txt by
                // default.
                handler.WaitFor("NativeSoftphone version 2.3.0");
                handler.Send("handler terminate");
                // Exited waits up to 30 seconds and returns false if the handler is still running,
                // which fails the assertion.
                Assert.True(handler.Exited());
                Assert.Equal(0, handler.Process.ExitCode);
                // StartHandler points XDG_CONFIG_HOME into Root, so this log belongs to this run
                // only.
                Assert.Contains("[HandlerMain] Starting Handler", File.ReadAllText(app.Log));
                // version.txt holds this version: nothing is downloaded.
                Assert.DoesNotContain("url:", handler.Output);
            }
        }

        [Fact]
        public void ClosedStdinEndsTheHandler()
        {
            using (var app = new Installed())
            using (var handler = app.StartHandler())
            {
                handler.WaitFor("check updates");
                // websocketd closes stdin when the websocket connection ends.
                handler.Process.StandardInput.Close();
                // Exit code 0 shows that closing stdin counts as a normal end rather than a
                // failure.
                Assert.True(handler.Exited());
                Assert.Equal(0, handler.Process.ExitCode);
            }
        }

        [Fact]
        public void UnknownFirstArgumentExitsAtOnce()
        {
            using (var app = new Installed())
            using (var handler = app.StartHandler("--unknown"))
            {
                // stdin is never closed here, so the handler has to exit on its own. The shorter
                // 10-second limit reflects that it should do so without reading input.
                Assert.True(handler.Exited(10));
                Assert.Equal(0, handler.Process.ExitCode);
            }
        }

        [Fact]
        public void LogOver2MegabytesIsRotated()
        {
            using (var app = new Installed())
            {
                // The config folder is created so the oversized log is in place before the handler
                // starts.
                Directory.CreateDirectory(Path.GetDirectoryName(app.Log));
                // 2097153 is 2 × 1024 × 1024 + 1, one byte over 2 MiB, so the existing log is just
                // past the limit in the test name.
                File.WriteAllText(app.Log, new string('x', 2097153));
                using (var handler = app.StartHandler())
                {
                    handler.WaitFor("check updates");
                    System.Threading.Thread.Sleep(2000);
                    // Port 1 on loopback is used so the download fails. That produces the failure
                    // reply and a logged exception, which give the new log its content.
                    handler.Send("handler update http://127.0.0.1:1/none");
                    handler.WaitFor("handler update: failed");
                    // The log is written on a background thread: wait for the line.
                    for (int i = 0; i < 50 && !(File.Exists(app.Log) && File.ReadAllText(app.Log).Contains("Handler Update exception")); i++)
                    {
                        // This polls at most 50 × 100 ms, about 5 seconds, before going on.
                        System.Threading.Thread.Sleep(100);
                    }
                    handler.Send("handler terminate");
                    Assert.True(handler.Exited());
                }
                // The old content, all x's, must have been moved aside to the .old file.
                Assert.StartsWith("xxx", File.ReadAllText(app.Log + ".old"));
                Assert.Contains("Handler Update exception", File.ReadAllText(app.Log));
                // The current log must be under 2097152 bytes, which shows it was started afresh
                // instead of appended to the old content.
                Assert.True(new FileInfo(app.Log).Length < 2097152);
            }
        }

        [Fact]
        public void ConnectAdoptsTheSoftphoneRelaysTheConsoleAndQuitKillsIt()
        {
            // The softphone is started and ready before the handler, so the connect command finds
            // it already running by name.
            using (var app = new Installed())
            using (var softphone = app.StartSoftphone())
            using (var handler = app.StartHandler())
            {
                handler.Send("connect");
                // Exactly one NativeSoftphone process must be found.
                handler.WaitFor("client processes: 1");
                handler.WaitFor("connected!");
                // The replies to the initial /sysinfo and /reginfo come back on stdout.
                handler.WaitFor("sysinfo");
                handler.WaitFor("User Agents");
                Assert.False(softphone.Process.HasExited);

                // The line is relayed to the softphone's console, and its reply comes back on the
                // handler's stdout.
                handler.Send("l");
                handler.WaitFor("No active calls");

                handler.Send("quit");
                Assert.True(softphone.Exited());
                handler.Send("exit");
                Assert.True(handler.Exited());
                Assert.Equal(0, handler.Process.ExitCode);
            }
        }

        [Fact]
        public void StacktraceSendsSigquitToTheSoftphone()
        {
            using (var app = new Installed())
            using (var handler = app.StartHandler())
            {
                handler.WaitFor("check updates");
                // With no softphone running, stacktrace only reports that no client was found.
                handler.Send("stacktrace");
                handler.WaitFor("no client running?");

                using (var softphone = app.StartSoftphone())
                {
                    // With a softphone now running, the signal is sent through pkill, and the
                    // softphone must exit within 30 seconds.
                    handler.Send("stacktrace");
                    handler.WaitFor("pkill done.");
                    Assert.True(softphone.Exited());
                }
                // Both exit here and terminate in the first test end the handler.
                handler.Send("exit");
                Assert.True(handler.Exited());
            }
        }
    }
}
