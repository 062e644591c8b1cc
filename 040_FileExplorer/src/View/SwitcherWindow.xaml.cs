/*
 * Code-behind for a switcher window. Its owner places and sizes it through AdjustSize, a mouse
 * press on its button calls App.Switch, and on load the window takes the Win32 tool-window
 * extended style.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using FileExplorer.Framework;

namespace FileExplorer.View
{
    /// <summary>
    /// Interaction logic for SwitcherWindow.xaml
    /// </summary>
    public partial class SwitcherWindow : Window
    {
        public SwitcherWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Any mouse button pressed on the switcher button triggers App.Switch, and the event is
        /// not marked handled.
        /// </summary>
        private void SwitcherButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            App.Switch();
        }
        #region Methods
        /// <summary>
        /// Sets the position and size of the switcher window.
        /// </summary>
        internal void AdjustSize(int Top, int Left, int width, int height, bool trace)
        {
            this.Width = width;
            this.Height = height;
            this.Top = Top;
            this.Left = Left;
            // If layout has not yet applied the requested width, assigning the same value would
            // raise no property change, so passing through 0 forces WPF to re-apply it.
            if (this.Width != this.ActualWidth)
            {
                this.Width = 0;
                this.Width = width;
            }
            if (this.Height != this.ActualHeight)
            {
                this.Height = 0;
                this.Height = height;
            }
            // Logs the actual rendered size, not the requested size, so any mismatch shows up in
            // the trace.
            Trace.WriteLine("Switcher coordinates" + this.Top + "," + this.Left + "," + ActualWidth + "," + ActualHeight, AppComponents.SwitcherWindowView, Framework.Level.Information);
        }
        #endregion

        #region Events

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowInteropHelper wndHelper = new WindowInteropHelper(this);
            int exStyle = Win32.GetWindowLong(wndHelper.Handle, Win32.GWL_EXSTYLE);
            // OR-ing keeps the existing extended styles and only adds the tool-window flag.
            exStyle |= (int)Win32.WS_EX_TOOLWINDOW; 
            Win32.SetWindowLong(wndHelper.Handle, Win32.GWL_EXSTYLE, exStyle);
        }

        #endregion
    }
}
