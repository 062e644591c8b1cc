using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    /// <summary>
    /// Interface to provide RSApp Information.
    /// </summary>
    [ComVisible(true)]
    [Guid("AC3624D1-CA09-441b-A0B3-3ED3425936E4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRSApp
    {
        /// <summary>
        /// Display name of the app.
        /// </summary>
        string DisplayName
        {
            // IUnknown COM interface: member order defines the vtable; append new members only at
            // the end.
            get;
        }

        /// <summary>
        /// Browser name of the app.
        /// </summary>
        string BrowserName
        {
            // Name passed as browserName to ValidateApp and NotifyAppState elsewhere.
            get;
        }

        /// <summary>
        /// Description of the app.
        /// </summary>
        string Description
        {
            // Vtable slot order matters.
            get;
        }

        /// <summary>
        /// Executable command line.
        /// </summary>
        string CommandLineExecutable
        {
            // Vtable slot order matters.
            get;
        }

        /// <summary>
        /// Executable command-line arguments.
        /// </summary>
        string CommandLineArguments
        {
            // Vtable slot order matters.
            get;
        }

        /// <summary>
        /// Executable Working directory.
        /// </summary>
        string WorkingDirectory
        {
            // Vtable slot order matters.
            get;
        }

        /// <summary>
        /// A flag indicating whether this app will be added in app explorer.
        /// </summary>
        bool AddToStartMenu
        {
            // Vtable slot order matters.
            get;
        }

        /// <summary>
        /// Name of app explorer folder where the apps will be added if AddToStartMenu is true.
        /// </summary>
        string StartMenuFolder
        {
            // Only meaningful when AddToStartMenu is true.
            get;
        }

        /// <summary>
        /// A flag indicating whether this app will be added to client desktop.
        /// </summary>
        bool AddToClientDesktop
        {
            // Vtable slot order matters.
            get;
        }

        /// <summary>
        /// A flag indicating whether commandline arguments are user-defined/passed-on parameters.
        /// </summary>
        bool UseArbitraryParameters
        {
            // Vtable slot order matters.
            get;
        }

        /// <summary>
        /// The app icon size.
        /// </summary>
        int IconSize
        {
            // Vtable slot order matters.
            get;
        }

        /// <summary>
        /// The icon for the app.
        /// </summary>
        byte[] Icon
        {
            // Raw icon bytes; their format is fixed by whoever builds the list.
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
            // Non-generic IList for COM marshalling.
            get;
        }
    }
}
