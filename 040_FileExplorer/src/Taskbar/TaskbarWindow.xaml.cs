using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;
using FileExplorer.Model;
using FileExplorer.Framework;
using System.Runtime.InteropServices;

namespace FileExplorer.Taskbar
{
    /// <summary>
    /// The task bar window. Provides a functional task bar as well as a fancy pull-down task bar.
    /// </summary>
    public partial class TaskbarWindow : Window
    {
        /// <summary>
        /// Passed to TaskbarViewModel as its maxHeight, so Toggle sets HeightValue to this value.
        /// </summary>
        private static double TASKBAR_HEIGHT = -1;
        private TaskbarViewModel _tvm;

        /// <summary>
        /// Represents the scrollbar of the double pull taskbar (note, not the single pull taskbar)
        /// </summary>
        private ScrollViewer listViewScrollViewer;

        /// <summary>
        /// Default constructor for a task bar window
        /// </summary>
        public TaskbarWindow()
        {
            // Needed for XAML
            this.InitializeComponent();

            // Window_Loaded from XAML is attached inside InitializeComponent, before this handler,
            // so it runs first on Loaded.
            this.Loaded += new RoutedEventHandler(TaskbarWindow_Loaded);
            // TaskbarWindow_SizeChanged goes through App.taskbar, so that must refer to this window
            // before the first size change.
            this.SizeChanged += new SizeChangedEventHandler(TaskbarWindow_SizeChanged);

            // Sort descriptions are cleared next so the ListBox shows RunningApps in the order
            // UpdateRunningApps builds. A sort description would override that order. They are
            // cleared again on Loaded.
            Trace.WriteLine("TaskbarWindow(): Size change has completed.", AppComponents.TaskbarView, Level.Information);

            // Clear any related sort descriptions
            RunningAppsView.Items.SortDescriptions.Clear();
            Trace.WriteLine("TaskbarWindow(): Sort Deskription has completed.", AppComponents.TaskbarView, Level.Information);


            // Build the TaskbarViewModel for the ListBox
            _tvm = new TaskbarViewModel(TASKBAR_HEIGHT, this);
            // The view model exists before DataContext is set below, so the RunningApps,
            // CurrentApp and IsScrollable bindings resolve against it from the start.
            Trace.WriteLine("TaskbarWindow(): Taskbar View has been created..", AppComponents.TaskbarView, Level.Information);            

            // Tell the Pull-down Taskbar to use the View Model
            this.DataContext = _tvm;

            Trace.WriteLine("TaskbarWindow(): has completed.", AppComponents.TaskbarView, Level.Information);
        }

        /// <summary>
        /// Synchronous version of DockChamTaskBar: It tries up to 3 times to dock the task bar
        /// until docking is confirmed.
        /// </summary>
        /// <returns>Returns true once the task bar is docked, false after 3 failed attempts.</returns>
        public bool DockChamTaskBarSynch() { 
            Trace.WriteLine("DockChamTaskBarSynch ENTER", AppComponents.TaskbarView, Level.Information);
            bool result = false;
            // The calling (UI) thread is blocked while it tries; each failed attempt re-issues
            // SetAppBar. After a failure the ResizeToResolution thread docks again on a later pass.
            for (int attempt = 0; attempt < 3; attempt++) { 
                //Call DockChamTaskBar to make an attempt
                DockChamTaskBar();
                //Make a synchronous call for the result
                result = NativeMethods.Ischamtaskbardocked(10000);
                if (result) {
                    //If we got sucess, then we are happy
                    break;
                } else { 
                    //If failure, then slow us down a little
                    System.Threading.Thread.Sleep(500);          
            }
            }
            Trace.WriteLine("DockChamTaskBarSynch EXIT", AppComponents.TaskbarView, Level.Information);
            return result;
        }

        public void DockChamTaskBar()
        {
            // Registers the window as an app bar on the bottom edge; ABEdge.None in
            // UndockChamTaskBar releases that space.
            AppBarFunctions.SetAppBar(this, Win32.ABEdge.Bottom);
        }

        public void UndockChamTaskBar()
        {

            AppBarFunctions.SetAppBar(this, Win32.ABEdge.None);
        }

        /// <summary>
        /// Once loaded, locate the list's scroll viewer, clear sorting and grouping,
        /// hook the window procedure and store the window handle.
        /// </summary>
        /// <param name="sender">The window</param>
        /// <param name="e">Event information</param>
        void TaskbarWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded because the ListBox template must be applied first; FindScroll's
            // VisualTreeHelper.GetChild throws when the ListBox has no visual children yet. A null
            // result is tolerated by ScrollLeft and ScrollRight.
            listViewScrollViewer = FindScroll();

