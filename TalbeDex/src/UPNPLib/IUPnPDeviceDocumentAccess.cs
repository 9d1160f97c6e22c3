/*
 * Declares a COM interop interface, matched by its GUID, whose one method returns a document URL.
 */
using System;
using System.Runtime.InteropServices;

namespace UPNPLib
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    [Guid("E7772804-3287-418E-9072-CF2B47238981")]
    public interface IUPnPDeviceDocumentAccess
    {
        /// <summary>
        /// The returned COM BSTR is converted to a managed string.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetDocumentURL();
    }
}
