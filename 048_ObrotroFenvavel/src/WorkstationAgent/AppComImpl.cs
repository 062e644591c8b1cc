/*
 * Exposes the workstation agent's application launcher to COM clients. Each method passes its
 * arguments to the launcher held by the worker state cache and returns that result unchanged, so
 * no checks or state live here.
 */
using System;
using System.Runtime.InteropServices;

using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.Fenvavel.Protocol.Worker;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    [ComVisible(true)]
    [Guid("FE216D45-CCB3-44e0-B147-1FC24C9DC1A1")]
    [ClassInterface(ClassInterfaceType.None)]
    public class AppComImpl : IAppComInterface
    {
        private IWorkerStateCache cache;

        /// <summary>
        /// The launcher is not kept here; every call reads it from the cache again.
        /// </summary>
        public AppComImpl(IWorkerStateCache cache)
        {
            this.cache = cache;
        }

        public Obrotro.Fenvavel.Protocol.Controller.ValidateAppReply GetAppLaunchInfo(string browserName)
        {
            return cache.Launcher.ValidateApp(browserName);
        }
    
        public void NotifyAppState(string browserName, Obrotro.Fenvavel.Protocol.Controller.AppState state)
        {
            cache.Launcher.UpdateAppState(browserName, state);
        }

        public Obrotro.Fenvavel.Protocol.Controller.RSAppList EnumerateRSApps()
        {
            return cache.Launcher.EnumerateRSApps();
        }
    }
}
