/*
 * Declares the COM IObjectSafety interface and its option flags, which IObjectSafetyImpl
 * implements so a host can query which options the object reports.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace welvaRa
{
    [Serializable]
    [ComVisible(true)]
    public enum ObjectSafetyOptions
    {
        /// <summary>
        /// Each flag is a single bit, so options combine with bitwise OR; IObjectSafetyImpl
        /// combines 1 and 2 into 3.
        /// </summary>
        INTERFACESAFE_FOR_UNTRUSTED_CALLER = 1,
        INTERFACESAFE_FOR_UNTRUSTED_DATA = 2,
        INTERFACE_USES_DISPEX = 4,
        INTERFACE_USES_SECURITY_MANAGER = 8
    }

    [ComImport]
    [Guid("AD2B7CC7-3E12-44f7-AAC0-D2BDCDE20149")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {

#pragma warning disable 465
        /// <summary>
        /// PreserveSig hands the HRESULT value back directly instead of turning failure codes into
        /// exceptions.
        /// </summary>
        [PreserveSig]
        long GetInterfaceSafetyOptions(ref Guid iid,
                          out Int32 pdwSupportedOptions,
                          out Int32 pdwEnabledOptions);

        [PreserveSig]
        long SetInterfaceSafetyOptions(ref Guid iid,
                  Int32 dwOptionSetMask,
                  Int32 dwEnabledOptions);
#pragma warning restore 465
    }
}
