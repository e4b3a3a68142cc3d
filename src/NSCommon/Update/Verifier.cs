using System.Diagnostics;


namespace NSCommon.Update
{
    internal enum InstallMode
    {
        UserInstall = 0,
        SystemInstall = 1
    }

    internal delegate void logDelegate(string message, EventLogEntryType type);
}
