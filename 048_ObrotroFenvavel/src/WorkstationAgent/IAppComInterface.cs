/*
 * COM-exposed app operations keyed by browser name (launch info, state reports), plus RSApp
 * enumeration; signatures match ILauncher's ValidateApp, UpdateAppState and EnumerateRSApps.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    [ComVisible(true)]
    [Guid("545C3F7D-F845-4f1c-B1F0-0ED02B5A2556")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAppComInterface
    {
        Obrotro.Fenvavel.Protocol.Controller.ValidateAppReply GetAppLaunchInfo(string browserName);
        void NotifyAppState(string browserName, Obrotro.Fenvavel.Protocol.Controller.AppState state);
        Obrotro.Fenvavel.Protocol.Controller.RSAppList EnumerateRSApps();
    }
}
