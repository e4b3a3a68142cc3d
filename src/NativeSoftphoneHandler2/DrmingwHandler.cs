/*
 * Finds every running process named drmingw, collects the top-level windows those processes own,
 * and acts on them. ShowWindow hides or shows each of those windows, and ReadIt walks their child
 * controls to pick out the longest text. GetWindows takes a new snapshot on every call, so nothing
 * is kept between calls, and a drmingw that starts later is picked up by the next call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace NativeSoftphoneHandler2
{
    /// <summary>
    /// Windows only. Works on the windows of the running drmingw processes: hides or shows them,
    /// and reads the stack trace that drmingw shows in them.
    /// </summary>
    static class DrmingwHandler
    {
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;
        private const uint WM_GETTEXT = 0x000D;
        private const uint WM_GETTEXTLENGTH = 0x000E;

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int processId);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindowNative(IntPtr hWnd, int cmdShow);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, StringBuilder lParam);

        /// <summary>
        /// The top-level windows that belong to a running drmingw.
        /// </summary>
        private static List<IntPtr> GetWindows()
        {
            // The ids go into a set first, so the per-window callback only needs a hash lookup.
            // The set is a snapshot: a drmingw that starts after this loop is not matched.
            var processIds = new HashSet<int>();
            foreach (Process p in Process.GetProcessesByName("drmingw"))
            {
                processIds.Add(p.Id);
            }

            var windows = new List<IntPtr>();
            // EnumWindows calls the lambda once for each top-level window before it returns, so
            // the captured set and list can be used directly. Returning true lets the enumeration
            // go on to the next window.
            EnumWindows((hWnd, lParam) =>
            {
                int processId;
                // Only the owning process id matters here. The returned thread id is discarded.
                GetWindowThreadProcessId(hWnd, out processId);
                if (processIds.Contains(processId))
                {
                    windows.Add(hWnd);
                }
                return true;
            }, IntPtr.Zero);
            return windows;
        }

        public static void ShowWindow(bool show)
        {
            foreach (IntPtr hWnd in GetWindows())
            {
                // Applies to every top-level window of every drmingw found. With no drmingw
                // running, the loop does nothing.
                ShowWindowNative(hWnd, show ? SW_SHOW : SW_HIDE);
            }
        }

        /// <summary>
        /// The longest text of drmingw's controls, which is the trace box, or "" while there is
        /// none.
        /// </summary>
        public static String ReadIt()
        {
            String text = "";
            foreach (IntPtr window in GetWindows())
            {
                EnumChildWindows(window, (hWnd, lParam) =>
                {
                    // WM_GETTEXTLENGTH gives the length in characters, without the terminating
                    // null.
                    int length = (int)SendMessage(hWnd, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero);
                    // Only strictly longer text replaces what is held, so on a tie the first
                    // control wins. For example, controls of lengths 12, 40 and 40 leave the first
                    // 40-character text.
                    if (length > text.Length)
                    {
                        // The extra slot holds the null terminator. WM_GETTEXT takes the buffer
                        // size including that null in wParam, which is why Capacity is passed.
                        var buffer = new StringBuilder(length + 1);
                        SendMessage(hWnd, WM_GETTEXT, (IntPtr)buffer.Capacity, buffer);
                        text = buffer.ToString();
                    }
                    return true;
                }, IntPtr.Zero);
            }
            return text;
        }
    }
}
