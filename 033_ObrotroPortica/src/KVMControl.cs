/*
 * Switches the local mouse and keyboard between local and remote control by sending control codes
 * to two filter devices, and creates the named global events shared with them. Initialize must run
 * before SetKeyboardToRemote or SetMouseToRemote, because those methods reset the attach events it
 * creates. The constructor only builds the driver wrappers and registers an exit handler.
 * SessionStart disables local input on both devices and SessionEnd enables it again, opening each
 * device before its control calls and closing it afterwards. The registered handler calls
 * SessionEnd, and Close releases everything and unregisters that handler.
 */
namespace Obrotro.Portica
{
    using System;
    using System.Security;
    using System.Threading;
    using System.IO;

    using System.Security.AccessControl;
    using System.Security.Principal;
    using Kernel32 = Obrotro.Utils.Kernel32;
    using FunctionTrace = Obrotro.Utils.Diagnostics.FunctionTrace;

    /// KVMControl
    /// 
    /// This class handles the KVM functions of the service. PICA runs as LocalSystem, but LogonUI
    /// runs as LocalService, so this requires a security descriptor that gives LocalService 
    /// FullControl rights to enable KVM to function properly.
    /// 
    internal class KVMControl
    {
        /// Driver identifiers
        private enum IOCTL : uint {
            /// <summary>
            /// Each code is passed unchanged as the DeviceIoControl code by DriverControl, with no
            /// input or output buffer. Each disable code has a matching enable code for the same
            /// device, and the open-event code is sent only to the keyboard filter.
            /// </summary>
            PICA_DISABLE_MOUSE              = 0x00220400,
            PICA_ENABLE_MOUSE               = 0x00220404,
            PICA_DISABLE_KEYBOARD           = 0x00220800,
            PICA_ENABLE_KEYBOARD            = 0x00220804,
            PICA_OPEN_EVENT                 = 0x00220808,
        };
        /// <summary>
        /// These are the device paths the Driver wrappers built in the constructor open on each
        /// Open call.
        /// </summary>
        private const string    MOUSE_NAME_STRING    = @"\\.\PicaMouseFilter";
        private const string    KEYBOARD_NAME_STRING = @"\\.\PicaKeyboardFilter";
        /// <summary>
        /// The Global prefix puts these named events in the global kernel object namespace, so
        /// processes in other sessions can open them by the same name.
        /// </summary>
        public const string     KeyboardAttachedEvent = @"Global\PicaKeyboardAttachedEvent";
        public const string     MouseAttachedEvent = @"Global\PicaMouseAttachedEvent";
        private const uint      MOUSE_FILTER_BASE    = 0x00000100;
        private const uint      KEYBOARD_FILTER_BASE = 0x00000200;

        /// <summary>
        /// Initialize creates this as an auto-reset event, unsignalled, with the same access rules
        /// as the attach events.
        /// </summary>
        public const string SAS_EVENT_NAME = "Global\\PicaSASEvent";

        /// <summary>
        /// These are set once in the constructor and set to null only by Close. The session methods
        /// use them without a null check, so those methods must not run after Close.
        /// </summary>
        private Kernel32.Driver m_mouse   = null;
        private Kernel32.Driver m_keyboard = null;
                
        private EventWaitHandle m_SASEvent = null;

        /// <summary>
        /// Both are created as manual-reset and unsignalled. SetKeyboardToRemote and
        /// SetMouseToRemote reset their event each time before disabling input, so an earlier
        /// signal does not stay set.
        /// </summary>
        private EventWaitHandle m_mouseAttachedEvent = null;
        private EventWaitHandle m_keyboardAttachedEvent = null;

        /// <summary>Constructor. Initialize locals.</summary>
        public KVMControl()
        {
            FunctionTrace               trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            // Close unregisters with a new delegate on the same method. Delegate equality compares
            // target and method, so the two delegates match.
            Single<ExitHandlers>.instance.Register(new ExitHandlers.Handler(KVMControlHandler));
            m_mouse                        = new Kernel32.Driver("Mouse", MOUSE_NAME_STRING);
            m_keyboard                     = new Kernel32.Driver("Keyboard", KEYBOARD_NAME_STRING);
            trace.Exit();
        }

