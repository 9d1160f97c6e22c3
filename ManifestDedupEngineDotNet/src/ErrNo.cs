/*
 * Named numeric error codes; ExceptionHandler compares ENOSPC with the low 16 bits of an
 * exception's HRESULT.
 */
namespace ManifestDedupEngineDotNet
{
    public class ErrNo
    {
        #region Public Constants

        public const uint NOERROR = 0x0;

        public const uint ENOENT = 0x2;
        public const uint EBADF = 0x9;
        public const uint EEXIST = 0x11;
        public const uint EINVAL = 0x16;

        public const uint ENOSPC = 0x70;

        #endregion
    }
}
