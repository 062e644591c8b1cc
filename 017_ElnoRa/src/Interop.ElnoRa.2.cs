namespace ElnoRa
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Declared InterfaceIsIUnknown, so calls bind through the vtable; member order here must match
    /// the native interface or calls land on the wrong slot.
    /// </summary>
    [ComImport, Guid("490DC742-E022-4FCA-9BDD-AB8D82FCB3A9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FOleAutomation)]
    public interface IPhone
    {
        /// <summary>
        /// Failures come back as this int result rather than an exception, because PreserveSig is
        /// implied by the int return; callers must check it.
        /// </summary>
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int StartPhoneCall([In, MarshalAs(UnmanagedType.BStr)] string phoneNumber, [In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int phoneCallId);
    }

    [ComImport, Guid("5899C781-7813-4641-8CAA-80FF5BCDCD1B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FOleAutomation)]
    public interface IPicker
    {
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int HidePicker([In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int ControlId);
        /// <summary>
        /// rect is passed by reference to avoid copying the struct, but [In] means changes made on
        /// the far side are not copied back.
        /// </summary>
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int ShowPicker([In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int ControlId, [In] ref CMP_DISPLAY_RECT rect, [In] int selectedIndex, [In, MarshalAs(UnmanagedType.BStr)] string bstrList, [In, MarshalAs(UnmanagedType.BStr)] string bstrTitle);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetPickerState([In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int ControlId, out short pickerState);
    }

    /// <summary>
    /// Methods returning bool or the state enum get no result code, so a failing call surfaces as a
    /// COMException instead.
    /// </summary>
    [ComImport, Guid("78014CEF-5775-4B77-8E03-0352BA8D2F35"), TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FOleAutomation), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISession
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        bool IsSessionActive();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        CMP_SESSION_STATE GetSessionState();
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int OpenSession();
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int CloseSession();
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int SetSessionOptionBool([In] CMP_SESSION_OPTION option, [In] bool value);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetSessionOptionBool([In] CMP_SESSION_OPTION option, out bool value);
        /// <summary>
        /// The BStr is owned by the marshaler after return; ErrorText is unspecified when the
        /// result signals failure.
        /// </summary>
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetErrorText([In] CMP_ERROR_ID ErrorId, [MarshalAs(UnmanagedType.BStr)] out string ErrorText);
        /// <summary>
        /// processId is unsigned to match the native DWORD; pass the value from Process.Id without
        /// sign reinterpretation issues, as ids are non-negative.
        /// </summary>
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int RegisterCMPProcess([In] uint processId);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int UnregisterCMPProcess([In] uint processId);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int DetectCMPProcess([In] uint processId, out bool detectFlag);
    }
}
