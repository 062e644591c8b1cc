using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Threading;
using FileExplorer.Model;
using FileExplorer.Framework;
using FileExplorer.ViewModel;
using System.Linq;
using System.Windows.Interop;
using System.Windows;
using System.Windows.Media.Animation;

namespace FileExplorer.Taskbar
{
    /// <summary>
    /// Represents the view model for TaskbarWindow XAML
    /// </summary>
    class TaskbarViewModel : ViewModelBase
    {
        /// <summary>
        /// Property backings
        /// </summary>
        private Double _maxHeight = 0.0D;
        /// <summary>
        /// Starts at -1, so Visible is true until Hide sets the height to 0.
        /// </summary>
        private Double _height = -1;
        private ObservableCollection<RunningApp> _runningApps;
        private RunningApp _currentApp;
        private Dispatcher _dispatcher;
        private TaskbarWindow _tw;


        /// <summary>
        /// Watches for new application creation.
        /// </summary>
        TaskBarModel appwatcher;

        bool _isScrollableLeft;
        bool _isScrollableRight;
        int _leftMostApp;
        int _maxAppInPage;

        /// <summary>
        /// Determines whether task bar contents are visible.
        /// Property backings and initing of defaults
        /// </summary>
        /// <param name="maxHeight">Height desired</param>
        /// <param name="tw">The TaskbarWindow</param>
        public TaskbarViewModel(Double maxHeight, TaskbarWindow tw)
        {
            // Kept only for Toggle to restore.
            _maxHeight = maxHeight;
            _tw = tw;
            _dispatcher = tw.Dispatcher;

            // Initializse running application watcher, specify the dispatcher that created this pull-down ViewModel.
            appwatcher = new TaskBarModel(_dispatcher);
            //Start it up
            appwatcher.StartLoadingAppsAsync(1000);

            // Register to listen to this application watcher changes and use the delegated method.
            appwatcher.RunningAppChanged += new TaskBarModel.NotifyRunningAppChanged(appwatcher_RunningAppChanged);

            // Other defaults
            LeftMostApp = 0;
        }

        /// <summary>
        /// Toggle the height of the pull-down taskbar
        /// </summary>
        internal void Toggle()
        {
            // Only an exact 0 counts as hidden; any other height, including the initial -1, makes
            // Toggle hide.
            if (this.HeightValue == 0.0)
            {
                this.HeightValue = _maxHeight;
            }
            else
            {
                this.Hide();
            }
        }

        /// <summary>
        /// Hide the pull-down taskbar
        /// </summary>
        internal void Hide()
        {
            this.HeightValue = 0.0;
        }

        /// <summary>
        /// Switch to the app that is currently in the form.
        /// 
        /// </summary>
        internal void SwitchToCurrent()
        {
            if (CurrentApp != null)
            {
                string windowstate = NativeMethods.GetWindowState(CurrentApp.Handle);

                // SW_RESTORE brings a minimized window back to its previous size; SW_SHOW leaves a
                // normal or maximized window in its state.
                if (windowstate == "MIN")
                {
                    //If minimized, restore the window
                    Win32.ShowWindow(CurrentApp.Handle, Win32.SW_RESTORE);
                }
                else
                {
                    //else just show it
                    Win32.ShowWindow(CurrentApp.Handle, Win32.SW_SHOW);
                }
                
                // Windows may refuse the foreground change when this process is not allowed to set
                // the foreground window.
                Win32.SetForegroundWindow(CurrentApp.Handle);
            }
        }

        /// <summary>
        /// Switch to the desktop by activating the Chameleon Form and the taskbar
        /// </summary>
        internal void SwitchToDesktop()
        {
            // The taskbar is activated last so it ends up active above the main window.
            App.cham.Activate();
            App.taskbar.Activate();
        }

        /// <summary>
        /// Set the Taskbar to be the focus as the main display. could be useful in AltTab scenarios.
        /// </summary>
        internal void TaskbarToFront()
        {
            BringTaskbarToFront();
        }

