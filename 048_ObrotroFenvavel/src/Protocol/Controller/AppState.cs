/*
 * COM-visible enum of the two app lifecycle states: Creation and Termination.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    [Guid("9A9BFE0D-059D-42c5-9424-C58862FD3D5A")]
    [ComVisible(true)]
    public enum AppState
    {
        Creation,
        Termination
    }
}
