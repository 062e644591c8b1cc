namespace Obrotro.VDA.WelcomeScreen
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Class defining the methods to detect whether Machine is Obrotro Provisioning Services (PVS)/ Xen VM/ VMWare VM/ or HyperV VM 
    /// </summary>
    class VDIProvider
    {
        /// <summary>
        /// Checks whether the VM Type is Xen VM
        /// </summary>
        /// <returns>True if the VM is Xen VMs/ Provisioning Services(PVS), false otherwise</returns>
        [DllImport("PicaVDIProviders.dll")]
        static extern bool IsXenHostedVM();

        /// <summary>
        /// Checks whether the VM Type VMware
        /// </summary>
        /// <returns>True if VM Type is VMWare, false otherwise</returns>
        [DllImport("PicaVDIProviders.dll")]
        static extern bool IsVMWareHostedVM();

        /// <summary>
        /// Checks whether the VM Type is HyperV
        /// </summary>
        /// <returns>True if VM Type is Hyper-V, false</returns>
        [DllImport("PicaVDIProviders.dll")]
        static extern bool IsHyperVHostedVM();

        /// <summary>
        /// Checker function for Obrotro Provisioning Services (PVS)/ Xen VMs/ VMWare VM/ or HyperV VMs
        /// </summary>
        /// <remarks>Functions take no time to compute. Invoking functions in sequence to return if VM</remarks>
        /// <returns>true if Obrotro Provisioning Services (PVS)/ Xen VMWare/ HyperV in that order, false otherwise</returns>
        public static bool IsVM()
        {
                return IsXenHostedVM() || IsVMWareHostedVM() || IsHyperVHostedVM();
        }
    }
}
