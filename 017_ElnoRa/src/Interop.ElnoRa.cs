/*
 * Declares the managed view of a native component's COM interfaces, plus the delegate types used
 * to handle its notifications, so .NET code can call it through runtime-callable wrappers. Each
 * interface is ComImport with a fixed GUID, and each method is marked InternalCall/Runtime, so the
 * runtime supplies the bodies and forwards calls to the native object. Most calls return an int
 * tagged CMPRESULT. Integer IDs tagged CMP_UNIQUE_ID are chosen by the caller when it starts a
 * request and come back in the matching event. The IEventSource Fire methods and the delegates
 * describe the same notifications, sometimes with struct arguments on one side and separate fields
 * on the other.
 */
namespace ElnoRa
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Controls the channel. No method here carries PreserveSig, so a failing native HRESULT
    /// surfaces as an exception, and the int each method returns is a separate CMPRESULT value that
    /// callers still have to check. ComAliasName only records the native type name and does not
    /// change how the value is marshaled.
    /// </summary>
    [Guid("0D79B6D4-B1E7-437D-81C4-8BCD4E7E2083"), ComImport, TypeLibType((short) 0x180), InterfaceType((short) 1)]
    public interface IChannel
    {
        /// <summary>
        /// The bool has no MarshalAs, so the COM interop default for booleans applies to the native
        /// value.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        bool IsChannelOpen();
        /// <summary>
        /// The flags are a plain int, not an enum, so callers combine CMP_CHANNEL_FLAGS values as
        /// integers before passing them.
        /// </summary>
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int OpenChannel([In, ComAliasName("ElnoRa.CMP_CHANNEL_FLAGS")] int channelFlags);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int CloseChannel();
        /// <summary>
        /// Returns the enum directly rather than a CMPRESULT.
        /// ICMPEvents_ChannelStateChangedEventHandler receives the same type when the state
        /// changes.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        CMP_CHANNEL_STATE GetChannelState();
    }

    /// <summary>
    /// Shows, hides and queries the keyboard. ShowKeyboard and GetKeyboardState both use
    /// CMP_KEYBOARD_STATE, so a state read with GetKeyboardState can be passed straight back to
    /// ShowKeyboard.
    /// </summary>
    [Guid("2D00CBE3-A663-4FCA-8392-DE7D62DD1762"), ComImport, TypeLibType((short) 0x180), InterfaceType((short) 1)]
    public interface IKeyboard
    {
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int HideKeyboard();
        /// <summary>
        /// The state is passed by reference and marked In, so it is meant as input to the native
        /// side.
        /// </summary>
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int ShowKeyboard([In] ref CMP_KEYBOARD_STATE kybdState);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetKeyboardState(out CMP_KEYBOARD_STATE kybdState);
    }

    /// <summary>
    /// These delegates are hidden from COM (ComVisible false) and serve only as managed handler
    /// signatures. Most take the CMPRESULT first, followed by the values the event reports. Keep
    /// parameter order and types as declared, because handlers are invoked with arguments in
    /// exactly this order.
    /// </summary>
    [ComVisible(false)]
    public delegate void ICMPEvents_ButtonPressedEventHandler([In] CMP_BUTTON_ID Button);

    /// <summary>
    /// Reports the outcome of retargeting a button. FireButtonTargetChangedEvent takes the same
    /// three values in the same order.
    /// </summary>
    [ComVisible(false)]
    public delegate void ICMPEvents_ButtonTargetChangedEventHandler([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] CMP_BUTTON_ID Button, [In] CMP_BUTTON_TARGET ButtonTarget);

    /// <summary>
    /// PictureID is the caller-chosen ID that was given to ICamera.TakePicture and later to
    /// RemovePicture.
    /// </summary>
    [ComVisible(false)]
    public delegate void ICMPEvents_CameraPictureRemovedEventHandler([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int PictureID);

    /// <summary>
    /// Unlike most handlers, this one and the session and button-pressed handlers carry no
    /// CMPRESULT.
    /// </summary>
    [ComVisible(false)]
    public delegate void ICMPEvents_ChannelStateChangedEventHandler([In] CMP_CHANNEL_STATE ChnlState);

    /// <summary>
    /// ControlState is a short, matching IControl.GetControlsFlags, which reports control flags as
    /// a short.
    /// </summary>
    [ComVisible(false)]
    public delegate void ICMPEvents_ControlStateChangedEventHandler([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] short ControlState);

    /// <summary>
    /// Receives the display settings as ten separate values with no CMPRESULT.
    /// FireDisplaySettingsChangedEvent instead takes a single CMP_DISPLAY_SETTINGS by reference.
    /// </summary>
    [ComVisible(false)]
    public delegate void ICMPEvents_DisplaySettingsChangedEventHandler([In] short MetricsFlags, [In] int PixelWidth, [In] int PixelHeight, [In] short ColorDepth, [In] int XPixelsPerInch, [In] int YPixelsPerInch, [In] CMP_ORIENTATION_POSITION DeviceOrientation, [In] int WidthMilliInches, [In] int HeightMilliInches, [In] int NormalizedDPI);

    /// <summary>
    /// Reports the same EventId and FilterFlags pair that was passed to IEventFilter.FilterEvent,
    /// preceded by its result.
    /// </summary>
    [ComVisible(false)]
    public delegate void ICMPEvents_EventFilterChangedEventHandler([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] CMP_EVENT_ID EventId, [In] short FilterFlags);

    /// <summary>
    /// Receives the keyboard state as separate type, flags, auto-caps and return-key values, while
    /// FireKeyboardStateChangedEvent takes one CMP_KEYBOARD_STATE by reference.
    /// </summary>
    [ComVisible(false)]
    public delegate void ICMPEvents_KeyboardStateChangedEventHandler([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] CMP_KEYBOARD_TYPE KybdType, [In] short KybdFlags, [In] CMP_KEYBOARD_AUTOCAPS KybdAutoCaps, [In] CMP_KEYBOARD_RETURNKEY KybdReturnKey);

    /// <summary>
    /// Reports both a device orientation and an app orientation, plus flags typed like the short
    /// OrientationFlags passed to IDisplay.SetOrientation.
    /// </summary>
    [ComVisible(false)]
    public delegate void ICMPEvents_OrientationChangedEventHandler([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] CMP_ORIENTATION_POSITION DeviceOrientation, [In] CMP_ORIENTATION_POSITION AppOrientation, [In] short OrientationFlags);

    /// <summary>
    /// CallId is the phoneCallId the caller passed to IPhone.StartPhoneCall.
    /// </summary>
    [ComVisible(false)]
    public delegate void ICMPEvents_PhoneCallStartedEventHandler([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int CallId);

    /// <summary>
    /// Parameter order differs from the other handlers: the control ID comes first and the
    /// CMPRESULT third. SelectedItemIndex is a short, while IPicker.ShowPicker takes the index as
    /// an int.
    /// </summary>
    [ComVisible(false)]
    public delegate void ICMPEvents_PickerControlStateChangedEventHandler([In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int ControlId, [In] short PickerFlags, [In, ComAliasName("ElnoRa.CMPRESULT")] int result, [In] short SelectedItemIndex);

    /// <summary>
    /// Carries the ID given to TakePicture, the format, a size and the file name as a BSTR, which
    /// the marshaler turns into a managed string.
    /// </summary>
    [ComVisible(false)]
    public delegate void ICMPEvents_PictureTakenEventHandler([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int PictureID, [In] CMP_IMAGE_FORMAT Format, [In] int PictureSize, [In, MarshalAs(UnmanagedType.BStr)] string Filename);

    /// <summary>
    /// MsgId is the ID the caller passed to IMessage.SendSMS.
    /// </summary>
    [ComVisible(false)]
    public delegate void ICMPEvents_SMSStartedEventHandler([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int MsgId);

    [ComVisible(false)]
    public delegate void ICMPEvents_ScrollModeChangedEventHandler([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] CMP_SCROLL_MODE ScrollMode);

    [ComVisible(false)]
    public delegate void ICMPEvents_SessionStateChangedEventHandler([In] CMP_SESSION_STATE SessState);

    [ComVisible(false)]
    public delegate void ICMPEvents_UserNotifiedEventHandler([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int NotificationId);

    /// <summary>
    /// Receives the server and client viewports as four separate coordinates each (x0, y0, x1, y1).
    /// FireViewportChangedEvent takes them as two CMP_DISPLAY_RECT values by reference.
    /// </summary>
    [ComVisible(false)]
    public delegate void ICMPEvents_ViewportChangedEventHandler([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] short flags, [In] short zoomFactor, [In] int x0Server, [In] int y0Server, [In] int x1Server, [In] int y1Server, [In] int x0Client, [In] int y0Client, [In] int x1Client, [In] int y1Client);

    /// <summary>
    /// Receives the origin as two ints, while FireViewportOriginChangedEvent takes a
    /// CMP_DISPLAY_POINT by reference.
    /// </summary>
    [ComVisible(false)]
    public delegate void ICMPEvents_ViewportOriginChangedEventHandler([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] int xLeft, [In] int yTop);

    /// <summary>
    /// Takes and manages pictures by an ID that the caller chooses in TakePicture. The same ID is
    /// used to query, name or remove the picture, and it is echoed in the picture-taken and
    /// picture-removed events.
    /// </summary>
    [Guid("42A53747-970D-435E-9878-4734297E36B8"), ComImport, TypeLibType((short) 0x180), InterfaceType((short) 1)]
    public interface ICamera
    {
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int TakePicture([In] CMP_IMAGE_FORMAT pictureType, [In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int PictureID);
        /// <summary>
        /// Returns the size and state through out parameters. Read them only when the call has
        /// succeeded.
        /// </summary>
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetPictureState([In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int PictureID, out int size, out CMP_PICTURE_STATE pictState);
        /// <summary>
        /// The native BSTR is converted to a managed string by the marshaler, so callers receive an
        /// ordinary string and do not free native memory.
        /// </summary>
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetPictureFilename([In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int PictureID, [MarshalAs(UnmanagedType.BStr)] out string Filename);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int RemovePicture([In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int PictureID);
    }

    /// <summary>
    /// Offers five typed getters for the same capability and key pair. The caller must pick the
    /// getter whose out type matches the value's native width and signedness; for example, a 32-bit
    /// unsigned value goes through GetCapabilityUInt32.
    /// </summary>
    [Guid("396FD0F9-0504-4BA4-BA2B-C7DB61ECA451"), ComImport, TypeLibType((short) 0x80), InterfaceType((short) 1)]
    public interface ICapabilities
    {
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetCapabilityBool([In] CMP_CAP_ID capId, [In, ComAliasName("ElnoRa.CMP_KEY_ID")] short keyId, out bool keyValue);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetCapabilityInt16([In] CMP_CAP_ID capId, [In, ComAliasName("ElnoRa.CMP_KEY_ID")] short keyId, out short keyValue);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetCapabilityUInt16([In] CMP_CAP_ID capId, [In, ComAliasName("ElnoRa.CMP_KEY_ID")] short keyId, out ushort keyValue);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetCapabilityInt32([In] CMP_CAP_ID capId, [In, ComAliasName("ElnoRa.CMP_KEY_ID")] short keyId, out int keyValue);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetCapabilityUInt32([In] CMP_CAP_ID capId, [In, ComAliasName("ElnoRa.CMP_KEY_ID")] short keyId, out uint keyValue);
    }

    /// <summary>
    /// Enables or disables controls and reads their flags as a short. Changes are also reported
    /// through the control-state-changed event.
    /// </summary>
    [Guid("F2C1A57B-2C5A-40D7-9CB0-4969448D5089"), ComImport, TypeLibType((short) 0x180), InterfaceType((short) 1)]
    public interface IControl
    {
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int EnableControls();
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int DisableControls();
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetControlsFlags(out short controlFlags);
    }

    /// <summary>
    /// Covers orientation, scroll mode, viewport origin, display settings and viewport. Each setter
    /// has a matching getter and, except for display settings, a matching change event.
    /// </summary>
    [Guid("3E5A4BF5-CF8B-4EBB-B38F-1498B200BBAB"), ComImport, TypeLibType((short) 0x180), InterfaceType((short) 1)]
    public interface IDisplay
    {
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetOrientation(out CMP_ORIENTATION_DATA orientationData);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int SetOrientation([In] CMP_ORIENTATION_POSITION orientation, [In] short OrientationFlags);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetScrollMode(out CMP_SCROLL_MODE ScrollMode);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int SetScrollMode([In] CMP_SCROLL_MODE ScrollMode);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int SetViewportOrigin([In] ref CMP_DISPLAY_POINT pt, [In] short viewportFlags);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetViewportOrigin([In] ref CMP_DISPLAY_POINT pt);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetDisplaySettings(out CMP_DISPLAY_SETTINGS dispSettings);
        /// <summary>
        /// Sets only the server-side viewport by reference, whereas GetViewport returns both the
        /// server and client rectangles along with the flags and zoom factor.
        /// </summary>
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int SetViewport([In] short flags, [In] short zoomFactor, [In] ref CMP_DISPLAY_RECT serverViewport);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetViewport(out short flags, out short zoomFactor, out CMP_DISPLAY_RECT serverViewport, out CMP_DISPLAY_RECT clientViewport);
    }

    /// <summary>
    /// Has a single method whose EventId and FilterFlags come back in the EventFilterChanged
    /// notification. Unlike most interfaces here, it carries no TypeLibType attribute.
    /// </summary>
    [Guid("B18C4A5E-0017-4E66-B9E4-067D01E62856"), ComImport, InterfaceType((short) 1)]
    public interface IEventFilter
    {
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int FilterEvent([In] CMP_EVENT_ID EventId, [In] short FilterFlags);
    }

    /// <summary>
    /// Raises each notification on the native side. Every method is void, so only a failing
    /// HRESULT, surfaced as an exception, signals trouble. Several methods take a struct by
    /// reference where the matching delegate receives its contents as separate parameters.
    /// </summary>
    [Guid("BDD168D6-7916-4D04-A8BF-8F258C7A632C"), ComImport, InterfaceType((short) 1)]
    public interface IEventSource
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FireSessionStateChangedEvent([In] CMP_SESSION_STATE state);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FireChannelStateChangedEvent([In] CMP_CHANNEL_STATE state);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FireOrientationChangedEvent([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] ref CMP_ORIENTATION_DATA orientationData);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FirePictureTakenEvent([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int imageID, [In] CMP_IMAGE_FORMAT Format, [In] int PictureSize, [In, MarshalAs(UnmanagedType.BStr)] string Filename);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FireSMSStartedEvent([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int MsgId);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FireButtonPressedEvent([In] CMP_BUTTON_ID Button);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FireDisplaySettingsChangedEvent([In] ref CMP_DISPLAY_SETTINGS DisplayMetrics);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FireScrollModeChangedEvent([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] CMP_SCROLL_MODE ScrollMode);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FireKeyboardStateChangedEvent([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] ref CMP_KEYBOARD_STATE KeyboardState);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FireViewportOriginChangedEvent([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] ref CMP_DISPLAY_POINT point);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FireButtonTargetChangedEvent([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] CMP_BUTTON_ID Button, [In] CMP_BUTTON_TARGET ButtonTarget);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FireControlStateChangedEvent([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] short ControlState);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FirePhoneCallStartedEvent([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int CallId);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FireUserNotifiedEvent([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int NotificationId);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FireCameraPictureRemovedEvent([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int PictureID);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FireEventFilterChangedEvent([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] CMP_EVENT_ID EventId, [In] short FilterFlags);
        /// <summary>
        /// Keeps the same unusual order as the picker handler: control ID, flags, result, then
        /// index.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FirePickerControlStateChangedEvent([In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int ControlId, [In] short PickerFlags, [In, ComAliasName("ElnoRa.CMPRESULT")] int result, [In] short SelectedItemIndex);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void FireViewportChangedEvent([In, ComAliasName("ElnoRa.CMPRESULT")] int rc, [In] short flags, [In] short zoomFactor, [In] ref CMP_DISPLAY_RECT serverViewport, [In] ref CMP_DISPLAY_RECT clientViewport);
    }

    /// <summary>
    /// SendSMS places the caller-chosen MsgId between the phone number and the text. Both strings
    /// are marshaled as BSTRs.
    /// </summary>
    [Guid("DAA42285-1EEF-4E27-8787-DE2E07C85525"), ComImport, TypeLibType((short) 0x180), InterfaceType((short) 1)]
    public interface IMessage
    {
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int SendSMS([In, MarshalAs(UnmanagedType.BStr)] string phoneNumber, [In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int MsgId, [In, MarshalAs(UnmanagedType.BStr)] string SMSText);
    }

    /// <summary>
    /// NotificationId is caller-chosen and comes back in the user-notified event together with its
    /// result.
    /// </summary>
    [Guid("106FEDC3-192E-4999-A4BC-030F5E25B0BE"), ComImport, TypeLibType((short) 0x180), InterfaceType((short) 1)]
    public interface INotification
    {
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int NotifyUser([In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int NotificationId, [In] short notificationFlags, [In, MarshalAs(UnmanagedType.BStr)] string notifyText);
    }


    /// <summary>
    /// This interface and the next two are explicitly IUnknown-based, so calls bind to native
    /// vtable slots in declaration order. Reordering, inserting or removing members would make
    /// calls reach the wrong native method.
    /// </summary>
    [ComImport, Guid("490DC742-E022-4FCA-9BDD-AB8D82FCB3A9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FOleAutomation)]
    public interface IPhone
    {
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int StartPhoneCall([In, MarshalAs(UnmanagedType.BStr)] string phoneNumber, [In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int phoneCallId);
    }

    /// <summary>
    /// Shows and hides pickers identified by a caller-chosen ControlId, which is reported again in
    /// the picker state event.
    /// </summary>
    [ComImport, Guid("5899C781-7813-4641-8CAA-80FF5BCDCD1B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FOleAutomation)]
    public interface IPicker
    {
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int HidePicker([In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int ControlId);
        /// <summary>
        /// The rectangle is passed by reference as input. The items travel as a single BSTR,
        /// bstrList, and selectedIndex is an int.
        /// </summary>
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int ShowPicker([In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int ControlId, [In] ref CMP_DISPLAY_RECT rect, [In] int selectedIndex, [In, MarshalAs(UnmanagedType.BStr)] string bstrList, [In, MarshalAs(UnmanagedType.BStr)] string bstrTitle);
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetPickerState([In, ComAliasName("ElnoRa.CMP_UNIQUE_ID")] int ControlId, out short pickerState);
    }

    /// <summary>
    /// Manages the session lifecycle, boolean session options, error text lookup, and registration
    /// of processes by a uint ID.
    /// </summary>
    [ComImport, Guid("78014CEF-5775-4B77-8E03-0352BA8D2F35"), TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FOleAutomation), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISession
    {
        /// <summary>
        /// IsSessionActive and GetSessionState return their values directly rather than as a
        /// CMPRESULT.
        /// </summary>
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
        /// Maps a CMP_ERROR_ID to text, returned as a BSTR that the marshaler converts into a
        /// managed string.
        /// </summary>
        [return: ComAliasName("ElnoRa.CMPRESULT")]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetErrorText([In] CMP_ERROR_ID ErrorId, [MarshalAs(UnmanagedType.BStr)] out string ErrorText);
        /// <summary>
        /// RegisterCMPProcess, UnregisterCMPProcess and DetectCMPProcess all take the same uint
        /// process ID. DetectCMPProcess reports its answer through an out bool.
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
