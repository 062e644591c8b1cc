/*
 * Exposes one existing managed object to COM as a class object. The constructor registers this
 * factory under the GUID of the object's type for in-process and local-server activation, with
 * multiple-use semantics. Every CreateInstance call hands out that same object, queried for the
 * requested interface. Dispose or the finalizer revokes the registration, using the cookie saved
 * at registration.
 */
namespace Obrotro.Fenvavel.WorkstationAgent
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;

    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class ComClassFactory : IClassFactory, IComClassFactoryRegistration, IDisposable
    {
        /// <summary>
        /// The single object served to every client; once it is non-null, the factory counts as
        /// already registered.
        /// </summary>
        private object theInstance;
        /// <summary>
        /// Cookie returned by CoRegisterClassObject and passed back to CoRevokeClassObject.
        /// </summary>
        private uint registrationId;
        private uint lockCount;
        private bool disposed;

        public ComClassFactory(object coClassObject)
        {
            this.RegisterFactoryWithCom(coClassObject);
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode=true)]
        int IClassFactory.CreateInstance([In] IntPtr pUnkOuter, [In] ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            // A non-null outer unknown means the caller asks for aggregation, which this factory
            // rejects with CLASS_E_NOAGGREGATION.
            if (pUnkOuter != IntPtr.Zero)
            {
                return ComCallHelpers.HResult.Class_E_NoAggregation;
            }
            object rcw = this.CreateInstance();
            IntPtr unk = Marshal.GetIUnknownForObject(rcw);
            int hr = Marshal.QueryInterface(unk, ref riid, out ppvObject);
            // GetIUnknownForObject adds a reference and QueryInterface adds its own for ppvObject,
            // so this release drops only the temporary one.
            Marshal.Release(unk);
            return hr;
        }

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IClassFactory.LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock)
        {
            if (fLock)
            {
                this.LockCount++;
            }
            else
            {
                this.LockCount--;
            }
            return ComCallHelpers.HResult.S_Ok;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls revoke the registration only once.
            if (!this.disposed)
            {
                this.UnregisterFactoryFromCom();
            }
            this.disposed = true;
        }

        protected virtual object CreateInstance()
        {
            return this.theInstance;
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode=true)]
        public void RegisterFactoryWithCom(object instance)
        {
            // The constructor already calls this method, so any later call on a constructed
            // factory throws.
            if (this.theInstance != null)
            {
                throw new InvalidOperationException("Cannot reuse a Class factory");
            }
            this.theInstance = instance;
            Guid rclsid = instance.GetType().GUID;
            ComCallHelpers.NativeMethods.CoRegisterClassObject(ref rclsid, Marshal.GetIUnknownForObject(this), ComCallHelpers.ClassContexts.InProcServer | ComCallHelpers.ClassContexts.LocalServer, ComCallHelpers.ComClassRegisterSettings.MultipleUse, out this.registrationId);
        }

        public void UnregisterFactoryFromCom()
        {
            ComCallHelpers.NativeMethods.CoRevokeClassObject(this.registrationId);
        }

        ~ComClassFactory()
        {
            this.Dispose(false);
        }

        protected uint LockCount
        {
            get
            {
                return this.lockCount;
            }
            set
            {
                this.lockCount = value;
            }
        }
    }
}
