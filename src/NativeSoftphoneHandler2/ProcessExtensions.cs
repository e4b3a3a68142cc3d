/*
 * Gets a primary token for the user at the active console session and uses it for that user's
 * work. The token comes from WTSGetActiveConsoleSessionId, then WTSQueryUserToken, then
 * DuplicateTokenEx. GetActiveUserAppDataLocal passes it to SHGetKnownFolderPath to resolve that
 * user's LocalAppData. StartProcessAsCurrentUser builds the user's environment and launches a
 * program on their interactive desktop with CreateProcessAsUser. Each public method gets its own
 * token and closes it in a finally block, so no handle or state is kept between calls. Any failing
 * native step surfaces as a Win32Exception or a COM exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using NSCommon.Auth;

namespace NativeSoftphoneHandler2
{
    /// <summary>
    /// Windows only. In admin mode the handler runs under the service's account, so the softphone
    /// and its paths belong to the user at the active console session instead.
    /// </summary>
    static class ProcessExtensions
    {
        /// <summary>
        /// WTSGetActiveConsoleSessionId returns this value when no session is attached to the
        /// physical console.
        /// </summary>
        private const uint INVALID_SESSION_ID = 0xFFFFFFFF;
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint CREATE_NEW_CONSOLE = 0x00000010;
        private const uint CREATE_NO_WINDOW = 0x08000000;
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const short SW_HIDE = 0;
        private const short SW_SHOW = 5;
        private static readonly Guid FOLDERID_LocalAppData = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");

        /// <summary>
        /// The field order and types follow the native STARTUPINFOW. Unicode marshalling turns the
        /// string fields into wide-string pointers, as the W entry point expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            /// <summary>
            /// Both handles belong to the caller once the process has started, and
            /// StartProcessAsCurrentUser closes them.
            /// </summary>
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid folderId, uint flags, IntPtr token, out IntPtr path);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// A primary token of the user at the active console session. The caller closes it.
        /// </summary>
        private static IntPtr GetSessionUserToken()
        {
            IntPtr impersonationToken;
            IntPtr primaryToken = IntPtr.Zero;
            uint sessionId = WTSGetActiveConsoleSessionId();
            // There are two ways to fail here: no session is attached to the console, or no token
            // can be obtained for it. Both end in the same Win32Exception.
            if (sessionId == INVALID_SESSION_ID || !WTSQueryUserToken(sessionId, out impersonationToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "no user at the active console session");
            }
            try
            {
                // WTSQueryUserToken yields an impersonation token, but CreateProcessAsUser needs a
                // primary one, so the token is duplicated with TokenPrimary.
                if (!DuplicateTokenEx(impersonationToken, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx failed");
                }
            }
            finally
            {
                // The impersonation token is closed on every path, including when the duplication
                // throws. Only primaryToken leaves this method, and the caller must close it.
                CloseHandle(impersonationToken);
            }
            return primaryToken;
        }

        public static String GetActiveUserAppDataLocal()
        {
            IntPtr token = GetSessionUserToken();
            try
            {
                IntPtr path;
                // Flags 0 asks for the folder's default path. Passing the token resolves the
                // folder for that user rather than for this process's account.
                int result = SHGetKnownFolderPath(FOLDERID_LocalAppData, 0, token, out path);
                // The pointer is wrapped before the HRESULT is checked, so its disposal runs
                // whether or not ThrowExceptionForHR throws.
                using (var pathPointer = new UnmanagedPointer(path, AllocMethod.CoTaskMem))
                {
                    // Success HRESULTs pass through unchanged. A failure HRESULT throws here,
                    // before the pointer is read as a string.
                    Marshal.ThrowExceptionForHR(result);
                    return Marshal.PtrToStringUni(pathPointer);
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }

        /// <summary>
        /// Starts appPath with cmdLine as its arguments in workDir, in the active user's session
        /// and environment. Its window is shown only when visible.
        /// </summary>
        public static void StartProcessAsCurrentUser(String appPath, String cmdLine, String workDir, bool visible)
        {
            IntPtr token = GetSessionUserToken();
            IntPtr environment = IntPtr.Zero;
            try
            {
                // With inherit false, the block is built from the user's profile alone, without
                // any of this process's variables.
                if (!CreateEnvironmentBlock(out environment, token, false))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateEnvironmentBlock failed");
                }

                var startupInfo = new STARTUPINFO();
                startupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                // This names the interactive window station and desktop, so a visible window
                // reaches the console user.
                startupInfo.lpDesktop = "winsta0\\default";
                startupInfo.dwFlags = STARTF_USESHOWWINDOW;
                // wShowWindow is only honoured because STARTF_USESHOWWINDOW is set in dwFlags.
                startupInfo.wShowWindow = visible ? SW_SHOW : SW_HIDE;
                // CREATE_UNICODE_ENVIRONMENT matches the Unicode block that CreateEnvironmentBlock
                // builds. For example, visible=false gives 0x00000400 | 0x08000000 = 0x08000400,
                // which means no console window.
                uint flags = CREATE_UNICODE_ENVIRONMENT | (visible ? CREATE_NEW_CONSOLE : CREATE_NO_WINDOW);

                // The command line starts with the program itself, as its argv[0].
                var commandLine = new StringBuilder("\"" + appPath + "\" " + cmdLine);
                PROCESS_INFORMATION processInfo;
                // The quotes keep a path with spaces as a single argv[0] token. commandLine is a
                // StringBuilder because CreateProcessW may write into that buffer. With
                // inheritHandles false, none of this process's handles are passed on.
                if (!CreateProcessAsUser(token, appPath, commandLine, IntPtr.Zero, IntPtr.Zero, false, flags, environment, workDir, ref startupInfo, out processInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser failed");
                }
                // Closing these handles does not end the child process. This method returns
                // without waiting for the process to exit.
                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
            }
            finally
            {
                // The guard skips the destroy call when no block was created.
                if (environment != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environment);
                }
                CloseHandle(token);
            }
        }
    }
}
