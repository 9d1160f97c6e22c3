namespace ManifestDedupEngineDotNet
{
    #region Using Directives

    using System;
    using System.Runtime.InteropServices;

    #endregion

    // The C-runtime style calls the native engine makes for all its file access, as Win32FileIO
    // writes them: -1 on failure (then errno tells why), paths in UTF-16, folders ending with '\'.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint GetErrorNoDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int StatDelegate([MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr buffer);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int OpenDelegate([MarshalAs(UnmanagedType.LPWStr)] string filename, int oflag);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int OpenMDelegate([MarshalAs(UnmanagedType.LPWStr)] string filename, int oflag, int pmode);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int ChModDelegate([MarshalAs(UnmanagedType.LPWStr)] string filename, int pmode);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int ReadDelegate(int handle, IntPtr buffer, uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int WriteDelegate(int handle, IntPtr buffer, uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate long LSeekDelegate(int handle, long offset, int origin);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate long TellDelegate(int handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int CloseDelegate(int handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int TruncateDelegate(int handle, int size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MkDirDelegate([MarshalAs(UnmanagedType.LPWStr)] string dirname);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr InTraverseDelegate([MarshalAs(UnmanagedType.LPWStr)] string fileSpec, IntPtr fileInfo);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate long TraverseDelegate(IntPtr handle, IntPtr fileInfo);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int EndTraverseDelegate(IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int RemoveDelegate([MarshalAs(UnmanagedType.LPWStr)] string path);

    /// <summary>
    /// The file access the native engine is given, as function pointers; the native engine
    /// (stubs/bckprstc) has the same struct. The sets are kept in static fields (as
    /// WDTransportFileIO.FileIO), so the delegates live as long as the process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class FileIO
    {
        public GetErrorNoDelegate errno;
        public StatDelegate stat;
        public OpenDelegate open;
        public OpenMDelegate openm;
        public ChModDelegate chmod;
        public ReadDelegate read;
        public WriteDelegate write;
        public LSeekDelegate lseek;
        public TellDelegate tell;
        public CloseDelegate close;
        public TruncateDelegate truncate;
        public MkDirDelegate mkdir;
        public InTraverseDelegate intraverse;
        public TraverseDelegate traverse;
        public EndTraverseDelegate endtraverse;

        /// <summary>
        /// Removes a file, or a folder with all it holds.
        /// </summary>
        public RemoveDelegate remove;
    }
}