        public bool
        Initialize()
        {
            FunctionTrace               trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            bool                        bResult = false;
            // Well-known machine SIDs such as these need no domain SID, hence null.
            SecurityIdentifier          localSystemSID  =
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, /*domainSid*/ null);
            SecurityIdentifier          localServiceSID =
                new SecurityIdentifier(WellKnownSidType.LocalServiceSid, /*domainSid*/ null);
            EventWaitHandleSecurity     security        = new EventWaitHandleSecurity();
            bool                        bCreated        = false;

            // The same descriptor is passed for all three events. It takes effect only when an
            // event is newly created, because an existing named event keeps its own security.
            security.AddAccessRule(new EventWaitHandleAccessRule(localSystemSID, EventWaitHandleRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new EventWaitHandleAccessRule(localServiceSID, EventWaitHandleRights.FullControl, AccessControlType.Allow));

            // Each later step runs only if the previous one succeeded, so the first failure ends
            // the chain. bCreated is overwritten on each call and is used only for logging.
            bResult = CreateEvent(ref m_SASEvent, false, EventResetMode.AutoReset, SAS_EVENT_NAME, security, out bCreated);

            // Try to create mouse and keyboard attach events
            if (bResult)
            {
                bResult = CreateEvent(ref m_mouseAttachedEvent, false, EventResetMode.ManualReset, MouseAttachedEvent, security, out bCreated);
                trace.Log("Mouse attach event setup, success={0}, opened existing={1}", bResult, !bCreated);
            }

            if (bResult)
            {
                bResult = CreateEvent(ref m_keyboardAttachedEvent, false, EventResetMode.ManualReset, KeyboardAttachedEvent, security, out bCreated);
                trace.Log("Keyboard attach event setup, success={0}, opened existing={1}", bResult, !bCreated);
            }

            // On any failure all three fields are closed and nulled, so a partial setup leaves no
            // event open. CloseEvent skips fields that were never assigned.
            if (!bResult)
            {
                CloseEvent(ref m_SASEvent);
                CloseEvent(ref m_mouseAttachedEvent);
                CloseEvent(ref m_keyboardAttachedEvent);
            }

            trace.Exit("Return:{0}", bResult);
            return bResult;
        }

        /// <summary>Closes the event, if there is one, and clears the handle.</summary>
        private static void CloseEvent(ref EventWaitHandle handle)
        {
            if (handle != null)
            {
                handle.Close();
                handle = null;
            }
        }

        /// <summary>
        /// Creates or opens the named event into handle and returns whether that worked, with
        /// created telling which of the two happened. For example, if the event already exists,
        /// created is false but the result is still true. Each listed exception is logged and
        /// becomes false, leaving handle as it was; any other exception reaches the caller.
        /// </summary>
        private static bool CreateEvent(
                ref EventWaitHandle handle,
                bool bSignalled,
                EventResetMode mode,
                string name,
                EventWaitHandleSecurity security,
                out bool created)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod(),
                                                      Obrotro.Utils.Diagnostics.FunctionTraceLevel.Summary,
                                                      "Event:{0}, Rights:{1}, Mode:{2}",
                                                      name, security.GetSecurityDescriptorSddlForm(AccessControlSections.Access),
                                                      mode);
            bool                        bResult = false;
            // It is set before the try so the out parameter has a value on every failure path.
            created = false;
            try
            {
                handle = new EventWaitHandle(bSignalled, mode, name, out created, security);
                bResult = true;
            }
            catch (NotSupportedException ex)
            {
                trace.Except(ex);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                trace.Except(ex);
            }
            catch (ArgumentNullException ex)
            {
                trace.Except(ex);
            }
            catch (ArgumentException ex)
            {
                // ArgumentNullException and ArgumentOutOfRangeException derive from
                // ArgumentException, so they must stay above this broader clause to be reached.
                trace.Except(ex);
            }
            catch (IOException ex)
            {
                trace.Except(ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                trace.Except(ex);
            }
            catch (WaitHandleCannotBeOpenedException ex)
            {
                trace.Except(ex);
            }

            trace.Exit("Result={0}", bResult);
            return bResult;
        }