        /// <summary>
        /// Report to the TaskbarViewModel any app changes that occured. We modify the running-apps list here.
        /// We will distinquish between apps added, apps changed, and app removed conditions.
        /// </summary>
        /// <param name="sender">Event trigger</param>
        /// <param name="e">Event parameters, should the state be added, changed, or removed, and the app involved</param>
        void appwatcher_RunningAppChanged(object sender, RunningAppChangedEventArgs e)
        {
            try
            {
                // Any exception below is logged and swallowed, and RunningApps change notification
                // is still raised afterwards. The branches use the field directly; it is created
                // by the RunningApps getter.
                if (e.AppState == RunningAppState.Added)
                {
                    Framework.Trace.WriteLine("appwatcher_RunningAppChanged-Application Added " + ", Title: " + e.App.Title + " Time: " + e.App.Time + " Module: " + e.App.WindowModuleFileName, AppComponents.TaskbarViewModel, Level.Verbose);
                    // Appended first, then UpdateRunningApps moves it into its start-time slot.
                    _runningApps.Add(e.App);
                    UpdateIsScrollable();
                    UpdateRunningApps();
                }
                else if (e.AppState == RunningAppState.Updated)
                {
                    for (int i = 0; i < _runningApps.Count; i++)
                    {
                        // Only the first entry with the same handle is updated, and an unknown
                        // handle is ignored. Values are copied onto the existing instance so bound
                        // items refresh in place. An update does not re-sort.
                        if (_runningApps[i].Handle == e.App.Handle)
                        {
                            Framework.Trace.WriteLine("appwatcher_RunningAppChanged-Application changed, " + "Title: " + e.App.Title + " Time: " + e.App.Time + " Module: " + e.App.WindowModuleFileName, AppComponents.TaskbarViewModel, Level.Verbose);
                            _runningApps[i].IconSrc = e.App.IconSrc;
                            _runningApps[i].PsStartTime = e.App.PsStartTime;
                            _runningApps[i].Time = e.App.Time;
                            _runningApps[i].Title = e.App.Title;
                            _runningApps[i].WindowModuleFileName = e.App.WindowModuleFileName;
                            break;
                        }
                    }
                }
                else if (e.AppState == RunningAppState.Removed)
                {
                    for (int i = 0; i < _runningApps.Count; i++)
                    {
                        if (_runningApps[i].Handle == e.App.Handle)
                        {
                            // After a removal the list is re-sorted and the page pulled back if it
                            // now runs past the end.
                            _runningApps.Remove(_runningApps[i]);
                            Framework.Trace.WriteLine("appwatcher_RunningAppChanged-Application Removed, " + "Title: " + e.App.Title + " Time: " + e.App.Time + " Module: " + e.App.WindowModuleFileName, AppComponents.TaskbarViewModel, Level.Verbose);
                            UpdateRunningApps();
                            SlideViewable();
                            break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Framework.Trace.WriteLine("appwatcher_RunningAppChanged-EXCEPTION:" + ex.ToString(), AppComponents.TaskbarViewModel, Level.Error);
            }
            OnPropertyChanged("RunningApps");
        }

        /// <summary>
        /// Helper function to sort running application icons in task bar by start time,
        /// keeping instances of the same program next to each other
        /// </summary>
        void UpdateRunningApps()
        {
            // Sorts by start time, then rebuilds so each app goes right after the first run of its
            // module. Start order A1, B1, A2, C1 (A and B being modules) becomes A1, A2, B1, C1.
            // Groups keep their first instance's start order.
            List<RunningApp> appList = _runningApps.ToList<RunningApp>();
            appList.Sort(RunningApp.TimeComparator);
            _runningApps.Clear();
            /*
             * OrderList by process start time and put it into observableCollection
             */
            foreach (RunningApp app in appList)
            {
                Boolean isAdded = false;
                for (int i = 0; i < _runningApps.Count; i++)
                {
                    // Exact, case-sensitive string equality, so module names differing only in
                    // case form separate groups.
                    if (_runningApps[i].WindowModuleFileName == app.WindowModuleFileName)
                    {
                        while(i < _runningApps.Count && _runningApps[i].WindowModuleFileName == app.WindowModuleFileName)
                        {
                            i++; 
                        }
                        // When the matching run reaches the end, i equals Count, the outer loop
                        // ends, and the app is appended below.
                        if (i != _runningApps.Count)
                        {
                            _runningApps.Insert(i, app);
                            isAdded = true;
                            break;
                        }
                        
                    }
                }
                if (!isAdded)
                {
                    _runningApps.Add(app);
                }
               
            }
        }

        /// <summary>
        /// Resets the slider in case an app closing makes live scroll area larger than the number of apps in the running app model
        /// </summary>
        internal void SlideViewable()
        {
            // Steps back one position per removal. With 10 apps, page 8 and LeftMostApp 2, closing
            // one app gives 2 + 8 > 9, so LeftMostApp becomes 1.
            if (LeftMostApp > 0 && LeftMostApp + MaxAppInPage > RunningApps.Count)
            {
                _tw.ScrollLeft();
            }
            UpdateIsScrollable();
        }

        /// <summary>
        /// Called when the viewer clicks on a partially visible item
        /// </summary>
        internal void SlideForPartiallyVisibleItem(int index)
        {
            //We have to check if there is another hidden item to slide into
            if (index >= LeftMostApp + MaxAppInPage && LeftMostApp + 1 < RunningApps.Count)
            {
                // With LeftMostApp 0 and MaxAppInPage 8, selecting index 8 moves LeftMostApp to 1.
                // Only the counter and arrows change here; the ScrollViewer offset stays as is.
                LeftMostApp += 1;
                UpdateIsScrollable();
            }
        }

        /// <summary>
        /// Calculate the visibility of the left and right scroll buttons. UpdateIsScrollable() occurs
        /// - When items are added and removed
        /// - When the box is scrolled left or right
        /// - When the box is scrolled by the ScrollViewer mouse function
        /// - When the main window is resized
        /// </summary>
        internal void UpdateIsScrollable()
        {
            System.Windows.Forms.Screen s = System.Windows.Forms.Screen.PrimaryScreen;
            System.Drawing.Rectangle size = s.Bounds;

            //This is the number of apps * button width + close button and clock
            int taskbarWidth = RunningApps.Count * 132 + 106;

            Trace.WriteLine("UpdateIsScrollable: " + RunningApps.Count + " Apps, Taskbar/Screen: " + taskbarWidth + "/" + size.Width, AppComponents.TaskbarViewModel, Level.Verbose);

            // 132 must match the Label width in RunningAppTemplate, and 106 is the reserved width.
            // A 1366-wide screen gives floor(1260 / 132) = 9 apps per page.
            MaxAppInPage = (int)Math.Floor((size.Width - 106) / 132.0);
            IsScrollableLeft = LeftMostApp > 0;
            // With 10 apps, 9 per page and LeftMostApp 0, only the right arrow shows; after one
            // step right, 1 + 9 is not below 10, so only the left arrow shows.
            IsScrollableRight = LeftMostApp + MaxAppInPage < RunningApps.Count;

            // The IsScrollable setters raise nothing, so these explicit notifications are what
            // update the arrow bindings.
            OnPropertyChanged("IsScrollableLeft");
            OnPropertyChanged("IsScrollableRight");

            Trace.WriteLine("UpdateIsScrollableLeft is set to " + IsScrollableLeft.ToString() + " AppCount is " + RunningApps.Count, AppComponents.TaskbarViewModel, Level.Verbose);
            Trace.WriteLine("UpdateIsScrollableRight is set to " + IsScrollableRight.ToString() + " AppCount is " + RunningApps.Count, AppComponents.TaskbarViewModel, Level.Verbose);
        }

        #region Z-order Management

        /// <summary>
        /// Brings the taskbar window to the top via the dispatcher.
        /// </summary>
        private void BringTaskbarToFront()
        {
            try
            {
                // BeginInvoke only queues the delegate; the try covers queuing, not exceptions
                // thrown later inside DoBringTaskbarToFront.
                _dispatcher.BeginInvoke
                (DispatcherPriority.Normal, (Action)delegate () {    
                    DoBringTaskbarToFront();
                });
            }
            catch (Exception e)
            {
                Trace.WriteLine("BringTaskbarToFront-EXCEPTION:" + e.ToString(), AppComponents.TaskbarViewModel, Level.Error);
            }
        }

        /// <summary>
        /// Gets the current window handle and sets the handle this window to the foreground.
        /// Because the option Bring To Window is not available, this is an acceptable substitute.
        /// </summary>
        private void DoBringTaskbarToFront()
        {
            //Get taskbar window
            IntPtr TaskbarHandle = new WindowInteropHelper(_tw).Handle;
            
            //Get last window
            IntPtr foregroundWindowHandle = Win32.GetForegroundWindow();
            // Raises the taskbar in z-order, then hands the foreground back to the window that had
            // it, so the user's active window keeps focus.
            Win32.BringWindowToTop(TaskbarHandle);

            //Ensure we only set what was front window back to front
            Win32.SetForegroundWindow(foregroundWindowHandle);
        }

        #endregion

        #region Properties
        public bool Visible
        {
            get
            {
                // True for any non-zero height, including the initial -1.
                return (this.HeightValue != 0) ? true : false;
            }
        }
        /// <summary>
        /// These four setters raise no PropertyChanged; callers must raise it, as
        /// UpdateIsScrollable does for the arrows.
        /// </summary>
        public bool IsScrollableLeft
        {
            get
            {
                return _isScrollableLeft;
            }
            set
            {
                _isScrollableLeft = value;
            }
        }
        public bool IsScrollableRight
        {
            get
            {
                return _isScrollableRight;
            }
            set
            {
                _isScrollableRight = value;
            }
        }
        public int LeftMostApp
        {
            get
            {
                return _leftMostApp;
            }
            set
            {
                _leftMostApp = value;
            }
        }
        public int MaxAppInPage
        {
            get
            {
                return _maxAppInPage;
            }
            set
            {
                _maxAppInPage = value;
            }
        }
        public Double HeightValue
        {
            get
            {
                return _height;
            }
            set
            {
                // Visible is derived from HeightValue, so both notifications are raised together.
                _height = value;
                OnPropertyChanged("HeightValue");
                OnPropertyChanged("Visible");
            }
        }
        public ObservableCollection<RunningApp> RunningApps
        {
            get
            {
                // Created on first read. The setter replaces the whole collection, and the bound
                // ListBox follows the notification.
                if (_runningApps == null)
                {
                    _runningApps = new ObservableCollection<RunningApp>();
                }
                return _runningApps;
            }
            set
            {
                _runningApps = value;
                OnPropertyChanged("RunningApps");
            }
        }
        public RunningApp CurrentApp
        {
            get
            {
                return _currentApp;
            }
            set
            {
                // Setting this does not switch windows; callers follow it with SwitchToCurrent.
                _currentApp = value;
                OnPropertyChanged("CurrentApp");
            }
        }
        #endregion
	}
}
