using System;

namespace WDTransport.Functions
{
    /// <summary>
    /// The values of System.IO.FileAttributes, so local attributes cast straight across.
    /// </summary>
    [Flags]
    public enum ItemAttributes
    {
        Hidden = 0x2,
        System = 0x4,
        Normal = 0x80,
        Temporary = 0x100,
        ReparsePoint = 0x400,
    }

    /// <summary>
    /// The reasons of a change journal entry, with the values of the NTFS USN_REASON flags.
    /// </summary>
    [Flags]
    public enum ChangeReasons : uint
    {
        DataOverwrite = 0x1,
        DataExtend = 0x2,
        DataTruncation = 0x4,
        NamedDataOverwrite = 0x10,
        NamedDataExtend = 0x20,
        NamedDataTruncation = 0x40,
        FileCreate = 0x100,
        FileDelete = 0x200,
        ExtendedAttributesChange = 0x400,
        SecurityChange = 0x800,
        RenameOldName = 0x1000,
        RenameNewName = 0x2000,
        IndexableChange = 0x4000,
        BasicInfoChange = 0x8000,
        HardLinkChange = 0x10000,
        CompressionChange = 0x20000,
        EncryptionChange = 0x40000,
        ObjectIdChange = 0x80000,
        ReparsePointChange = 0x100000,
        StreamChange = 0x200000,
        Close = 0x80000000,
    }

    /// <summary>
    /// Which items a listing gives; File and Folder are other names of Files and Directories.
    /// </summary>
    [Flags]
    public enum FilterBy
    {
        Files = 1,
        Directories = 2,
        FilesAndDirectories = Files | Directories,
        File = Files,
        Folder = Directories,
    }

    public delegate void CopyProgressDelegate<T1, T2>(T1 copied, T2 total);

    public delegate void FileCopyProgressDelegate<T1, T2, T3>(T1 item, T2 copied, T3 total);

    public delegate void ChangeNotificationHandler(IItem item, ChangeReasons reasons);

    public class ItemEventArgs : EventArgs
    {
    }

    public class ItemExtendedEventArgs : ItemEventArgs
    {
    }

    public class JournalErrorEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A time as whole seconds since 1970-01-01 UTC; it reads back as a UTC DateTime.
    /// </summary>
    public struct PosixDateTime
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public PosixDateTime(uint seconds)
        {
            PosixTime = seconds;
        }

        /// <summary>
        /// A local time is turned to UTC first; any other is taken as UTC.
        /// </summary>
        public PosixDateTime(DateTime time)
        {
            if (time.Kind == DateTimeKind.Local)
            {
                time = time.ToUniversalTime();
            }
            PosixTime = (uint)(time - Epoch).TotalSeconds;
        }

        public uint PosixTime { get; private set; }

        public static implicit operator DateTime(PosixDateTime time)
        {
            return Epoch.AddSeconds(time.PosixTime);
        }

        public static implicit operator uint(PosixDateTime time)
        {
            return time.PosixTime;
        }

        public static explicit operator PosixDateTime(DateTime time)
        {
            return new PosixDateTime(time);
        }
    }
}
