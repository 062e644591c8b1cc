/*
 * Tracks the desktop's top-level windows by polling on a background worker and turns the
 * differences between polls into Added, Removed and Updated notifications. In each round where
 * App.chameleonMode is set, GetAllWindows fills iNewWindowList keyed by window handle. The Fire
 * methods then compare it with iOldWindowList, the last known state, and update that dictionary as
 * they go. Each change is posted to the dispatcher given to the constructor, so RunningAppChanged
 * subscribers run on that dispatcher's thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using FileExplorer.Framework;
using FileExplorer.Taskbar;

namespace FileExplorer.Model
{
    internal class TaskBarModel
    {
        public delegate void NotifyRunningAppChanged(object sender, RunningAppChangedEventArgs e);

        /// <summary>
        /// Subscriptions made through the public RunningAppChanged accessors land in this private
        /// event, which is raised only from OnRunningAppChanged.
        /// </summary>
        private event NotifyRunningAppChanged InnerRunningAppChanged;

        public event NotifyRunningAppChanged RunningAppChanged
        {
            add { InnerRunningAppChanged += value; }
            remove { InnerRunningAppChanged -= value; }
        }

        private void OnRunningAppChanged(RunningAppChangedEventArgs e)
        {
            if (null != InnerRunningAppChanged)
            {
                InnerRunningAppChanged(this, e);
            }
        }

        /// <summary>
        /// Last known windows by handle; read and written only by the polling thread.
        /// </summary>
        Dictionary<IntPtr, RunningApp> iOldWindowList = new Dictionary<IntPtr, RunningApp>();

        Dictionary<IntPtr, RunningApp> iNewWindowList = new Dictionary<IntPtr, RunningApp>();

        /// <summary>
        /// Collects closed windows first, because removing from iOldWindowList while enumerating it
        /// would throw.
        /// </summary>
        List<RunningApp> iClosedAppsList = new List<RunningApp>();

        private Dispatcher dispatcher;

        public TaskBarModel(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// pollingTime is the sleep in milliseconds before each round; the worker's loop never
        /// ends, so the completion handler is never reached.
        /// </summary>
        public void StartLoadingAppsAsync(int pollingTime)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                LoadRunningApps((int)e.Argument);
            };

            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
            };

            worker.RunWorkerAsync(pollingTime);
        }

        private void LoadRunningApps(int pollingTime)
        {
            // Do not remove this infinite loop, this is required  
            while (true)
            {
                try
                {
                    Thread.Sleep(pollingTime);

                    // When chameleonMode is off, the round only sleeps and the last known list
                    // stays as it was.
                    if (App.chameleonMode)
                    {
                        IEnumerable<RunningApp> windows = TaskBarModelStatic.GetAllWindows(true);

                        iNewWindowList.Clear();

                        foreach (RunningApp window in windows)
                        {
                            // Dictionary.Add throws on a repeated handle; the exception is logged
                            // below and that round ends before any events fire.
                            iNewWindowList.Add(window.Handle, window);
                        }

                        // Removals run first, then additions, then updates, which only look at
                        // handles present in both lists.
                        FireRemovedEvents();

                        FireAddedEvents();

                        FireUpdatedEvents();
                    }
                }
                catch (NullReferenceException nre)
                {
                    Trace.WriteLine("LoadRunningApps-Null Exception found in TaskBar Model:" + nre.ToString (), AppComponents.TasbarModel, Level.Error);
                }
                catch (Exception taskEx)
                {
                    Trace.WriteLine("LoadRunningApps-Exception in Taskbar Model:" + taskEx.ToString(), AppComponents.TasbarModel, Level.Error);
                }
            }
        }

        private void FireAddedEvents()
        {
            foreach (KeyValuePair<IntPtr, RunningApp> pair in iNewWindowList)
            {
                if (!iOldWindowList.ContainsKey(pair.Key))
                {
                    iOldWindowList.Add(pair.Key, pair.Value);
                    FireEventGeneric(pair.Value, RunningAppState.Added);
                }
            }
        }

        private void FireRemovedEvents()
        {

            iClosedAppsList.Clear();

            foreach (KeyValuePair<IntPtr, RunningApp> pair in iOldWindowList)
            {
                if (!iNewWindowList.ContainsKey(pair.Key))
                {
                    iClosedAppsList.Add(pair.Value);
                }
            }

            foreach (var closedWindow in iClosedAppsList)
            {
                iOldWindowList.Remove(closedWindow.Handle);
                FireEventGeneric(closedWindow, RunningAppState.Removed);
            }
        }

        private void FireUpdatedEvents()
        {
            foreach (KeyValuePair<IntPtr, RunningApp> pair in iNewWindowList)
            {
                if (iOldWindowList.ContainsKey(pair.Key))
                {
                    // If RunningApp.CompareTo reports them equal, no event is raised; otherwise
                    // the stored entry is replaced by the new object and Updated is raised.
                    if (pair.Value.CompareTo(iOldWindowList[pair.Key]) == 0)
                    {
                        continue;
                    }
                    else
                    {
                        iOldWindowList[pair.Key] = pair.Value;
                    }
                    FireEventGeneric(pair.Value, RunningAppState.Updated);
                }
            }
        }

        private delegate void UpdateImages(RunningApp myapp, RunningAppState mystate);

        private void FireEventGeneric(RunningApp app, RunningAppState state)
        {
            // BeginInvoke queues the call and returns at once, so the polling thread does not wait
            // for subscribers; app and state are passed along as the delegate's arguments.
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new UpdateImages(
                delegate(RunningApp myapp, RunningAppState mystate)
                {
                    OnRunningAppChanged(new RunningAppChangedEventArgs(myapp, mystate));
                }
            ), app, state);
        }

        internal static class TaskBarModelStatic
        {
            public static ObservableCollection<RunningApp> GetAllWindows(bool useProcessTime)
            {
                ObservableCollection<RunningApp> windows = new ObservableCollection<RunningApp>();
                StringBuilder buffer = new StringBuilder(Win32.MAX_WINDOW_CAPTIONLENGTH);

                // EnumWindows calls the delegate once per top-level window; all calls share one
                // caption buffer sized to Win32.MAX_WINDOW_CAPTIONLENGTH and one collection, and
                // the result of DoEnumWindows is returned to EnumWindows as the callback's answer.
                Win32.EnumWindows(new Win32.EnumWindowsCallback(
                    delegate(IntPtr hwnd, int lParam)
                    {
                        object wrapper = new object();
                        HandleRef handle = new HandleRef(wrapper, hwnd);
                        return NativeMethods.DoEnumWindows(handle, buffer, windows, useProcessTime);
                    }
                ), 0);

                return windows;
            }
        }
    }

    #region RunningAppChangedEventArgs
    class RunningAppChangedEventArgs : IDisposable
    {
        public RunningApp App { get; private set; }
        public RunningAppState AppState { get; private set; }

        public RunningAppChangedEventArgs(RunningApp app, RunningAppState state)
        {
            App = app;
            AppState = state;
        }

        /// <summary>
        /// Only drops the reference to the app; AppState keeps its value.
        /// </summary>
        public void Dispose()
        {
            App = null; 
        }
    }
    #endregion
}
