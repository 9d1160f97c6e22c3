/*
 * Defines one exception type per transport error. All of them derive directly from Exception, so
 * they are told apart by their HResult and not by a common base class. Each type has two
 * constructors: the parameterless one takes its Message from GetErrorMessage for a chosen Win32 or
 * runtime code, and the other copies the Message of the exception it wraps and keeps that
 * exception as InnerException. Both constructors set HResult with MAKE_HRESULT from
 * SEVERITY_ERROR, a facility and the type's ErrorCodes value, which is distinct for each type.
 * ToTransportException uses the wrapping constructors.
 */
using System;

namespace WDTransport.Extensions
{
    /// <summary>
    /// Produced for Win32 ERROR_DEV_NOT_EXIST and ERROR_BAD_NETPATH. HResult is MAKE_HRESULT(1,
    /// 512, 1) = 0x82000001.
    /// </summary>
    public class DeviceNotFoundException : Exception
    {
        /// <summary>
        /// GetErrorMessage runs before the base constructor, so the message is fixed at
        /// construction and is empty if the lookup fails.
        /// </summary>
        public DeviceNotFoundException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.ERROR_DEV_NOT_EXIST))
        {
            // Assigned after the base constructor, so it replaces the HResult that Exception set.
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.DeviceNotFound);
        }

        /// <summary>
        /// A null e throws NullReferenceException while e.Message is read, before the base
        /// constructor runs; the same holds for every wrapping constructor in this file.
        /// </summary>
        public DeviceNotFoundException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.DeviceNotFound);
        }
    }

    /// <summary>
    /// Produced for Win32 file-not-found and path-not-found, HTTP 404 and COR_E_FILELOAD. HResult
    /// is 0x82000002.
    /// </summary>
    public class NotFoundException : Exception
    {
        public NotFoundException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.ERROR_PATH_NOT_FOUND))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.NotFound);
        }

        public NotFoundException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.NotFound);
        }
    }

    /// <summary>
    /// Produced for HTTP 507, both Win32 disk-full codes and COR_E_INSUFFICIENTMEMORY. HResult is
    /// 0x82000003.
    /// </summary>
    public class DeviceFullException : Exception
    {
        /// <summary>
        /// The default message comes from ERROR_DISK_FULL, one of the Win32 errors FromWin32Error
        /// maps to this type; the code is DeviceFull.
        /// </summary>
        public DeviceFullException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.ERROR_DISK_FULL))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.DeviceFull);
        }

        public DeviceFullException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.DeviceFull);
        }
    }

    /// <summary>
    /// Produced for HTTP 305 and 502, WebException name-resolution, connect, pipeline and
    /// secure-channel failures, and four WinHTTP connection codes. ErrorCodes.NoConnection gives
    /// HResult 0x82000004.
    /// </summary>
    public class ConnectionException : Exception
    {
        public ConnectionException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.ERROR_WINHTTP_CONNECTION_ERROR))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.NoConnection);
        }

        public ConnectionException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.NoConnection);
        }
    }

    /// <summary>
    /// Only Win32 ERROR_ACCESS_DENIED maps here, since HTTP 403 becomes ForbiddenException instead.
    /// HResult is 0x82000005.
    /// </summary>
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.ERROR_ACCESS_DENIED))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.AccessDenied);
        }

        public AccessDeniedException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.AccessDenied);
        }
    }

    /// <summary>
    /// Produced for HTTP 401, ERROR_LOGIN_WKSTA_RESTRICTION and ERROR_WINHTTP_LOGIN_FAILURE.
    /// ErrorCodes.InvalidUser is 16, so HResult is 0x82000010.
    /// </summary>
    public class InvalidUserException : Exception
    {
        public InvalidUserException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.ERROR_WINHTTP_LOGIN_FAILURE))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.InvalidUser);
        }

        public InvalidUserException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.InvalidUser);
        }
    }


    /// <summary>
    /// None of the mappings in TransportExceptionExtension produce this type. Its default message
    /// is the ERROR_PATH_NOT_FOUND text, the same as NotFoundException, so only HResult 0x82000011
    /// tells the two apart.
    /// </summary>
    public class ShareDeletedException : Exception
    {
        public ShareDeletedException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.ERROR_PATH_NOT_FOUND))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.ShareDeleted);
        }
          
        public ShareDeletedException(Exception e)
             : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint)TransportExceptionExtension.ErrorCodes.ShareDeleted);
        }
    }

    /// <summary>
    /// Also not produced by the mappings and also given the path-not-found message by default.
    /// ErrorCodes.RootFolderDeleted is 18, so HResult is 0x82000012.
    /// </summary>
    public class RootFolderDeletedException : Exception
    {
        public RootFolderDeletedException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.ERROR_PATH_NOT_FOUND))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR,
                TransportExceptionExtension.FACILITY_TRANSPORT,
                (uint)TransportExceptionExtension.ErrorCodes.RootFolderDeleted);
        }

        public RootFolderDeletedException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR,
                TransportExceptionExtension.FACILITY_TRANSPORT,
                (uint)TransportExceptionExtension.ErrorCodes.RootFolderDeleted);
        }
    }

    /// <summary>
    /// Not produced by ToTransportException either. Its default message comes from
    /// ERROR_NO_NETWORK, and HResult is 0x82000006.
    /// </summary>
    public class OfflineException : Exception
    {
        public OfflineException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.ERROR_NO_NETWORK))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR,
                TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.Offline);
        }

        public OfflineException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR,
                TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.Offline);
        }
    }

    /// <summary>
    /// Win32 sharing and lock violations map here. HResult is 0x82000007.
    /// </summary>
    public class FileInUseException : Exception
    {
        public FileInUseException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.ERROR_SHARING_VIOLATION))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.FileInUse);
        }

        public FileInUseException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.FileInUse);
        }
    }

    /// <summary>
    /// Produced for HTTP 416. The runtime code COR_E_ARGUMENTOUTOFRANGE maps to
    /// InvalidArgumentException instead, although it supplies this type's default message through
    /// the runtime branch of GetErrorMessage. HResult is 0x82000008.
    /// </summary>
    public class OutOfRangeException : Exception
    {
        public OutOfRangeException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.COR_E_ARGUMENTOUTOFRANGE))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.OutOfRange);
        }

        public OutOfRangeException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.OutOfRange);
        }
    }

    /// <summary>
    /// Code that imports both System and WDTransport.Extensions must qualify this name to avoid
    /// clashing with System.TimeoutException. Produced for HTTP 408 and 504, WebException timeouts,
    /// ERROR_WINHTTP_TIMEOUT and COR_E_TIMEOUT. HResult is 0x82000009.
    /// </summary>
    public class TimeoutException : Exception
    {
        public TimeoutException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.ERROR_WINHTTP_TIMEOUT))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.Timeout);
        }

        public TimeoutException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.Timeout);
        }
    }

    /// <summary>
    /// Produced for HTTP 400, malformed URIs and COR_E_NOTSUPPORTED. HResult is 0x8200000A, and the
    /// default message comes from the runtime branch of GetErrorMessage.
    /// </summary>
    public class BadRequestException : Exception
    {
        public BadRequestException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.COR_E_NOTSUPPORTED))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.BadRequest);
        }

        public BadRequestException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.BadRequest);
        }
    }

    /// <summary>
    /// Produced for HTTP 405 and COR_E_METHODACCESS. HResult is 0x8200000B.
    /// </summary>
    public class MethodNotAllowedException : Exception
    {
        public MethodNotAllowedException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.COR_E_METHODACCESS))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.MethodNotAllowed);
        }

        public MethodNotAllowedException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.MethodNotAllowed);
        }
    }

    /// <summary>
    /// Produced for HTTP 500 and ERROR_WINHTTP_INTERNAL_ERROR. HResult is 0x8200000C.
    /// </summary>
    public class InternalServerErrorException : Exception
    {
        public InternalServerErrorException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.ERROR_WINHTTP_INTERNAL_ERROR))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.InternalServerError);
        }

        public InternalServerErrorException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.InternalServerError);
        }
    }

    /// <summary>
    /// Produced for HTTP 403 and COR_E_HOSTPROTECTION, the upper end of the runtime range in
    /// GetErrorMessage. HResult is 0x8200000D.
    /// </summary>
    public class ForbiddenException : Exception
    {
        public ForbiddenException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.COR_E_HOSTPROTECTION))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.Forbidden);
        }

        public ForbiddenException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.Forbidden);
        }
    }

    /// <summary>
    /// Produced for ERROR_BAD_ARGUMENTS, COR_E_ARGUMENTOUTOFRANGE and COR_E_FORMAT. HResult is
    /// 0x8200000E.
    /// </summary>
    public class InvalidArgumentException : Exception
    {
        public InvalidArgumentException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.ERROR_BAD_ARGUMENTS))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.InvalidArgument);
        }

        public InvalidArgumentException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.InvalidArgument);
        }
    }


    /// <summary>
    /// Only ERROR_JOURNAL_ENTRY_DELETED maps here. ErrorCodes.JournalEntryDeleted is 15, so HResult
    /// is 0x8200000F.
    /// </summary>
    public class JournalEntryNotFoundException : Exception
    {
        public JournalEntryNotFoundException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.ERROR_JOURNAL_ENTRY_DELETED))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.JournalEntryDeleted);
        }

        public JournalEntryNotFoundException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_TRANSPORT,
                               (uint) TransportExceptionExtension.ErrorCodes.JournalEntryDeleted);
        }
    }
    /// <summary>
    /// Unlike the other types it uses FACILITY_GENERIC (4), so HResult is (1 &lt;&lt; 31) | (4
    /// &lt;&lt; 16) | 19 = 0x80040013, and a test for facility 512 does not match it.
    /// ToTransportException maps ERROR_FILE_TOO_LARGE here.
    /// </summary>
    public class MaximumFileSizeExceededException : Exception
    {
        public MaximumFileSizeExceededException()
            : base(TransportExceptionExtension.GetErrorMessage(TransportExceptionExtension.ERROR_FILE_TOO_LARGE))
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_GENERIC,
                               (uint)TransportExceptionExtension.ErrorCodes.MaximumFileSizeExceeded);
        }

        public MaximumFileSizeExceededException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(TransportExceptionExtension.SEVERITY_ERROR, TransportExceptionExtension.FACILITY_GENERIC,
                               (uint)TransportExceptionExtension.ErrorCodes.MaximumFileSizeExceeded);
        }
    }
}
