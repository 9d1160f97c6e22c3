/*
 * Turns exceptions from web requests, sockets, URI parsing and HRESULT-carrying Win32 or runtime
 * errors into the transport exception types, each of which wraps the original as its inner
 * exception. ToTransportException first picks one exception from the inner chain. It then
 * dispatches by type to FromWebStatus, FromSocketException or FromHttpStatus, or else by the
 * facility of the HRESULT to FromWin32Error, FromURTError or FromHttpStatus. Each mapper returns
 * the exception it was given when no case matches, so a non-null input never yields null. The
 * constants, MAKE_HRESULT and GetErrorMessage also supply the HResult values and default messages
 * of the transport exception types.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace WDTransport.Extensions
{
    public static class TransportExceptionExtension
    {
         #region define status code

        /// <summary>
        /// Status codes that MAKE_HRESULT puts in the low word of a transport HRESULT; each
        /// transport exception type uses a different one, so the HResult alone identifies the type.
        /// </summary>
        public enum ErrorCodes : uint
        {
            DeviceNotFound = 1,
            NotFound = 2,
            DeviceFull = 3,
            NoConnection = 4,
            AccessDenied = 5,
            Offline = 6,
            FileInUse = 7,
            OutOfRange = 8,
            Timeout = 9,
            BadRequest = 10,
            MethodNotAllowed = 11,
            InternalServerError = 12,
            Forbidden = 13,
            InvalidArgument = 14,
            JournalEntryDeleted = 15,
            InvalidUser = 16,
            ShareDeleted = 17,
            RootFolderDeleted = 18,
            MaximumFileSizeExceeded = 19
        };

        // severity code
        public const int SEVERITY_SUCCESS = 0;
        public const int SEVERITY_ERROR = 1;

        // facility code
        public const int FACILITY_GENERIC = 4;
        /// <summary>
        /// The values 7, 19 and 25 are compared in ToTransportException with bits 16 to 28 of an
        /// exception's HRESULT.
        /// </summary>
        public const int FACILITY_WIN32 = 7;
        public const int FACILITY_HTTP = 25;
        public const int FACILITY_URT = 19;
        /// <summary>
        /// Facility of the HRESULTs set by the transport exceptions. It matches none of the three
        /// facilities that ToTransportException dispatches on, so an already converted exception
        /// passes through that switch unchanged. For example, MAKE_HRESULT(1, 512, 2) gives
        /// 0x80000000 | 0x02000000 | 2 = 0x82000002, a negative int.
        /// </summary>
        public const int FACILITY_TRANSPORT = 512;

        //macro to build HRESULT from facility, severity and status code
        // copied from winerror.h
        public static int MAKE_HRESULT(uint sev, uint fac, uint code)
        { return (int)((sev << 31) | (fac << 16) | code); }

        //
        // Win32 Error code base values.
        //
        public const int ERROR_FILE_NOT_FOUND = 2;

        /// <summary>
        /// Like ERROR_FILE_NOT_FOUND, this maps to NotFoundException in FromWin32Error. It also
        /// supplies the default message of NotFoundException, ShareDeletedException and
        /// RootFolderDeletedException.
        /// </summary>
        public const int ERROR_PATH_NOT_FOUND = 3;

        public const int ERROR_ACCESS_DENIED = 5;

        public const int ERROR_INVALID_HANDLE = 6;

        public const int ERROR_SHARING_VIOLATION = 32;

        public const int ERROR_LOCK_VIOLATION = 33;

        public const int ERROR_HANDLE_DISK_FULL = 39;

        public const int ERROR_BAD_NETPATH = 53;

        public const int ERROR_DEV_NOT_EXIST = 55;

        public const int ERROR_DISK_FULL = 112;

        public const int ERROR_BAD_ARGUMENTS = 160;

        public const int ERROR_BAD_PATHNAME = 161;

        public const int ERROR_ALREADY_EXISTS = 183;

        public const int ERROR_FILE_TOO_LARGE = 223;

        public const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;

        public const int ERROR_REMOTE_SESSION_LIMIT_EXCEEDED = 1220;

        public const int ERROR_NO_NETWORK = 1222;

        public const int ERROR_CONNECTION_REFUSED = 1225;

        public const int ERROR_LOGIN_WKSTA_RESTRICTION = 1240;

        public const int ERROR_JOURNAL_ENTRY_DELETED = 1181;

        public const int ERROR_WINHTTP_TIMEOUT = 12002;

        public const int ERROR_WINHTTP_INTERNAL_ERROR = 12004;

        public const int ERROR_WINHTTP_INVALID_URL = 12005;

        public const int ERROR_WINHTTP_UNRECOGNIZED_SCHEME = 12006;

        public const int ERROR_WINHTTP_NAME_NOT_RESOLVED = 12007;

        public const int ERROR_WINHTTP_LOGIN_FAILURE = 12015;

        public const int ERROR_WINHTTP_CANNOT_CONNECT = 12029;

        public const int ERROR_WINHTTP_CONNECTION_ERROR = 12030;

        //
        // .NET Exception Error Code Base Values
        //
        public const int COR_E_ARGUMENTOUTOFRANGE = 0x1502;

        public const int COR_E_TIMEOUT = 0x1505;

        public const int COR_E_INVALIDOPERATION = 0x1509;

        public const int COR_E_METHODACCESS = 0x1510;

        public const int COR_E_NOTSUPPORTED = 0x1515;

        public const int COR_E_FORMAT = 0x1537;

        public const int COR_E_INSUFFICIENTMEMORY = 0x153D;

        public const int COR_E_FILELOAD = 0x1621;

        /// <summary>
        /// Upper end of the span 0x1502 to 0x1640 that GetErrorMessage treats as runtime codes; a
        /// new COR_E constant outside that span would be looked up as a Win32 error instead.
        /// </summary>
        public const int COR_E_HOSTPROTECTION = 0x1640;

        #endregion

        /// <summary>
        /// Converts SocketException to appropriate TransportExceptions.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        static Exception FromSocketException(this SocketException e)
        {
            // Returns the socket exception as it is, so socket errors reach the caller with their
            // own type rather than a transport type.
            return e;
        }

        /// <summary>
        /// Maps an HTTP status to a transport exception that wraps e; any status not listed, other
        /// than 507, returns e itself. The status comes either from a real response or from a
        /// facility-25 HRESULT, for example 0x80190194, whose low word 0x194 = 404 gives a
        /// NotFoundException.
        /// </summary>
        private static Exception FromHttpStatus(this Exception e, HttpStatusCode statusCode)
        {
            switch (statusCode)
            {
                case HttpStatusCode.Unauthorized:
                    return new InvalidUserException(e);
                case HttpStatusCode.NotFound : 
                    return new NotFoundException(e);
                case HttpStatusCode.RequestedRangeNotSatisfiable:
                    return new OutOfRangeException(e);
                case HttpStatusCode.RequestTimeout:
                case HttpStatusCode.GatewayTimeout:
                    // This name binds to the TimeoutException class in WDTransport.Extensions
                    // rather than System.TimeoutException, because a type in the enclosing
                    // namespace takes precedence over one imported by a using directive.
                    return new TimeoutException(e);
                case HttpStatusCode.UseProxy:
                case HttpStatusCode.BadGateway:
                    return new ConnectionException(e);
                case HttpStatusCode.BadRequest:
                    return new BadRequestException(e);
                case HttpStatusCode.Forbidden:
                    return new ForbiddenException(e);
                case HttpStatusCode.InternalServerError:
                    return new InternalServerErrorException(e);
                case HttpStatusCode.MethodNotAllowed:
                    return new MethodNotAllowedException(e);
                default:
                    if ((HttpStatusCode)507 == statusCode) // 507 status = insufficient storage
                    {
                        return new DeviceFullException(e);
                    }

                    return e;
            }
        }

        /// <summary>
        /// Converts WebException to appropriate TransportExceptions.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static Exception FromWebStatus(this WebException e)
        {
            // This should be only for 4xx and 5xx http error code responses
            //
            var response = e.Response as HttpWebResponse;

            // Only an HttpWebResponse carries a status code. The WebException, not the response,
            // becomes the inner exception of the mapped type.
            if (response != null)
            {
                return FromHttpStatus(e, response.StatusCode);
            }

            // Without an HTTP response, the WebException status decides: name resolution, connect,
            // pipeline and secure channel failures become connection errors, and any other status
            // returns e.
            switch (e.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.PipelineFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return new ConnectionException(e);
                case WebExceptionStatus.Timeout:
                    return new TimeoutException(e);
                default:
                    return e;
            }
        }

        /// <summary>
        /// Converts Win32 errors to TransportExceptions.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="sCode"></param>
        /// <returns></returns>
        static Exception FromWin32Error(this Exception e, int sCode)
        {
            // sCode is the low 16 bits of a facility-7 HRESULT, that is the Win32 error number.
            // For example, 0x80070020 gives 32, ERROR_SHARING_VIOLATION, and so a
            // FileInUseException.
            switch (sCode)
            {
                case ERROR_FILE_NOT_FOUND:
                case ERROR_PATH_NOT_FOUND:
                    return new NotFoundException(e);
                case ERROR_ACCESS_DENIED:
                    return new AccessDeniedException(e);
                case ERROR_LOGIN_WKSTA_RESTRICTION:
                    return new InvalidUserException(e);
                case ERROR_SHARING_VIOLATION:
                case ERROR_LOCK_VIOLATION:
                    return new FileInUseException(e);
                case ERROR_BAD_ARGUMENTS:
                    return new InvalidArgumentException(e);
                case ERROR_FILE_TOO_LARGE:
                    return new MaximumFileSizeExceededException(e);
                case ERROR_HANDLE_DISK_FULL :
                case ERROR_DISK_FULL:
                    return new DeviceFullException(e);
                case ERROR_DEV_NOT_EXIST:
                case ERROR_BAD_NETPATH:
                    return new DeviceNotFoundException(e);
                case ERROR_WINHTTP_TIMEOUT:
                    return new TimeoutException(e);
                case ERROR_WINHTTP_NAME_NOT_RESOLVED:
                case ERROR_WINHTTP_CANNOT_CONNECT:
                case ERROR_WINHTTP_CONNECTION_ERROR:
                case ERROR_WINHTTP_UNRECOGNIZED_SCHEME:
                    return new ConnectionException(e);
                case ERROR_WINHTTP_INTERNAL_ERROR:
                    return new InternalServerErrorException(e);
                // A WinHTTP login failure and a workstation logon restriction both end as
                // InvalidUserException.
                case ERROR_WINHTTP_LOGIN_FAILURE:
                    return new InvalidUserException(e);
                case ERROR_JOURNAL_ENTRY_DELETED:
                    return new JournalEntryNotFoundException(e);
                default:
                    return e;
            }
        }

        /// <summary>
        /// Convert URT errors to transport errors.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="sCode"></param>
        /// <returns></returns>
        static Exception FromURTError(this Exception e, int sCode)
        {
            // sCode is the low word of a facility-19 HRESULT and is compared with the COR_E
            // constants. For example, 0x80131537 gives 0x1537, COR_E_FORMAT, and so an
            // InvalidArgumentException.
            switch (sCode)
            {
                case TransportExceptionExtension.COR_E_TIMEOUT:
                    return new TimeoutException(e);
                case TransportExceptionExtension.COR_E_HOSTPROTECTION:
                    return new ForbiddenException(e);
                case TransportExceptionExtension.COR_E_NOTSUPPORTED :
                    return new BadRequestException(e);
                case TransportExceptionExtension.COR_E_METHODACCESS:
                    return new MethodNotAllowedException(e);
                case TransportExceptionExtension.COR_E_FILELOAD:
                    return new NotFoundException(e);
                case TransportExceptionExtension.COR_E_ARGUMENTOUTOFRANGE:
                case TransportExceptionExtension.COR_E_FORMAT:
                    return new InvalidArgumentException(e);
                case TransportExceptionExtension.COR_E_INSUFFICIENTMEMORY:
                    return new DeviceFullException(e);
                // Listed only so it shares the default branch, so an invalid-operation code
                // returns e unchanged.
                case TransportExceptionExtension.COR_E_INVALIDOPERATION:
                default:
                    return e;
            }
        }

        /// <summary>
        /// Converts exceptions of protocol libraries to appropriate TransportExceptions.
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static Exception ToTransportException(this Exception ex)
        {
            // Mapping starts from the innermost exception, because wrappers hide the protocol
            // error that caused them; a WebException on the way is mapped itself, because its
            // status tells more than the socket error inside it.
            Exception innerException = ex;
            var inner = ex.InnerException;

            // The test is on the current exception, so a WebException is never descended into.
            // Trace for IOException wrapping WebException wrapping SocketException: the loop moves
            // to the WebException, then stops, and FromWebStatus handles it.
            while (inner != null && !(innerException is WebException))
            {
                innerException = inner;
                inner = innerException.InnerException;
            }

            if (innerException is WebException)
            {
                return ((WebException)innerException).FromWebStatus();
            }
            // Reached for a socket exception at the bottom of the chain or one passed in directly.
            if (innerException is SocketException)
            {
                return ((SocketException)innerException).FromSocketException();
            }
            if (innerException.InnerException != null && innerException.InnerException is SocketException)
            {
                return ((SocketException) innerException.InnerException).FromSocketException();
            }
            // A malformed URI is handled as HTTP 400, which gives a BadRequestException.
            if (innerException is UriFormatException)
            {
                return innerException.FromHttpStatus(HttpStatusCode.BadRequest);
            }

            // From here the choice rests on the HRESULT of the selected exception alone.
            int hr = Marshal.GetHRForException(innerException);

            // Bits 16 to 28 hold the facility and the low 16 bits the code. Right shift of an int
            // keeps the sign bit, which the 0x1fff mask removes. Example: 0x80070005 gives
            // facility 7 and code 5, which FromWin32Error turns into AccessDeniedException.
            int fac = (hr >> 16) & 0x1fff;
            int sCode = hr & 0xffff;
           
            switch (fac)
            {
                case FACILITY_WIN32:
                    return innerException.FromWin32Error(sCode);
                case FACILITY_URT:
                    return innerException.FromURTError(sCode);
                case FACILITY_HTTP:
                    return innerException.FromHttpStatus((HttpStatusCode)sCode);
            }

            // Other facilities, including 512 and the FACILITY_GENERIC used by
            // MaximumFileSizeExceededException, return the selected exception, which is the
            // innermost one and not necessarily ex.
            return innerException;
        }


        /// <summary>
        /// Gets the error message.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <returns></returns>
        public static string GetErrorMessage(int errorCode)
        {
            try
            {
                // A Win32 error number gets its text from Win32Exception. A runtime code (COR_E_)
                // is the low word of an HRESULT of FACILITY_URT; GetExceptionForHR can return null
                // or throw for it, and the catch turns either case into an empty message.
                if (errorCode < COR_E_ARGUMENTOUTOFRANGE || errorCode > COR_E_HOSTPROTECTION)
                {
                    // Win32Exception(int) takes its Message from the system text for that error
                    // number.
                    return new Win32Exception(errorCode).Message;
                }
                // Example: COR_E_TIMEOUT 0x1505 becomes MAKE_HRESULT(1, 19, 0x1505) = 0x80131505,
                // and the message is that of the runtime exception created for this HRESULT.
                Exception e = Marshal.GetExceptionForHR(MAKE_HRESULT(SEVERITY_ERROR, FACILITY_URT, (uint)errorCode));
                return e.Message;
            }
            catch
            {
                // The parameterless transport constructors then receive an empty message.
                return String.Empty;
            }
        }

       
        }
    }
