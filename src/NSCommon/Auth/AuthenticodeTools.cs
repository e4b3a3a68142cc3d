using System;
using System.Runtime.InteropServices;

namespace NSCommon.Auth
{
    /// <summary>
    /// Checks a file's Authenticode signature with WinVerifyTrust.
    /// </summary>
    internal static class AuthenticodeTools
    {
        // WINTRUST_ACTION_GENERIC_VERIFY_V2
        private static readonly Guid genericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        // INVALID_HANDLE_VALUE: there is no interactive user to ask.
        private static readonly IntPtr noWindow = new IntPtr(-1);

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// True only when WinVerifyTrust returns 0. Any failure, including a missing wintrust (Mono
        /// off Windows), counts as untrusted.
        /// </summary>
        internal static bool IsTrusted(string fileName)
        {
            try
            {
                using (var fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
                using (var fileInfoPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO))), AllocMethod.HGlobal))
                {
                    Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                    try
                    {
                        var data = new WINTRUST_DATA(fileInfoPtr);
                        return WinVerifyTrust(noWindow, genericVerifyV2, ref data) == 0;
                    }
                    finally
                    {
                        Marshal.DestroyStructure(fileInfoPtr, typeof(WINTRUST_FILE_INFO));
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
