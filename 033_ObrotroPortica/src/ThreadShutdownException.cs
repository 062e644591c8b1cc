/*
 * Defines an internal, serializable exception whose only constructor sets the fixed message
 * "Thread Shutdown".
 */
using System;
using System.Threading;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using System.ServiceProcess;
using System.Configuration.Install; 
using System.ServiceModel;
using System.Net.NetworkInformation;
using Obrotro.Utils.Kernel32;//nativewrappers


namespace Obrotro.Portica
{
    [Serializable]
    internal class ThreadShutdownException : Exception
    {
        /// <summary>
        /// Every instance gets the same base message, so instances carry no detail about the
        /// particular throw.
        /// </summary>
        public ThreadShutdownException():base("Thread Shutdown")
        {
        }
    }
}
