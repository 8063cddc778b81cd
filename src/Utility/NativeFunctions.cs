/*
 * Declares the kernel32 functions and constants needed to open an existing named pipe for writing,
 * write a buffer to it and close the handle. A caller opens the pipe with CreateFile using
 * GENERIC_WRITE and OPEN_EXISTING, compares the returned handle with INVALID_HANDLE_VALUE, writes
 * with WriteFile, then closes with CloseHandle. SetLastError lets Marshal.GetLastWin32Error report
 * why a call failed.
 */
using System;
using System.Runtime.InteropServices;

namespace Teldera.Utility
{
    /// <summary>
    /// kernel32 calls for writing to a named pipe as a client; the constants keep their Win32 values.
    /// </summary>
    public static class NativeFunctions
    {
        public const uint GENERIC_WRITE = 0x40000000;
        public const uint OPEN_EXISTING = 3;
        public const int INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// With CharSet.Auto, current Windows binds CreateFileW, so the pipe name goes over as
        /// UTF-16.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CreateFile(string lpFileName,
                                               uint dwDesiredAccess,
                                               uint dwShareMode,
                                               IntPtr lpSecurityAttributes,
                                               uint dwCreationDisposition,
                                               uint dwFlagsAndAttributes,
                                               IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteFile(IntPtr hFile,
                                            IntPtr lpBuffer,
                                            int nNumberOfBytesToWrite,
                                            ref int lpNumberOfBytesWritten,
                                            IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
