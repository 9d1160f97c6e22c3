using WDTransport.Functions;

namespace WDTransport.Extensions
{
    public static class ChangeReasonsExtension
    {
        /// <summary>
        /// Detrmines whether the specified reasons includes basic info changes or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes basic info changes otherwise; false.</returns>
        public static bool BasicInfoChange(this ChangeReasons reason)
        {
            // Each test is a bitwise AND, so it is true whenever this flag is set, whatever other
            // flags come with it; a value of zero gives false for every test.
            return (reason & ChangeReasons.BasicInfoChange) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includesclose or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes close otherwise; false.</returns>
        public static bool Close(this ChangeReasons reason)
        {
            // True whenever the Close flag is set, even when it is combined with other change
            // reasons.
            return (reason & ChangeReasons.Close) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includes compression change or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes compression change otherwise; false.</returns>
        public static bool CompressionChange(this ChangeReasons reason)
        {
            // A value that carries several reasons can answer true here and in other tests at the
            // same time.
            return (reason & ChangeReasons.CompressionChange) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includes data extend or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes data extend otherwise; false.</returns>
        public static bool DataExtend(this ChangeReasons reason)
        {
            // The flag is tested alone, so any other reasons in the value are ignored.
            return (reason & ChangeReasons.DataExtend) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includes data overwrite or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes data overwrite otherwise; false.</returns>
        public static bool DataOverwrite(this ChangeReasons reason)
        {
            // True whenever the DataOverwrite flag is present, alone or with others.
            return (reason & ChangeReasons.DataOverwrite) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includes data truncation or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes data truncation otherwise; false.</returns>
        public static bool DataTruncation(this ChangeReasons reason)
        {
            // True whenever the DataTruncation flag is present, alone or with others.
            return (reason & ChangeReasons.DataTruncation) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includes extended attributes change.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes extended attributes change; otherwise, false.</returns>
        public static bool ExtendedAttributesChange(this ChangeReasons reason)
        {
            // True whenever the ExtendedAttributesChange flag is present, alone or with others.
            return (reason & ChangeReasons.ExtendedAttributesChange) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons include data encryption change or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes data encryption change otherwise; false.</returns>
        public static bool EncryptionChange(this ChangeReasons reason)
        {
            // True whenever the EncryptionChange flag is present, alone or with others.
            return (reason & ChangeReasons.EncryptionChange) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includes file create or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes file create otherwise; false.</returns>
        public static bool FileCreate(this ChangeReasons reason)
        {
            // True whenever the FileCreate flag is present, alone or with others.
            return (reason & ChangeReasons.FileCreate) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includes file delete or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes file delete otherwise; false.</returns>
        public static bool FileDelete(this ChangeReasons reason)
        {
            // True whenever the FileDelete flag is present, alone or with others.
            return (reason & ChangeReasons.FileDelete) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includes hard link change or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes hard link change otherwise; false.</returns>
        public static bool HardLinkChange(this ChangeReasons reason)
        {
            // True whenever the HardLinkChange flag is present, alone or with others.
            return (reason & ChangeReasons.HardLinkChange) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includes indexable change or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes indexable change otherwise; false.</returns>
        public static bool IndexableChange(this ChangeReasons reason)
        {
            // True whenever the IndexableChange flag is present, alone or with others.
            return (reason & ChangeReasons.IndexableChange) != 0;
        }

        /// <summary>
        /// Detrmines whether specified reasons includes named data extend or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes named data extend otherwise; false.</returns>
        public static bool NamedDataExtend(this ChangeReasons reason)
        {
            // True whenever the NamedDataExtend flag is present, alone or with others.
            return (reason & ChangeReasons.NamedDataExtend) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includes named data overwrite or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes named data overwrite otherwise; false.</returns>
        public static bool NamedDataOverwrite(this ChangeReasons reason)
        {
            // True whenever the NamedDataOverwrite flag is present, alone or with others.
            return (reason & ChangeReasons.NamedDataOverwrite) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasonsincludes named data truncat or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes named data truncat otherwise; false.</returns>
        public static bool NamedDataTruncation(this ChangeReasons reason)
        {
            // True whenever the NamedDataTruncation flag is present, alone or with others.
            return (reason & ChangeReasons.NamedDataTruncation) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includes object ID change or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes object ID change otherwise; false.</returns>
        public static bool ObjectIdChange(this ChangeReasons reason)
        {
            // True whenever the ObjectIdChange flag is present, alone or with others.
            return (reason & ChangeReasons.ObjectIdChange) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includes renamed new name or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes renamed new name otherwsie; false.</returns>
        public static bool RenameNewName(this ChangeReasons reason)
        {
            // A rename sets either this flag or RenameOldName, so callers test both to follow a
            // rename.
            return (reason & ChangeReasons.RenameNewName) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includes renamed old name or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes rename old name otherwise; false</returns>
        public static bool RenameOldName(this ChangeReasons reason)
        {
            // True whenever the RenameOldName flag is present, alone or with others.
            return (reason & ChangeReasons.RenameOldName) != 0;
        }

        /// <summary>
        /// Detrmines whether specified reasons include reparse point change or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        public static bool ReparsePointChange(this ChangeReasons reason)
        {
            // True whenever the ReparsePointChange flag is present, alone or with others.
            return (reason & ChangeReasons.ReparsePointChange) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includes security change or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes security change otherwise; false.</returns>
        public static bool SecurityChange(this ChangeReasons reason)
        {
            // True whenever the SecurityChange flag is present, alone or with others.
            return (reason & ChangeReasons.SecurityChange) != 0;
        }

        /// <summary>
        /// Detrmines whether the specified reasons includes stream change or not.
        /// </summary>
        /// <param name="reason">The reasons.</param>
        /// <returns>true if the specified reasons includes stream change otherwise; false.</returns>
        public static bool StreamChange(this ChangeReasons reason)
        {
            // True whenever the StreamChange flag is present, alone or with others.
            return (reason & ChangeReasons.StreamChange) != 0;
        }
    }
}
