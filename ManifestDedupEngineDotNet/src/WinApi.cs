/*
 * Declares native record layouts and extern entry points into kernel32 and the msvcrt C runtime,
 * with no state or logic of their own. CreateFile and FindFirstFile hand back a SafeFileHandle,
 * while the read, write, seek, truncate, find-next and close calls take a raw IntPtr, so a caller
 * unwraps the handle before passing it on.
 */
namespace ManifestDedupEngineDotNet
{
    #region Using Directives

    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;
    using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

    #endregion

    /// <summary>
    /// One entry of a folder listing, as the C runtime's _wfinddata64_t: attrib 0x10 is a folder;
    /// the times are POSIX seconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct _wfinddata64_t
    {
        public uint attrib;
        public long time_create;
        public long time_access;
        public long time_write;
        public long size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string name;
    }

    /// <summary>
    /// The C runtime's _stat64: st_mode 0x8000 is a file, 0x4000 a folder; the times are POSIX
    /// seconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Stat64
    {
        public uint st_dev;
        public ushort st_ino;
        public ushort st_mode;
        public short st_nlink;
        public short st_uid;
        public short st_gid;
        public uint st_rdev;
        public long st_size;
        public long st_atime;
        public long st_mtime;
        public long st_ctime;
    }

    /// <summary>
    /// The kernel32 and C runtime calls of Win32FileIO (Windows only).
    /// </summary>
    public static class WinApi
    {
        /// <summary>
        /// Sequential Unicode layout mirroring the native find record that FindFirstFile and
        /// FindNextFile fill.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WIN32_FIND_DATA
        {
            public uint dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            /// <summary>
            /// The size is split in two halves: size = (nFileSizeHigh &lt;&lt; 32) | nFileSizeLow,
            /// so high 1 and low 16 give 4294967312 bytes.
            /// </summary>
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        /// <summary>
        /// Filled by GetFileAttributesEx at the standard level; its times are FILETIME,
        /// 100-nanosecond ticks since 1601 UTC, not POSIX seconds as in the C runtime structs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WIN32_FILE_ATTRIBUTE_DATA
        {
            public FileAttributes dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
        }

        /// <summary>
        /// GetFileExInfoStandard is 0 and selects WIN32_FILE_ATTRIBUTE_DATA as the out record.
        /// </summary>
        public enum GET_FILEEX_INFO_LEVELS
        {
            GetFileExInfoStandard,
            GetFileExMaxInfoLevel
        }

        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetFileAttributesEx(string lpFileName, GET_FILEEX_INFO_LEVELS fInfoLevelId, out WIN32_FILE_ATTRIBUTE_DATA fileData);

        /// <summary>
        /// FileMode values match the native creation dispositions one to one (CreateNew 1, Create
        /// 2, Open 3, OpenOrCreate 4, Truncate 5); on failure the returned handle's IsInvalid is
        /// true.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle CreateFile(string lpFileName, FileAccess dwDesiredAccess, FileShare dwShareMode, IntPtr lpSecurityAttributes, FileMode dwCreationDisposition, FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SetFileAttributes(string lpFileName, FileAttributes dwFileAttributes);

        [DllImport("kernel32.dll")]
        public static extern bool ReadFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out int lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll")]
        public static extern bool WriteFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        /// <summary>
        /// dwMoveMethod 0 counts from the start, 1 from the current position and 2 from the end;
        /// the new absolute offset comes back in lpNewFilePointer.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool SetFilePointerEx(IntPtr hFile, long liDistanceToMove, out long lpNewFilePointer, int dwMoveMethod);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Takes a C runtime file descriptor rather than an OS handle; 0 means success, otherwise
        /// an errno value.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _chsize_s(int fd, long size);

        /// <summary>
        /// Cuts or extends the file at the current file pointer, so the pointer is moved with
        /// SetFilePointerEx first.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool SetEndOfFile(IntPtr hFile);

        /// <summary>
        /// Creates one level only; returns false if the folder already exists or its parent is
        /// missing.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool CreateDirectory(string lpPathName, IntPtr lpSecurityAttributes);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

        /// <summary>
        /// Returns false once no entries remain.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32.dll")]
        public static extern bool FindClose(IntPtr hFindFile);
    }
}
