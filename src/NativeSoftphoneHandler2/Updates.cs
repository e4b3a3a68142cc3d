/*
 * Brings the handler's working directory up to date with the current program version, and
 * separately swaps in a new handler executable. CheckUpdates returns early when version.txt
 * already holds Program.version; otherwise it runs every Check method, each of which downloads a
 * missing or hash-mismatched file from the distribution folder and returns true if it downloaded
 * anything. The version file is written only after a pass that downloads nothing, and a Sentry
 * event is sent if that never happens. HandlerUpdate downloads a replacement executable to a
 * temporary name, keeps the old one as previous_, and moves the new one into place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using NSCommon.Logger;
using NSCommon.Update;
using SharpRaven.Data;

namespace NativeSoftphoneHandler2
{
    internal class Updates
    {
        /// <summary>
        /// Computed once when the type is first used: the environment variable overrides the
        /// default, and the platform subfolder ends with a slash so file names can be appended
        /// directly.
        /// </summary>
        public static string distribution = (Environment.GetEnvironmentVariable("NS2_UPDATES_URL") ?? "https://distribution.updates.example/releases/ns2/updates/") + (Program.isUNIX ? "osx/" : "win/");
        public static string versionfile = "version.txt";

        /// <summary>
        /// Lowercase hex MD5 digests that local files are compared with in the hash-based checks;
        /// any difference triggers a fresh download.
        /// </summary>
        public static string latest_win_client = "85a1ea35e9e078574495fa853b9873dd";
        public static string latest_osx_client = "674b02a02f3d4622b147d4665921b37a";
        public static string latest_infoplist = "010650b4d615d937cbcf744fb9d9ca9c";
        public static string latest_osx_config = "d02d5331c7a9f17ff4f92e7fc5622446";


        public static void CheckUpdates()
        {
            try
            {
                Logger.WriteLine("check updates", "HandlerUpdates");
                if (IsUpdated()) return;

                // Runs at most two passes, and the non-short-circuit | makes every check run in
                // each pass even after one returns true. Example: pass one downloads busy.wav and
                // yields true; pass two finds everything in place, yields false, and the version
                // file is written. If both passes download something, the version file stays stale
                // and the failure report below fires.
                for (int i = 0; i < 2; i++)
                {
                    if (
                        !(Check207() |
                            Check210() |
                            Check221() |
                            Check230() |
                            CheckClientBinary()
                          )
                        )
                    {
                        WriteVersionFile();
                        Program.SentryLog("Updated to version: " + Program.version + ". OS: " + (Program.isUNIX ? "osx" : "win"));
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Update failed: " + ex.ToString(), "HandlerUpdates");
            }

            // Checked after the try/catch as well, so both an exception and two passes that each
            // downloaded something end up reported as a failed update.
            if (!IsUpdated())
            {
                Logger.WriteLine("failed update", "HandlerUpdates");

                //report to sentry
                SentryEvent ev = new SentryEvent("failed update");
                Program.SentryLog(ev);
            }

        }

        private static bool IsUpdated()
        {
            // A missing version file counts as not updated, which forces the checks to run.
            if (!File.Exists(versionfile)) return false;

            // Trim drops any trailing newline, and the version must then match exactly.
            if (File.ReadAllText(versionfile).Trim().Equals(Program.version))
            {
                return true;
            }

            return false;
        }

        private static void WriteVersionFile()
        {
            Logger.WriteLine("updating version file");
            File.WriteAllText(versionfile, Program.version);
            Logger.Log("Wrote {0} to version file", "HandlerUpdates", Program.version);
        }

        private static bool Check207()
        {
            if (!Program.isUNIX)
            {
                string file = "drmingw.exe";
                if (!File.Exists(file))
                {
                    // Only a missing file is fetched; an existing copy is kept whatever its
                    // content. The executable flag has no effect here because chmod runs only on
                    // UNIX.
                    DownloadFile(distribution + file, file, true);
                    return true;
                }
            }

            return false;
        }

        private static bool Check210()
        {
            if (!Program.isUNIX)
            {
                string file = "swscale-5.dll";

                if (!File.Exists(file))
                {
                    DownloadFile(distribution + file, file, false);
                    return true;
                }
            }
            else
            {
                string file = "libswscale.5.dylib";
                // On macOS the library is stored under lib/ but fetched from the root of the
                // distribution folder.
                if (!File.Exists("lib/" + file))
                {
                    DownloadFile(distribution + file, "lib/" + file, false);
                    return true;
                }
            }

            return false;
        }

        private static bool Check221()
        {
            bool didUpdate = false;

            if (Program.isUNIX)
            {
                var codeSig_dir = "/Applications/NativeSoftphone2.app/Contents/_CodeSignature";
                // Removes the code-signature folder at this absolute bundle path; its removal
                // counts as an update.
                if (Directory.Exists(codeSig_dir))
                {
                    Directory.Delete(codeSig_dir, true);
                    didUpdate = true;
                }

                // The |= keeps both hash checks running even when an earlier step already set
                // didUpdate.
                didUpdate |= CheckInfoPlist();
                didUpdate |= CheckConfigFileOSX();
            }


            //new audio file
            string file = "busy.wav";

            // The three sound files are fetched on both platforms, and only when missing.
            if (!File.Exists("./sounds/" + file))
            {
                DownloadFile(distribution + file, "./sounds/" + file, false);
                didUpdate = true;
            }


            string file2 = "notfound.wav";

            if (!File.Exists("./sounds/" + file2))
            {
                DownloadFile(distribution + file2, "./sounds/" + file2, false);
                didUpdate = true;
            }

            string file3 = "error.wav";

            if (!File.Exists("./sounds/" + file3))
            {
                DownloadFile(distribution + file3, "./sounds/" + file3, false);
                didUpdate = true;
            }

            return didUpdate;
        }

        private static bool Check230()
        {
            bool didUpdate = false;

            // Windows only; on macOS this check never downloads anything.
            if (Program.isUNIX)
            {
                return didUpdate;
            }

            string file = Program.MyFilename + ".exe.config";

            if (!File.Exists("./" + file))
            {
                DownloadFile(distribution + file, "./" + file, false);
                didUpdate = true;
            }

            return didUpdate;
        }

        private static bool CheckInfoPlist()
        {
            var file = "Info.plist";

            // The plist is looked for in the parent of the working directory. A missing file
            // hashes to a placeholder string that never equals a digest, so it is downloaded as
            // well.
            if (!md5sum("../" + file).Equals(latest_infoplist))
            {
                Logger.WriteLine("updating Info.plist...");
                DownloadFile(distribution + file, "../" + file, false);
                return true;
            }

            return false;
        }

        private static bool CheckConfigFileOSX()
        {
            var file = "config";

            if (!md5sum(file).Equals(latest_osx_config))
            {
                Logger.WriteLine("updating config file..");
                DownloadFile(distribution + file, file, false);
                return true;
            }

            return false;
        }

        private static bool CheckClientBinary()
        {
            var file = Program.ClientFilename;
            file = file + (Program.isUNIX ? "" : ".exe");

            if (!md5sum(file).Equals(Program.isUNIX ? latest_osx_client : latest_win_client))
            {
                Logger.WriteLine("updating client binary..", "HandlerUpdates");

                // Stops running client instances before the binary is deleted and rewritten.
                Program.KillAllProcesses(Program.ClientFilename);

                DownloadFile(distribution + file, file, true);
                return true;
            }

            return false;
        }

        private static string md5sum(string file)
        {
            // Returns a placeholder instead of throwing, so callers simply see a mismatch.
            if (!File.Exists(file)) return "does not exist";

            using (var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
            {
                // FileShare.ReadWrite lets hashing proceed while another process has the file open
                // for writing; the buffer is 10 MB.
                using (var stream = new System.IO.FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024 * 10))
                {
                    var hash = md5.ComputeHash(stream);
                    // BitConverter gives "AB-01" for the bytes 0xAB, 0x01; removing the dashes and
                    // lowercasing gives "ab01", the format of the stored digests.
                    return System.BitConverter.ToString(hash).Replace("-", String.Empty).ToLower();
                }
            }
        }

        private static void DownloadFile(string url, string file, bool makeExcutable)
        {
            Logger.WriteLine("url: " + url + " file: " + file);
            Logger.Log("DownloadFile file: " + file, "HandlerUpdates");
            if (File.Exists(file))
            {
                // Deletes the old copy first, so a failed download leaves no stale file behind.
                File.Delete(file);
            }


            using (var client = new WebClient())
            {
                Logger.Write("update: download file '" + file + "'... ");
                // Network errors throw here and propagate to the caller, which in CheckUpdates is
                // its catch block.
                client.DownloadFile(url, file);
            }

            if (File.Exists(file))
            {
                Logger.WriteLine("complete", "HandlerUpdates");
            }
            else
            {
                Logger.WriteLine("failed!", "HandlerUpdates");
                // Ends the whole process with exit code 0 if the file is absent after the
                // download.
                Environment.Exit(0);
            }

            if (makeExcutable && Program.isUNIX)
            {
                // Grants execute permission to all users and waits, so the file is runnable before
                // the method returns.
                using (Process chmod = Process.Start("/bin/chmod", "a+x \"" + file + "\""))
                {
                    chmod.WaitForExit();
                }
            }
        }


        public static void HandlerUpdate(string url)
        {
            Logger.Log("HandlerUpdate", "HandlerMain");

            try
            {
                string executable = "nsh_tmp.exe";
                string exe_name = Program.MyFilename + (Program.isUNIX ? "" : ".exe");
                string exe_name_previous = "previous_" + exe_name;

                if (Program.isUNIX)
                {
                    // Appends with &, so the given url must already carry a query string.
                    url += "&osx=yes";
                }

                // Clears any temporary download left over from an earlier call, including one kept
                // after a cancelled update.
                if (File.Exists(executable))
                {
                    File.Delete(executable);
                }

                using (var client = new WebClient())
                {
                    Logger.WriteLine("handler update: starting download...", "HandlerMain");
                    client.DownloadFile(url, executable);
                }

                if (File.Exists(executable))
                {
                    Logger.WriteLine("handler update: file downloaded.", "HandlerMain");

                    try
                    {
                        // Identical hashes mean no change; the method returns with the temporary
                        // file left on disk.
                        if (md5sum(System.Reflection.Assembly.GetExecutingAssembly().Location) == md5sum(executable))
                        {
                            Logger.Write("Cancelling handler update, new handler is same as current", "HandlerUpdate");
                            return;
                        }
                    }
                    catch (Exception)
                    {
                        // A failed comparison is only logged, and the replacement still goes
                        // ahead.
                        Logger.Log("Exception trying to get file versions during handler update", "HandlerUpdate");
                    }

                    if (File.Exists(exe_name_previous))
                    {
                        // Cleared first because File.Move throws when its destination already
                        // exists.
                        File.Delete(exe_name_previous);
                    }

                    // The current executable is moved aside before the new one takes its name, so
                    // a copy of the old version is kept.
                    File.Move(exe_name, exe_name_previous);

                    File.Move(executable, exe_name);

                    if (Program.isUNIX)
                    {
                        using (Process chmod = Process.Start("/bin/chmod", "a+x \"" + exe_name + "\""))
                        {
                            chmod.WaitForExit();
                        }
                    }

                    Logger.WriteLine("handler update: complete!", "HandlerMain");
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so the caller keeps running with whatever
                // files are in place.
                Logger.WriteLine("handler update: failed");
                Logger.Log("Handler Update exception: " + ex.ToString(), "HandlerUpdate");
            }
        }
    }
}
