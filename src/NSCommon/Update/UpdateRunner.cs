using System;
using System.Diagnostics;
using System.IO;
using NativeSoftphoneHandler2;
using NSCommon.Auth;

namespace NSCommon.Update
{
    /// <summary>
    /// Runs a downloaded, signed update installer
    /// </summary>
    static class UpdateRunner
    {
        /// <summary>
        /// Init deletes any installer already at this path, so TryUpdate can only ever run a file
        /// that appeared after Init.
        /// </summary>
        static string installerPath;
        static readonly string installerFileName = "ns2-update.exe";
        internal static bool updatesEnabled = false;
        static logDelegate logger = null;

        internal static bool Init(logDelegate logger = null)
        {
            try
            {
                var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                installerPath = Path.Combine(common, "NativeSoftphone2", installerFileName);

                if (File.Exists(installerPath))
                {
                    File.Delete(installerPath);
                }

                // The logger is stored only after the leftover file is removed; if that fails, the
                // passed logger is used directly for the error and updates stay disabled.
                UpdateRunner.logger = logger;
                updatesEnabled = true;
            }
            catch (Exception e)
            {
                updatesEnabled = false;
                log(logger, "UpdateRunner Init failed: " + e.ToString(), EventLogEntryType.Error);
            }

            return updatesEnabled;
        }

        internal static void TryUpdate(InstallMode mode)
        {
            try
            {
                if (!updatesEnabled)
                {
                    return;
                }

                if (!File.Exists(installerPath))
                {
                    return;
                }

                // The installer runs only when AuthenticodeTools.IsTrusted accepts it. A rejected
                // file is left on disk and only a warning is logged.
                if (!AuthenticodeTools.IsTrusted(installerPath))
                {
                    log(logger, "Found untrusted installer", EventLogEntryType.Warning);
                    return;
                }

                // The trailing space separates the silent switch from the mode switch, e.g.
                // SystemInstall gives "/S /AllUsers".
                string args = "/S ";
                if (mode == InstallMode.SystemInstall)
                {
                    args = args + "/AllUsers";
                }
                else if (mode == InstallMode.UserOnlyInstall)
                {
                    args = args + "/CurrentUser";
                }
                else
                {
                    // Any other mode throws into the outer catch, so it is logged and the
                    // installer never starts.
                    throw new NotImplementedException("Unknown mode");
                }

                // websocketd2 is stopped before the installer starts. A failure here is logged and
                // the update still proceeds.
                try
                {
                    KillAll("websocketd2");
                }
                catch (Exception e)
                {
                    log(logger, "Failed trying to kill websocketd2 process: " + e?.ToString(), EventLogEntryType.Error);
                }

                log(logger, "Found trusted update. Running installer with " + args, EventLogEntryType.Information);

                var installerStartInfo = new ProcessStartInfo();
                installerStartInfo.UseShellExecute = true;
                installerStartInfo.FileName = installerPath;
                installerStartInfo.Arguments = args;

                using (var process = Process.Start(installerStartInfo))
                {
                    // Blocks the calling thread until the installer process exits.
                    process.WaitForExit();
                }
            }
            catch (Exception e)
            {
                log(logger, "UpdateRunner.TryUpdate error: " + e.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// The first Kill that throws stops the loop, so the remaining processes are left running.
        /// </summary>
        internal static void KillAll(string processName)
        {
            var processes = Process.GetProcessesByName(processName);
            foreach(var process in processes)
            {
                process.Kill();
            }
        }

        /// <summary>
        /// A null logger makes this a no-op. Exceptions from the delegate are swallowed, so logging
        /// can never abort an update.
        /// </summary>
        private static void log(logDelegate logger, string message, EventLogEntryType type)
        {
            try
            {
                if(logger != null)
                {
                    logger.Invoke(message, type);
                }
            }
            catch(Exception) { }
        }
    }
}
