/*
 * Declares an install-scope enum and a logging callback taking a message and EventLogEntryType.
 */
using System.Diagnostics;


namespace NSCommon.Update
{
    internal enum InstallMode
    {
        UserOnlyInstall = 0,
        SystemInstall = 1
    }

    internal delegate void logDelegate(string message, EventLogEntryType type);
}
