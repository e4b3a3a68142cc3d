using System;
using System.Runtime.InteropServices;

namespace NSCommon.Auth
{
    /// <summary>
    /// The WINTRUST_FILE_INFO structure is used to pass information about a trust
    /// operation on a Authenticode WinVerifyTrust action. This structure can be passed as a
    /// parameter for calls to the ‎WinVerifyTrust function.
    /// Link: https://msdn.microsoft.com/en-us/library/windows/desktop/aa388232(v=vs.85).aspx
    /// </summary>
    internal struct WINTRUST_FILE_INFO : IDisposable
    {
        /// <summary>
        /// Field order and types must match the native WINTRUST_FILE_INFO layout. cbStruct is the
        /// marshalled size of this struct.
        /// </summary>
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;

        public WINTRUST_FILE_INFO(string fileName, Guid subject)
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = fileName;

            // Guid.Empty leaves the subject pointer null. Otherwise an unmanaged copy is
            // allocated, which Dispose frees.
            if (subject != Guid.Empty)
            {
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                pgKnownSubject = IntPtr.Zero;
            }

            hFile = IntPtr.Zero;
        }

        /// <summary>
        /// This is a struct, so copies share the same pointer. Dispose only one copy, and only
        /// once.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (pgKnownSubject != IntPtr.Zero)
            {
                Marshal.DestroyStructure(pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(pgKnownSubject);
            }
        }
    }
}
