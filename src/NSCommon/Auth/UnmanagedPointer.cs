/*
 * Holds a raw unmanaged pointer together with the allocator that produced it, so that Dispose or
 * the finalizer frees it with the matching Marshal call and then zeroes it, which makes repeated
 * disposal do nothing. The implicit conversion lets the wrapper be passed wherever an IntPtr is
 * expected.
 */
using System;
using System.Runtime.InteropServices;

namespace NSCommon.Auth
{
    sealed class UnmanagedPointer : IDisposable
    {
        private IntPtr m_ptr;
        private AllocMethod m_meth;

        internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
        {
            m_meth = method;
            m_ptr = ptr;
        }

        ~UnmanagedPointer()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (m_ptr != IntPtr.Zero)
            {
                // An allocation method other than HGlobal or CoTaskMem frees nothing, but the
                // pointer is still cleared below.
                if (m_meth == AllocMethod.HGlobal)
                {
                    Marshal.FreeHGlobal(m_ptr);
                }
                else if (m_meth == AllocMethod.CoTaskMem)
                {
                    Marshal.FreeCoTaskMem(m_ptr);
                }
                m_ptr = IntPtr.Zero;
            }

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        // Replicate actions of pointer on this type.
        public static implicit operator IntPtr(UnmanagedPointer ptr)
        {
            // After disposal this yields IntPtr.Zero rather than the freed address.
            return ptr.m_ptr;
        }
    }
}
