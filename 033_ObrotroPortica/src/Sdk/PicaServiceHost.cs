using System;

using System.ServiceModel;
using System.ServiceModel.Channels;
using Obrotro.Utils.Diagnostics;
using System.Reflection;
using System.Diagnostics;


namespace Obrotro.Portica.Sdk
{
    internal class PicaServiceHost : ServiceHost
    {
        /// <summary>
        /// Opening a named pipe is allowed 20 seconds, while sends and closes get 60.
        /// </summary>
        private static readonly TimeSpan PipeOpenTimeout = new TimeSpan(0, 0, 20);
        private static readonly TimeSpan PipeSendTimeout = new TimeSpan(0, 0, 60);
        private static readonly TimeSpan PipeCloseTimeout = new TimeSpan(0, 0, 60);

        private static readonly TimeSpan TcpOpenTimeout = new TimeSpan(0, 0, 60);
        private static readonly TimeSpan TcpSendTimeout = new TimeSpan(0, 0, 60);
        private static readonly TimeSpan TcpCloseTimeout = new TimeSpan(0, 0, 60);
        private static readonly TimeSpan TcpInactivityTimeout = new TimeSpan(0, 0, 30);

        /// <summary>
        /// TCP address on localhost (Mono cannot host net.pipe).
        /// </summary>
        public const string BaseAddress = @"net.tcp://localhost:11167/Obrotro/PorticaSdk";
        private const string TcpEndpointAddress = @"net.tcp://localhost:11167/Obrotro/PorticaSdk/Remote";
        /// <summary>
        /// 131072 = 128 * 1024; strings longer than this in an incoming message make the read fail.
        /// </summary>
        private const int MaxStringContentLength = 131072; // 128KB.

        public PicaServiceHost(Type serviceType, params Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
        }


        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this method are removed when DEBUG is not
        /// defined, so only debug builds can add the TCP endpoint.
        /// </summary>
        [Conditional("DEBUG")]
        private void InitTcpListenerConfig()
        {
            FunctionTrace FTL = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The second argument enables reliable sessions, which is what makes InactivityTimeout
            // below apply.
            NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.Transport, true); // debug build for now
            tcpBinding.OpenTimeout = TcpOpenTimeout;
            tcpBinding.CloseTimeout = TcpCloseTimeout;
            // MaxValue keeps a connection from being dropped when no message arrives for a long
            // time.
            tcpBinding.ReceiveTimeout = TimeSpan.MaxValue;
            tcpBinding.SendTimeout = TcpSendTimeout;
            tcpBinding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign;
            tcpBinding.ReaderQuotas.MaxStringContentLength = PicaServiceHost.MaxStringContentLength; // 128 KB.
            // A reliable session with no activity for 30 seconds is faulted.
            tcpBinding.ReliableSession.InactivityTimeout = TcpInactivityTimeout;

            this.AddServiceEndpoint(typeof(IStackControl), tcpBinding, TcpEndpointAddress);
            FTL.Exit();
        }


        /// <summary>
        /// Overriding ApplyConfiguration sets up endpoints in code rather than from the config
        /// file, and it runs while the base constructor is executing.
        /// </summary>
        protected override void ApplyConfiguration()
        {
            FunctionTrace FTL = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Callers are mapped to Windows group membership, so role checks on operations use the
            // caller's Windows identity.
            // Mono: Authorization is not yet set while ApplyConfiguration runs, and it has no Windows groups.
            if (Authorization != null) Authorization.PrincipalPermissionMode = System.ServiceModel.Description.PrincipalPermissionMode.UseWindowsGroups;
            // Mono cannot host net.pipe: TCP on localhost, without transport security.
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.OpenTimeout = PicaServiceHost.PipeOpenTimeout;
            binding.CloseTimeout = PicaServiceHost.PipeCloseTimeout;
            // MaxValue means an idle pipe connection never times out on receive.
            binding.ReceiveTimeout = TimeSpan.MaxValue;
            binding.SendTimeout = PicaServiceHost.PipeSendTimeout;
            binding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign;
            binding.ReaderQuotas.MaxStringContentLength = PicaServiceHost.MaxStringContentLength; // 128KB.

            // Only the localhost endpoint is added here; the TCP endpoint comes only from
            // InitTcpListenerConfig.
            AddServiceEndpoint(typeof(IStackControl), CallbackReplyBindingElement.Bind(binding), BaseAddress);

            FTL.Exit();
        }
    }
}
