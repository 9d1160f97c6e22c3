/*
 * Writes an exception to the console, then walks it and its inner exceptions looking for a full
 * disk. On the first match it records ERROR_TARGET_FULL and cancels the job. Finally it has Engine
 * recheck the static backup plan's target.
 */
namespace ManifestDedupEngineDotNet
{
    #region Using Directives

    using System;
    using System.Runtime.InteropServices;

    using WDTransport;
    using WDTransport.Extensions;
    using WDTransport.Functions;

    #endregion

    internal class ExceptionHandler
    {
        #region Static Methods

        internal static void Handle(Exception exception)
        {
            Console.WriteLine(exception);
            CheckForDiskFull(exception);
            Engine.CheckIfTargetMissing();
        }

        private static void CheckForDiskFull(Exception exception)
        {
            while (exception != null)
            {
                int hResult = Marshal.GetHRForException(exception);

                // Masking keeps the low 16 bits, so an HRESULT of 0x80070070 gives 0x70.
                int win32Error = hResult & 0xFFFF;

                // ERROR_DISK_FULL must be translated properly.
                if (win32Error == ErrNo.ENOSPC || exception is DeviceFullException)
                {
                    BackupRestoreStatus.Error(BackupRestoreStatus.ErrorCode.ERROR_TARGET_FULL, exception.Message);
                    BackupRestoreStatus.CancelJob = true;

                    return;
                }

                exception = exception.InnerException;
            }
        }

        #endregion
    }
}
