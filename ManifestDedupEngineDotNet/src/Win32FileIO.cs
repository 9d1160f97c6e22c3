using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ManifestDedupEngineDotNet
{
    /// <summary>
    /// Static wrapper mapping C-runtime style calls onto Win32 file APIs; failures return -1, and
    /// some paths record an error number readable through GetErrorNo.
    /// </summary>
    public class Win32FileIO
    {
        #region "Internal Constructs"

        /// <summary>
        /// Shared static state across all threads and callers, so a later failure overwrites an
        /// earlier one.
        /// </summary>
        protected static uint ErrorNumber { get; set; }

        protected static FileAccess GetFileAccess(int openFlag)
        {
            FileAccess fileAccess = FileAccess.Read;

            // The write bit is tested before the read-write bit, so a flag carrying both yields
            // Write only; with neither set the result is Read.
            if ((openFlag & 1) != 0) { fileAccess = FileAccess.Write; }
            else if ((openFlag & 2) != 0) { fileAccess = FileAccess.ReadWrite; }

            return fileAccess;
        }

        protected static FileMode GetFileMode(int openFlag)
        {
            FileMode fileMode = FileMode.Open;

            // The first matching bit wins: 1024 (exclusive) outranks 256, which outranks 512, which
            // outranks 8; no match opens an existing file. Append opens it, and OpenM moves to its
            // end.
            if ((openFlag & 1024) != 0) { fileMode = FileMode.CreateNew; }
            else if ((openFlag & 256) != 0) { fileMode = FileMode.Create; }
            else if ((openFlag & 512) != 0) { fileMode = FileMode.Truncate; }
            else if ((openFlag & 8) != 0) { fileMode = FileMode.Open; }

            return fileMode;
        }

        protected static FileAttributes GetFileAttributes(int permissionFlags)
        {
            FileAttributes fileAttributes = FileAttributes.Normal;

            // Bit 128 is the write permission; without it the file is made read-only.
            if ((permissionFlags & 128) == 0) { fileAttributes = FileAttributes.ReadOnly; }

            return fileAttributes;
        }

        private static void CopyFindData(WinApi.WIN32_FIND_DATA wfindData, System.IntPtr fileInfo)
        {
            _wfinddata64_t wfindData64 = new _wfinddata64_t()
            {
                attrib = wfindData.dwFileAttributes,
                time_create = ToPosixTime(wfindData.ftCreationTime),
                time_access = ToPosixTime(wfindData.ftLastAccessTime),
                time_write = ToPosixTime(wfindData.ftLastWriteTime),
                size = ((long)wfindData.nFileSizeHigh << 32) | wfindData.nFileSizeLow,
                name = wfindData.cFileName
            };

            // fDeleteOld is false, so nothing already held in the target buffer is released before
            // it is overwritten.
            System.Runtime.InteropServices.Marshal.StructureToPtr(wfindData64, fileInfo, false);
        }

        // A file time (100-nanosecond steps since 1601) as POSIX seconds.
        private static long ToPosixTime(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
        {
            return ((((long)fileTime.dwHighDateTime << 32) | (uint)fileTime.dwLowDateTime) - 116444736000000000L) / 10000000L;
        }

        /// <summary>
        /// LSeek special case: Obtain the last error, and map it to C-runtime error message mapping
        /// If not found, default to the OS's error number.
        /// </summary>
        protected static void SetLSeekError()
        {
            uint errNum = WinApi.GetLastError();
            uint mapped;
            ErrorNumber = LSeekErrorMap.TryGetValue(errNum, out mapped) ? mapped : errNum;
        }

        /// <summary>
        /// Chmod special case: Obtain the last error, and map it to C-runtime error message mapping
        /// If not found, default to the OS's error number.
        /// </summary>
        protected static void SetChModError(bool succeeded)
        {
            if (!succeeded)
            {
                uint errNum = WinApi.GetLastError();
                uint mapped;
                ErrorNumber = ChModErrorMap.TryGetValue(errNum, out mapped) ? mapped : errNum;
            }
        }

        // map of Win32 error to C-runtime error for LSeek
        protected static System.Collections.Generic.Dictionary<uint, uint> LSeekErrorMap = 
            new System.Collections.Generic.Dictionary<uint, uint>()
            {
                { 0u,                            ErrNo.NOERROR },
                { 6u,                            ErrNo.EBADF }
            };

        // map of Win32 error to C-runtime error for ChMod
        protected static System.Collections.Generic.Dictionary<uint, uint> ChModErrorMap =
            new System.Collections.Generic.Dictionary<uint, uint>()
            {
                { 0u,                            ErrNo.NOERROR },
                { 6u,                            ErrNo.ENOENT }
            };

        #endregion

        #region "Basic IO APIs"

        public static uint GetErrorNo()
        {
            return ErrorNumber;
        }

        public static int Stat(string path, System.IntPtr buffer)
        {
            WinApi.WIN32_FILE_ATTRIBUTE_DATA wfileAttributeData;
            bool succeeded = WinApi.GetFileAttributesEx(path, 
                WinApi.GET_FILEEX_INFO_LEVELS.GetFileExInfoStandard, out wfileAttributeData);

            if (!succeeded) { return -1; }

            Stat64 stat64Instance = new Stat64();
            // 32768 and 16384 are the regular-file and directory mode bits.
            stat64Instance.st_mode = (wfileAttributeData.dwFileAttributes & FileAttributes.Directory) == 0 ? (ushort)32768 : (ushort)16384;
            stat64Instance.st_size = ((long)wfileAttributeData.nFileSizeHigh << 32) | wfileAttributeData.nFileSizeLow;

            // The filled Stat64 is never copied into the buffer, so callers receive only the
            // return code.
            return 0;
        }

        public static int Open(string filename, int oflag)
        {
            return Win32FileIO.OpenM(filename, oflag, 0);
        }

        public static int OpenM(string filename, int oflag, int pmode)
        {
            /* Set up file access. */
            FileAccess fileAccess = GetFileAccess(oflag);

            /* Set up security attributes. */
            System.IntPtr lpSecurityAttributes = System.IntPtr.Zero;

            /* Set up the file mode. */
            FileMode fileMode = GetFileMode(oflag);

            /* Set up template file handle */
            System.IntPtr hTemplateFile = System.IntPtr.Zero;

            /* Set up file attributes. */
            FileAttributes fileAttributes = GetFileAttributes(pmode);

            /* Open file for loading as a buffer. */
            SafeFileHandle hFile = WinApi.CreateFile(filename, fileAccess, FileShare.None, lpSecurityAttributes, fileMode, fileAttributes, hTemplateFile);

            // On failure the raw Win32 error is stored, without C-runtime mapping.
            if (hFile.IsInvalid)
            {
                ErrorNumber = WinApi.GetLastError();

                return -1;
            }

            // The native handle is returned as an int, and the SafeFileHandle lets go of it, so it
            // stays open until the caller passes it to Close.
            int handle = hFile.DangerousGetHandle().ToInt32();
            hFile.SetHandleAsInvalid();
            if ((oflag & 8) != 0) { LSeek(handle, 0, 2); }
            return handle;
        }

        public static int ChMod(string filename, int pmode)
        {
            FileAttributes fileAttributes = GetFileAttributes(pmode);

            bool succeeded = WinApi.SetFileAttributes(filename, fileAttributes);

            SetChModError(succeeded);

            if (!succeeded) { return -1; }

            return 0;
        }

        public static int Read(int handle, System.IntPtr buffer, uint count)
        {
            System.IntPtr hFile = new System.IntPtr(handle);
            int numOfBytesRead = 0;
            System.IntPtr lpOverlapped = System.IntPtr.Zero;

            bool succeeded = WinApi.ReadFile(hFile, buffer, count, out numOfBytesRead, lpOverlapped);

            // A failed read returns -1 without setting ErrorNumber; zero bytes read with success
            // means end of file.
            if (!succeeded) { numOfBytesRead = -1; }

            return numOfBytesRead;
        }

        public static int Write(int handle, System.IntPtr buffer, uint count)
        {
            System.IntPtr hFile = new System.IntPtr(handle);
            uint numOfBytesWritten = 0;
            System.IntPtr lpOverlapped = System.IntPtr.Zero;

            bool succeeded = WinApi.WriteFile(hFile, buffer, count, out numOfBytesWritten, lpOverlapped);

            if (!succeeded) { ErrorNumber = WinApi.GetLastError(); return -1; }

            // Returns 0 on success, not the number of bytes written.
            return 0;
        }

        public static long LSeek(int handle, long offset, int origin)
        {
            System.IntPtr hFile = new System.IntPtr(handle);
            long newPosition = 0;
            bool succeeded = WinApi.SetFilePointerEx(hFile, offset, out newPosition, origin);

            if (!succeeded)
            {
                SetLSeekError();
                newPosition = -1;
            }

            return newPosition;
        }

        public static long Tell(int handle)
        {
            // Origin 1 is the current position, so seeking by zero reports the offset.
            return LSeek(handle, 0, 1);
        }

        public static int Close(int handle)
        {
            System.IntPtr hFile = new System.IntPtr(handle);
            bool succeeded = WinApi.CloseHandle(hFile);

            if (!succeeded) { return -1; }

            return 0;
        }

        public static int Truncate(int handle, int size)
        {
            // The handle is a Win32 handle, so the file's end is set there and the position kept.
            long position = Tell(handle);
            if (LSeek(handle, size, 0) < 0 || !WinApi.SetEndOfFile(new System.IntPtr(handle))) { return -1; }
            LSeek(handle, position, 0);

            return 0;
        }

        public static int MkDir(string dirname)
        {
            bool succeeded = WinApi.CreateDirectory(dirname, System.IntPtr.Zero);

            if (!succeeded) { return -1; }

            return 0;
        }

        public static System.IntPtr InTraverse(string fileSpec, System.IntPtr fileInfo)
        {
            // A trailing backslash names a folder, so a wildcard is appended to list its contents.
            if (fileSpec.EndsWith(@"\"))
            {
                fileSpec += @"*.*";
            }

            WinApi.WIN32_FIND_DATA wfindData;
            SafeFileHandle windowsFindHandle = WinApi.FindFirstFile(fileSpec, out wfindData);

            if (!windowsFindHandle.IsInvalid)
            {
                CopyFindData(wfindData, fileInfo);
            }

            // Returned even when invalid, and the caller must check it and pass a valid one to
            // EndTraverse, which alone closes it: the SafeFileHandle lets go of it.
            System.IntPtr findHandle = windowsFindHandle.DangerousGetHandle();
            windowsFindHandle.SetHandleAsInvalid();
            return findHandle;
        }

        public static long Traverse(System.IntPtr handle, System.IntPtr fileInfo)
        {
            WinApi.WIN32_FIND_DATA wfindData;
            bool succeeded = WinApi.FindNextFile(handle, out wfindData);

            if (succeeded)
            {
                CopyFindData(wfindData, fileInfo);   // copy to destination.
                return 0;
            }

            // -1 covers both the end of the listing and real errors; ErrorNumber is not set.
            return -1;
        }

        public static int EndTraverse(System.IntPtr handle)
        {
            bool succeeded = WinApi.FindClose(handle);

            if (!succeeded) { return -1; }

            return 0;
        }
        #endregion
    }
}
