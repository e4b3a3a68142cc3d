/*
 * Checks what reaches Sentry, using a local python server that prints one line per event it
 * receives. SentryTests run the handler as a child process with SENTRY_DSN pointing at that
 * server, and match the server's printed level, message, user and data. CrashReportTests call
 * CrashReport inside the test process itself. One fixture server is shared by the whole class, and
 * its DSN is set in this process's environment before the tests run. They check that Mac crash
 * files and a drmingw-style Windows crash log are turned into fatal events and then deleted or
 * renamed.
 */
using System;
using System.IO;
using Xunit;

namespace NativeSoftphoneHandler2.Tests
{
    /// <summary>
    /// Reports to Sentry, received by the stand-in server of stubs/sentry-server.
    /// </summary>
    public class SentryTests
    {
        [Fact]
        public void SentryLinesAreSentWithLevelMessageDataAndUser()
        {
            string dsn;
            // The server starts first so its DSN can be handed to the handler through the
            // environment.
            using (var server = Installed.StartSentryServer(out dsn))
            using (var app = new Installed())
            using (var handler = app.StartHandler("--pipe", "SENTRY_DSN=" + dsn))
            {
                // The user set here is carried by every later event, as the following patterns
                // show.
                handler.Send("sentry user bob");
                // The C# "\\n" puts a literal backslash-n into the single stdin line. The handler
                // splits on it: the first part becomes the message and the rest becomes the data.
                handler.Send("sentry error crash\\nstack");
                server.WaitFor("event level=error message=\"crash\" user=\"bob\" data=\"stack\"");
                // Only the leading words are stripped, and the data is all after the first line.
                handler.Send("sentry warning cannot load warning page");
                // Without a \n there is no data part, so the server prints data=null.
                server.WaitFor("event level=warning message=\"cannot load warning page\" user=\"bob\" data=null");
                handler.Send("sentry fatal crash\\ncrash stack");
                server.WaitFor("event level=fatal message=\"crash\" user=\"bob\" data=\"crash stack\"");
                handler.Send("sentry plain report");
                // Without a level word the event is sent at info, with the whole text as its
                // message. WaitFor matches a substring, so the user and data are not checked here.
                server.WaitFor("event level=info message=\"plain report\"");
                handler.Send("exit");
                Assert.True(handler.Exited());
            }
        }

        [Fact]
        public void ThrownExceptionIsReportedAndEndsTheHandler()
        {
            string dsn;
            using (var server = Installed.StartSentryServer(out dsn))
            using (var app = new Installed())
            using (var handler = app.StartHandler("--pipe", "SENTRY_DSN=" + dsn))
            {
                // The handler throws on this command. The exception is reported with its type and
                // message, and the handler then exits.
                handler.Send("throw exception");
                server.WaitFor("message=\"System.Exception: test\"");
                Assert.True(handler.Exited());
            }
        }
    }

    /// <summary>
    /// One stand-in server for CrashReportTests: Program reads SENTRY_DSN once, when its static
    /// fields are set up.
    /// </summary>
    public class SentryServerFixture : IDisposable
    {
        /// <summary>
        /// A single server serves every test in CrashReportTests, because the class fixture is
        /// built once for the class.
        /// </summary>
        internal readonly Child Server;

        public SentryServerFixture()
        {
            string dsn;
            Server = Installed.StartSentryServer(out dsn);
            // This sets the variable for the whole test process, and it stays set after the
            // fixture is disposed.
            Environment.SetEnvironmentVariable("SENTRY_DSN", dsn);
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>
    /// CrashReport as StartClientProcess calls it, in this process, reporting to the stand-in.
    /// </summary>
    public class CrashReportTests : IClassFixture<SentryServerFixture>, IDisposable
    {
        private readonly Child server;
        /// <summary>
        /// xUnit builds a new instance for each test, so every Fact gets its own uniquely named
        /// folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ns2crash-" + Guid.NewGuid().ToString("N"));

        public CrashReportTests(SentryServerFixture fixture)
        {
            server = fixture.Server;
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void MacCrashFilesAreSentAsFatalEventsAndDeleted()
        {
            string crash = Path.Combine(folder, "NativeSoftphone_2026-12-01.crash");
            File.WriteAllText(crash, "Process: NativeSoftphone\nThread 0 Crashed:: main\n0 libre re_main\nThread 1:\n0 libsystem\n");
            string log = "";
            for (int i = 1; i <= 150; i++) log += "line" + i + "\n";
            File.WriteAllText(Path.Combine(folder, "program.log"), log);

            // These static setters must be called before CheckCrashReports so that it scans this
            // folder and reads this log.
            CrashReport.SetCrashReportsPath(folder);
            CrashReport.SetProgramLogFile(Path.Combine(folder, "program.log"));
            CrashReport.CheckCrashReports();

            // The server prints newlines escaped, hence the doubled backslashes. The crashed
            // thread's frames come first, then blank lines, then the head of the file.
            string ev = server.WaitFor("event level=fatal message=\"Crashed:: main\\n0 libre re_main\\n\\n\\n\\n\\nProcess: NativeSoftphone");
            Assert.Contains("data=\"line52\\nline53\\n", ev);
            Assert.DoesNotContain("line51\\n", ev);
            // The crash file is deleted once its event has been sent.
            Assert.False(File.Exists(crash));
        }

        [Fact]
        public void WindowsCrashLogIsFilteredTitledAndRenamed()
        {
            string crashLog = Path.Combine(folder, "crash.log");
            // This builds a drmingw-style log with a header, registers, an address-prefixed frame,
            // thread-start frames and a library frame.
            File.WriteAllText(crashLog, string.Join("\n",
                "NativeSoftphone.exe caused a Breakpoint",
                "Registers:", "eax=1", "ebx=2", "ecx=3", "edx=4", "esi=5",
                "",
                "00000001 00000002 00000003 00000004  NativeSoftphone.exe!main  [main.c @ 10]",
                "ntdll.dll!__RtlUserThreadStart@8",
                "msvcrt.dll!_threadstartex@4",
                "",
                "libre.dll!re_main  [src/main/main.c @ 900]",
                "KERNEL32.DLL!@BaseThreadInitThunk@12",
                ""));
            CrashReport.SetCrashReportsFile(crashLog);
            CrashReport.SetProgramLogFile(Path.Combine(folder, "program.log"));

            // CheckCrashReportWindows is non-public and static, so it is called through reflection
            // with no target and no arguments. If the method is renamed, GetMethod returns null
            // and the Invoke call throws.
            typeof(CrashReport).GetMethod("CheckCrashReportWindows", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);

            // The title comes from the re_main frame, moved first for a breakpoint.
            string ev = server.WaitFor("event level=fatal message=\"src/main/main.c @ 900\\n\\nlibre.dll!re_main  [src/main/main.c @ 900]\\n\\n");
            // The frame survives without its address columns. The registers, the raw addresses and
            // the thread-start frames are all dropped.
            Assert.Contains("NativeSoftphone.exe!main  [main.c @ 10]", ev);
            Assert.DoesNotContain("eax=1", ev);
            Assert.DoesNotContain("00000001", ev);
            Assert.DoesNotContain("ThreadStart", ev);
            Assert.DoesNotContain("threadstartex", ev);
            Assert.DoesNotContain("BaseThreadInitThunk", ev);
            Assert.False(File.Exists(crashLog));
            // The log is renamed by appending "old.log" to the full name, giving crash.logold.log.
            Assert.True(File.Exists(crashLog + "old.log"));
        }
    }
}
