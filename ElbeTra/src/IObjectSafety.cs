namespace ElbeTra
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// ActiveX "safe for scripting" interface: tells a browser host whether the control
    /// may be driven by untrusted scripts and fed untrusted data.
    /// </summary>
    [ComVisible(true)]
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as the int result, so a failure code reaches the host
        /// instead of becoming an exception.
        /// </summary>
        [PreserveSig]
        int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions);

        [PreserveSig]
        int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions);
    }
}