        /// <summary>Close.</summary>
        public void
        Close()
        {
            FunctionTrace               trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            // The SAS event is closed first, then both driver wrappers are disposed, then the
            // attach events are closed. Each field is nulled, so a second Close does nothing for
            // it.
            CloseEvent(ref m_SASEvent);

            if (m_keyboard != null)
            {
                m_keyboard.Dispose();
                m_keyboard = null;
            }

            if (m_mouse    != null)
            {
                m_mouse.Dispose();
                m_mouse = null;
            }

            CloseEvent(ref m_mouseAttachedEvent);
            CloseEvent(ref m_keyboardAttachedEvent);

            // Without this, the handler could later call SessionEnd on the drivers that were just
            // set to null.
            Single<ExitHandlers>.instance.Unregister(new ExitHandlers.Handler(KVMControlHandler));
            trace.Exit();
        }

        /// <summary>Session Start</summary>
        public void
        SessionStart()
        {
            FunctionTrace               trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            // The keyboard is switched before the mouse. Each method opens and closes its own
            // device, so a failure on one does not stop the other.
            SetKeyboardToRemote();
            SetMouseToRemote();
            trace.Exit();
        }

        /// <summary>
        ///     Sets up the keyboard to be filtered for Alt-Ctrl-Del and passes on
        ///     anything else to the local rdpkbd.dll.
        /// </summary>
        public void
        SetKeyboardToRemote()
        {
            FunctionTrace               trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());


            // The attach event is cleared before the filter is told to disable local input.
            m_keyboardAttachedEvent.Reset();

            if (m_keyboard.Open())
            {
                // A failed open-event call is only logged. Disabling the keyboard is still
                // attempted, and the result of that call is not checked.
                if (!DriverControl(m_keyboard, IOCTL.PICA_OPEN_EVENT))
                    trace.Log("Unable to notify keyboard filter of the available SAS event.");

                DriverControl(m_keyboard, IOCTL.PICA_DISABLE_KEYBOARD);

                // The device is closed after its calls, so every switch opens it anew.
                m_keyboard.Close();
            }
            else
            {
                trace.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Error, "Unable to open keyboard filter!");
            }

            trace.Exit();
        }

        /// <summary>Sets up the mouse to ignore local movements.</summary>
        public void
        SetMouseToRemote()
        {
            FunctionTrace               trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            // Disable local input in the mouse driver

            m_mouseAttachedEvent.Reset();
            // Unlike the keyboard path, only the disable code is sent here, and an open failure is
            // logged at Summary level rather than Error.
            if (m_mouse.Open())
            {
                DriverControl(m_mouse, IOCTL.PICA_DISABLE_MOUSE);
                m_mouse.Close();
            }
            else
            {
                trace.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Summary, "Unable to open mouse filter!");
            }

            trace.Exit();
        }

        /// SessionEnd
        public void
        SessionEnd()
        {
            FunctionTrace               trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            //Restore keyboard and mouse to local control
            if (m_keyboard.Open())
            {
                // Enable codes are sent only when the device opens. An open failure is not logged
                // here, while a failed control call is logged at Error level.
                if (!DriverControl(m_keyboard, IOCTL.PICA_ENABLE_KEYBOARD))
                    trace.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Error, "Unable to set keyboard back to local control!");

                m_keyboard.Close();
            }

            // The mouse is restored even when the keyboard could not be opened or enabled.
            if (m_mouse.Open())
            {
                if (!DriverControl(m_mouse, IOCTL.PICA_ENABLE_MOUSE))
                    trace.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Error, "Unable to set mouse back to local control!");

                m_mouse.Close();
            }

            trace.Exit();
        }

        /// <summary>
        /// Sends code to the device with null buffers of zero length and returns the wrapper's
        /// result. A null driver gives false without any call, and the byte count returned in rc is
        /// discarded.
        /// </summary>
        private bool DriverControl(Kernel32.Driver driver, IOCTL code)
        {
            FunctionTrace   trace   = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            bool            result  = false;

            if (driver != null)
            {
                trace.Log("Driver:{0} Code:{1}", driver.Name, code);
                uint rc = 0;
                result = driver.DeviceIoControl((uint)code, IntPtr.Zero, 0, IntPtr.Zero, 0, ref rc, IntPtr.Zero);
            }

            trace.Exit();
            return result;
        }

        /// <summary>Exit</summary>
        private void
        KVMControlHandler(Exception exception)
        {
            FunctionTrace               trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            // The exception argument is not used; the handler only returns both devices to local
            // input.
            SessionEnd();

            trace.Exit();
        }
    }
}
