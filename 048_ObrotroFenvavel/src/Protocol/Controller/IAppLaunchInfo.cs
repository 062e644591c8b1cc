using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    /// <summary>
    /// Interface to provide App Launch Information.
    /// </summary>
    [ComVisible(true)]
    [Guid("8525DBDD-F5EE-4e25-B453-19E0DF3C2415")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAppLaunchInfo
    {
        /// <summary>
        /// Display name of the app.
        /// </summary>
        string DisplayName
        {
            // IUnknown-based COM interface: members form a vtable in declaration order. Reordering
            // or inserting members breaks compiled COM clients.
            get;
        }

        /// <summary>
        /// A flag indicating whether audio support is required.
        /// </summary>
        bool AudioRequired
        {
            // Vtable slot order must not change.
            get;
        }

        /// <summary>
        /// A flag indicating the required encryption level.
        /// </summary>
        int Encryption
        {
            // Int value, not an enum; its range is defined by the implementation.
            get;
        }

        /// <summary>
        /// A flag indicating whether the client has to wait for printers to be created.
        /// </summary>
        bool WaitForPrinterCreation
        {
            // Vtable slot order must not change.
            get;
        }

        /// <summary>
        /// Executable command line.
        /// </summary>
        string CommandLineExecutable
        {
            // Vtable slot order must not change.
            get;
        }

        /// <summary>
        /// Executable command-line arguments.
        /// </summary>
        string CommandLineArguments
        {
            // Vtable slot order must not change.
            get;
        }

        /// <summary>
        /// Executable Working directory.
        /// </summary>
        string WorkingDirectory
        {
            // Vtable slot order must not change.
            get;
        }

        /// <summary>
        /// The Cpu Priority level defined for the application.
        /// </summary>
        string CpuPriorityLevel
        {
            // Exposed as a string, not a number.
            get;
        }

        /// <summary>
        /// The number of file type associations configured.
        /// </summary>
        int ConfiguredFtaCount
        {
            // Reported on its own; nothing here ties it to the length of ConfiguredFtas.
            get;
        }

        /// <summary>
        /// List of file type associations.
        /// </summary>
        IList ConfiguredFtas
        {
            // Non-generic IList, so COM can marshal it; the element type is not fixed by this
            // contract.
            get;
        }



    }
}