            // Clear any related sort descriptions
            RunningAppsView.Items.SortDescriptions.Clear();
            RunningAppsView.Items.GroupDescriptions.Clear();


            this.Activate();
            //Catch the WndProc implementation
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            // PresentationSource and the window handle exist only once the window is shown, which
            // is why the hook and App.taskbarhandle are set here.
            source.AddHook(WndProc);

            //Store the window handle
            App.taskbarhandle = new WindowInteropHelper(this).Handle;
        }

        /// <summary>
        /// Window message hook; quits the application when the registered shutdown message arrives.
        /// </summary>
        /// <param name="hwnd">The window handle</param>
        /// <param name="msg">The message ID</param>
        /// <param name="wParam">unused</param>
        /// <param name="lParam">unused</param>
        /// <param name="handled">unused</param>
        /// <returns>Always IntPtr.Zero</returns>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            //Check shutdown message
            if (msg == App.shutdownmessageid)
            {
                Trace.WriteLine("WndProc-I got the Registered message to shutdown", AppComponents.TaskbarViewModel, Level.Information);
                App.Quit();
                
            }
            // handled is never set, so every message, the shutdown one included, still goes on to
            // default processing.
            return IntPtr.Zero;
        }

        #region TaskbarWindow XAML Event Handlers
        /// <summary>
        /// Hides or expands the pull taskbar based on the value of TaskbarViewModel.Visible
        /// </summary>
        /// <param name="sender">TaskbarWindow, the pull taskbar UI</param>
        /// <param name="e">Event Information</param>
        private void TaskbarLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            _tvm.Toggle();
        }

        /// <summary>
        /// Hides the pull taskbar only by tapping on a part of the screen not part of the pull taskbar
        /// </summary>
        /// <param name="sender">The window</param>
        /// <param name="e">Event Information</param>
        private void DimPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _tvm.Hide();

        }

        /// <summary>
        /// If an application is tapped but it is not the current application, that application is switched to.
        /// Otherwise, we will try to switch to the application. (This could put the taskbar behind or in from of the switched to app)
        /// </summary>
        /// <param name="sender">The form</param>
        /// <param name="e">Event Information</param>
        private void label_MouseClick(object sender, MouseButtonEventArgs e)
        {
            // Compares by reference. Both branches end in SwitchToCurrent; a tap on a different
            // app first makes it CurrentApp, and a tap on the current one switches to it again.
            if ((sender as Label).DataContext as RunningApp != _tvm.CurrentApp)
            {
                _tvm.CurrentApp = (sender as Label).DataContext as RunningApp;
                _tvm.SwitchToCurrent();
            }
            else
            {
                _tvm.SwitchToCurrent();

            }
        }

        /// <summary>
        /// Ignore right-clicks
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void label_RightMouseClick(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Sets the TaskbarWindowModel current app to null and switches to the desktop.
        /// </summary>
        /// <param name="sender">The Form</param>
        /// <param name="e">Event Information</param>
        private void Desktop_Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _tvm.SwitchToDesktop();
            // -1 clears the list's selection highlight.
            RunningAppsView.SelectedIndex = -1;
        }
        #endregion

        #region Scroll Left Function
        /// <summary>
        /// Tap event for the left arrow to scroll the apps display
        /// </summary>
        private void label_LeftArrow_MouseClick(object sender, MouseButtonEventArgs e)
        {
            ScrollLeft();
        }

        /// <summary>
        /// Not used by touch to scroll event
        /// </summary>
        internal void ScrollLeft()
        {
            // The ScrollViewer offset and LeftMostApp are kept separately. The viewer may be
            // missing, but the counter is still clamped at 0 and the arrows recomputed.
            if (listViewScrollViewer != null) {
                listViewScrollViewer.LineLeft();
            }
            if (_tvm.LeftMostApp > 0) {
                _tvm.LeftMostApp--;
            }
            _tvm.UpdateIsScrollable();
        }

        #endregion

        #region Scroll Right Function
        /// <summary>
        /// Tap event for the right arrow to scroll the apps display
        /// </summary>
        private void label_RightArrow_MouseClick(object sender, MouseButtonEventArgs e)
        {
            ScrollRight();
        }

        /// <summary>
        /// Not used by touch to scroll event
        /// </summary>
        internal void ScrollRight()
        {
            if (listViewScrollViewer != null) {
                listViewScrollViewer.LineRight();                
            }
            // Advances only while apps remain past the page. With 10 apps and MaxAppInPage 8,
            // LeftMostApp goes 0, 1, 2 and stops, since 2 + 8 is not below 10.
            if(_tvm.LeftMostApp + _tvm.MaxAppInPage < _tvm.RunningApps.Count)
            {
                _tvm.LeftMostApp++;
            }
            _tvm.UpdateIsScrollable();
        }
        #endregion

        #region Keyboard Handlers
        /// <summary>
        /// Left and right arrow keys page the main window instead of scrolling the taskbar;
        /// up and down presses are swallowed.
        /// </summary>
        /// <param name="sender">ListView</param>
        /// <param name="e">Keyboard event information</param>
        private void RunningAppsView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The same handler is attached to the window and the ListBox. PreviewKeyDown tunnels
            // from the window first, and once Handled is set the ListBox copy is skipped, so each
            // key pages only once.
            if (e.Key == System.Windows.Input.Key.Left) {
                e.Handled = true;
                App.cham.NextPage();                               
            } else if (e.Key == System.Windows.Input.Key.Right) {
                e.Handled = true;
                App.cham.PrevPage();                
            }
            //Swallow up/down presses
            if (e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down)
            {
                
                e.Handled = true;
            }
        }

        #endregion

        #region Helper functions for scroll repositioning

        /// <summary>
        /// Recursively get the element in the visual tree for a type parameter.
        /// </summary>
        /// <typeparam name="T">Type to find</typeparam>
        /// <param name="element">Element in a tree to search from</param>
        /// <returns>Visual element of type T</returns>
        private T GetVisualChild<T>(DependencyObject element) where T : Visual
        {
            // Depth-first search that returns the element itself when it already is a T, otherwise
            // the first match among its descendants, or default(T) when none exists.
            if (element == null) { return (default(T)); }

            T child = element as T;
            if (child == null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
                {
                    DependencyObject childElement = VisualTreeHelper.GetChild(element, i);

                    child = GetVisualChild<T>(childElement);
                    if (child != null)
                    {
                        break;
                    }
                }
            }
            return child;
        }

        /// <summary>
        /// Gets the Scrollable statics
        /// </summary>
        /// <returns>Returns a ScrollViewer or null</returns>
        private ScrollViewer FindScroll()
        {
            // In the case of the ListBox,
            // The container is the Border, and our first child is the ScrollViewer
            Border container = VisualTreeHelper.GetChild(RunningAppsView, 0) as Border;
            // Relies on the default ListBox template, whose first visual child is a Border
            // wrapping the ScrollViewer; any other template shape yields null.
            if (container != null)
            {
                ScrollViewer content = container.Child as ScrollViewer;
                if (content != null)
                    return content;
                return null;
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Hide window from Alt-Tab
        /// </summary>
        /// <param name="sender">The window</param>
        /// <param name="e">The event information</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var helper = new WindowInteropHelper(this);
            // Read-modify-write keeps the existing extended styles; WS_EX_TOOLWINDOW is what keeps
            // the window out of Alt-Tab.
            int exStyle = Win32.GetWindowLong(helper.Handle, Win32.GWL_EXSTYLE);
            exStyle |= (int)Win32.WS_EX_TOOLWINDOW;
            Win32.SetWindowLong(helper.Handle, Win32.GWL_EXSTYLE, exStyle);
        }

        /// <summary>
        /// Track when the container ListBox size changes, causing an additional app fit
        /// </summary>
        /// <param name="sender">The window</param>
        /// <param name="e">The event information</param>
        private void TaskbarWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // UpdateIsScrollable sizes the page from the primary screen width, not from this
            // window's size.
            App.taskbar._tvm.UpdateIsScrollable();
            Trace.WriteLine("Taskbar SizeChanged event triggered UpdateIsScrollable", AppComponents.TaskbarView, Level.Information);
        }

        /// <summary>
        /// Return the previously selected app to a transparent state
        /// </summary>
        /// <param name="sender">The label</param>
        /// <param name="e">The event information</param>
        private void RunningAppLabel_LostFocus(object sender, RoutedEventArgs e)
        {
            // A new transparent brush replaces whatever highlight the label had.
            if (sender is Label)
            {
                (sender as Label).Background = new SolidColorBrush(Colors.Transparent);
            }
        }

        /// <summary>
        /// Track when selection changes on the taskbar
        /// </summary>
        /// <param name="sender">The control</param>
        /// <param name="e">The event info</param>
        private void RunningAppsView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a single added item is handled; clearing the selection or multi-select changes
            // are ignored. Items are matched by window handle, not by reference.
            if (e.AddedItems.Count == 1)
            {
                for (int i = 0; i < RunningAppsView.Items.Count; i++)
                {
                    // Make sure its a running app class and the handle pointers are the same
                    if (e.AddedItems[0] is RunningApp && RunningAppsView.Items[i] is RunningApp && 
                        ((RunningApp)RunningAppsView.Items[i]).Handle == ((RunningApp)e.AddedItems[0]).Handle)
                    {
                        // Slides the page forward when the selected item lies past its right edge.
                        _tvm.SlideForPartiallyVisibleItem(i);
                        return;
                    }
                }
            }
        }
    }


}
