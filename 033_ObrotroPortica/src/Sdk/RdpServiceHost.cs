using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.Diagnostics;
using System.Reflection;
using System.Net.Security;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// Sub-class of ServiceHost, used when hosting services.
    /// </summary>
    class RdpServiceHost : ServiceHost
    {
        /// <summary>
        /// Address clients connect to (TCP on localhost: Mono cannot host net.pipe), public so other code can refer to it.
        /// </summary>
        public const string BaseAddress = @"net.tcp://localhost:11168/Obrotro/PicaSvcRdpSdk";
        private const string TcpEndpointAddress = @"net.tcp://localhost:11167/Obrotro/PicaSvcRdpSdk/Remote";
        private static readonly TimeSpan PipeOpenTimeout = new TimeSpan(0, 0, 20);
        private static readonly TimeSpan PipeSendTimeout = new TimeSpan(0, 0, 60);
        private static readonly TimeSpan PipeCloseTimeout = new TimeSpan(0, 0, 60);

        private static readonly TimeSpan TcpOpenTimeout = new TimeSpan(0, 0, 60);
        private static readonly TimeSpan TcpSendTimeout = new TimeSpan(0, 0, 60);
        private static readonly TimeSpan TcpCloseTimeout = new TimeSpan(0, 0, 60);
        private static readonly TimeSpan TcpInactivityTimeout = new TimeSpan(0, 0, 30);
        private const int MaxStringContentLength = 131072;

        /// <summary>
        /// Creates an instance of RdpServiceHost.
        /// </summary>
        public RdpServiceHost(Type serviceType, params Uri[] baseAddresses) : base(serviceType, baseAddresses)
        {

        }

        [Conditional("DEBUG")]
        void InitTcpListenerConfig()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            //We want the SDK clients to be able to communicate either through the named pipe binding
            // or the TCP port binding. We set the binding up to be used when communicating with 
            // non-localhost. Under certain conditions (e.g. performance), clients might choose to 
            // use the IPC protocol in which case these settings might be redundant.
            NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.Transport, true);
            tcpBinding.OpenTimeout = TcpOpenTimeout;
            tcpBinding.CloseTimeout = TcpCloseTimeout;
            tcpBinding.ReceiveTimeout = TimeSpan.MaxValue;
            tcpBinding.SendTimeout = TcpSendTimeout;
            tcpBinding.Security.Transport.ProtectionLevel = ProtectionLevel.EncryptAndSign;
            tcpBinding.ReaderQuotas.MaxStringContentLength = MaxStringContentLength;
            tcpBinding.ReliableSession.InactivityTimeout = TcpInactivityTimeout;

            AddServiceEndpoint(typeof(IStackControl), tcpBinding, TcpEndpointAddress);

            trace.Exit();
        }
        /// <summary>
        /// ServiceHost calls this from its own constructor, so only static and constant members are
        /// used here.
        /// </summary>
        protected override void ApplyConfiguration()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Configure service authorization behavior.
            // Mono: Authorization is not yet set while ApplyConfiguration runs, and it has no Windows groups.
            if (this.Authorization != null) this.Authorization.PrincipalPermissionMode = PrincipalPermissionMode.UseWindowsGroups;

            // We want the SDK clients on this machine to communicate over TCP on localhost (Mono
            // cannot host named pipes), without transport security.
            NetTcpBinding pipeBinding = new NetTcpBinding(SecurityMode.None);
            pipeBinding.OpenTimeout = PipeOpenTimeout;
            pipeBinding.CloseTimeout = PipeCloseTimeout;
            // With an infinite receive timeout, an idle client session is never closed for
            // inactivity.
            pipeBinding.ReceiveTimeout = TimeSpan.MaxValue;
            pipeBinding.SendTimeout = PipeSendTimeout;
            pipeBinding.Security.Transport.ProtectionLevel = ProtectionLevel.EncryptAndSign;
            // 131072 characters is 128 K, the longest string field a message may carry.
            pipeBinding.ReaderQuotas.MaxStringContentLength = MaxStringContentLength;

            // The endpoint is on localhost.
            AddServiceEndpoint(typeof(IStackControl), CallbackReplyBindingElement.Bind(pipeBinding), BaseAddress);

            trace.Exit();
        }
    }
}
