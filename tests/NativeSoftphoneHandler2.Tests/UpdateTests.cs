/*
 * Runs an installed handler process against a local file server and a local Sentry endpoint. The
 * first test checks that the startup update check writes every served file to its installed
 * location and still reports "failed update" to both the pipe and Sentry. The second checks that a
 * handler self-update replaces the binary and keeps the old bytes under a "previous_" name. The
 * third checks that the update runner deletes a leftover installer and refuses an untrusted one.
 * Each test disposes what it starts through using blocks or finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NSCommon.Update;
using Xunit;

namespace NativeSoftphoneHandler2.Tests
{
    /// <summary>
    /// The update check at start and the self-update, against a local file server.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// Runs the POSIX "test -x" command on the path, waits for it to exit, and treats exit code
        /// 0 as executable.
        /// </summary>
        private static bool IsExecutable(string file)
        {
            var test = Process.Start("test", "-x " + file);
            test.WaitForExit();
            return test.ExitCode == 0;
        }

        private static void WaitUntilExecutable(string file)
        {
            // Polls at most 100 times, 100 ms apart, so it waits about ten seconds before the
            // final assertion decides.
            for (int i = 0; i < 100 && !IsExecutable(file); i++) Thread.Sleep(100);
            Assert.True(IsExecutable(file), file + " is not executable");
        }

        [Fact]
        public void UpdateCheckDownloadsWhatIsMissingAndReportsFailure()
        {
            using (var app = new Installed(updated: false))
            {
                string files = Path.Combine(app.Root, "files");
                Directory.CreateDirectory(Path.Combine(files, "osx"));
                string[] names = { "libswscale.5.dylib", "busy.wav", "notfound.wav", "error.wav", "config", "Info.plist", "NativeSoftphone" };
                foreach (string name in names) File.WriteAllText(Path.Combine(files, "osx", name), "served " + name);

                string url, dsn;
                using (var fileServer = Installed.StartFileServer(files, out url))
                using (var sentry = Installed.StartSentryServer(out dsn))
                using (var handler = app.StartHandler("--pipe", "NS2_UPDATES_URL=" + url, "SENTRY_DSN=" + dsn))
                {
                    // Even though every file is served, the run must end in "failed update", and
                    // the same message must reach the Sentry endpoint.
                    handler.WaitFor("failed update");
                    sentry.WaitFor("message=\"failed update\"");
                    // Paths are relative to the installed app, so "../Info.plist" lands one level
                    // above it.
                    string[] paths = { "lib/libswscale.5.dylib", "sounds/busy.wav", "sounds/notfound.wav", "sounds/error.wav", "config", "../Info.plist", "NativeSoftphone" };
                    for (int i = 0; i < names.Length; i++)
                    {
                        Assert.Equal("served " + names[i], File.ReadAllText(app.PathOf(paths[i])));
                    }
                    // Matching contents alone is not enough; NativeSoftphone must also become
                    // executable.
                    WaitUntilExecutable(app.PathOf("NativeSoftphone"));
                    Assert.False(File.Exists(app.PathOf("version.txt")));
                    handler.Send("handler terminate");
                    Assert.True(handler.Exited());
                }
            }
        }

        [Fact]
        public void HandlerUpdateReplacesTheBinaryAndKeepsThePrevious()
        {
            using (var app = new Installed())
            {
                string files = Path.Combine(app.Root, "files");
                Directory.CreateDirectory(files);
                // A shell script is served so the new binary can run and is easy to tell apart
                // from the current one.
                File.WriteAllText(Path.Combine(files, "handler"), "#!/bin/sh\necho new handler\n");

                string url;
                using (var fileServer = Installed.StartFileServer(files, out url))
                using (var handler = app.StartHandler())
                {
                    // This snapshot is compared after both the failed and the successful update.
                    byte[] current = File.ReadAllBytes(app.PathOf("NativeSoftphoneHandler2"));
                    // Nothing named "missing" is served, so the update must fail and leave the
                    // binary byte-for-byte unchanged.
                    handler.Send("handler update " + url + "missing?v=1");
                    handler.WaitFor("handler update: failed");
                    Assert.True(current.SequenceEqual(File.ReadAllBytes(app.PathOf("NativeSoftphoneHandler2"))));

                    handler.Send("handler update " + url + "handler?v=1");
                    handler.WaitFor("handler update: complete!");
                    Assert.Equal("#!/bin/sh\necho new handler\n", File.ReadAllText(app.PathOf("NativeSoftphoneHandler2")));
                    // The kept copy must equal the bytes from before either attempt.
                    Assert.True(current.SequenceEqual(File.ReadAllBytes(app.PathOf("previous_NativeSoftphoneHandler2"))));
                    WaitUntilExecutable(app.PathOf("NativeSoftphoneHandler2"));
                    handler.Send("handler terminate");
                    Assert.True(handler.Exited());
                }
            }
        }

        [Fact]
        public void UpdateRunnerRemovesLeftoverAndNeverRunsAnUntrustedInstaller()
        {
            // This is the real shared application-data folder, so "created" records whether the
            // test made it and may delete it afterwards.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NativeSoftphone2");
            string installer = Path.Combine(folder, "ns2-update.exe");
            bool created = !Directory.Exists(folder);
            Directory.CreateDirectory(folder);
            // A unique temp path per run stops a mark left by an earlier run from affecting the
            // result.
            string mark = Path.Combine(Path.GetTempPath(), "ns2-installer-ran-" + Guid.NewGuid().ToString("N"));
            try
            {
                File.WriteAllText(installer, "leftover");
                var messages = new List<string>();
                Assert.True(UpdateRunner.Init((message, type) => messages.Add(type + ": " + message)));
                Assert.False(File.Exists(installer));

                // An installer that would leave a mark if it ran.
                File.WriteAllText(installer, "#!/bin/sh\ntouch " + mark + "\n");
                // The script is made executable, so the runner's trust check is the only thing
                // stopping it from running.
                Process.Start("chmod", "a+x " + installer).WaitForExit();
                UpdateRunner.TryUpdate(InstallMode.UserOnlyInstall);

                // Init and TryUpdate together must produce exactly this one message.
                Assert.Equal(new[] { "Warning: Found untrusted installer" }, messages);
                Assert.True(File.Exists(installer));
                // The pause gives a wrongly launched installer time to create the mark before its
                // absence is checked.
                Thread.Sleep(500);
                Assert.False(File.Exists(mark));
            }
            finally
            {
                File.Delete(installer);
                if (created) Directory.Delete(folder, true);
            }
        }
    }
}
