using System;
using System.Windows;
using System.Windows.Input;
using FileExplorer.Framework;
using FileExplorer.ViewModel;

namespace FileExplorer.View
{
    /// <summary>
    /// The touch desktop: the items of the user's Desktop folder in pages of 24, beside the pinned
    /// (quick launch) and most used programs. A tap opens a file, or a folder in the
    /// ChameleonModal; a horizontal swipe turns the page.
    /// </summary>
    public partial class ChameleonWindow : Window
    {
        /// <summary>
        /// Marks, in a ChameleonModal alias dictionary, a folder that leads nowhere.
        /// </summary>
        public const string NULLPATH = "NULLPATH";

        /// <summary>Horizontal distance in pixels from which a drag counts as a swipe.</summary>
        private const double SWIPE_DISTANCE = 100;

        private ExplorerWindowViewModel _viewModel;
        private Point? swipeStart;

        public ChameleonWindow()
        {
            InitializeComponent();
            Background = RegistryHelper.GetSystemColor();
            ComputerLabel.Content = Properties.Resources.My_Computer_String;

            _viewModel = new ExplorerWindowViewModel(null, null);
            this.DataContext = _viewModel;
            // Setting the directory reads its items and shows the first page.
            _viewModel.CurrentDirectory = new DirInfo(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        }

        #region Methods
        /// <summary>
        /// Sets the position and size of the desktop window.
        /// </summary>
        internal void AdjustSize(int Top, int Left, int width, int height, bool trace)
        {
            this.Width = width;
            this.Height = height;
            this.Top = Top;
            this.Left = Left;
            if (trace)
            {
                Trace.WriteLine("Chameleon coordinates" + this.Top + "," + this.Left + "," + width + "," + height, AppComponents.ChameleonWindowView, Level.Information);
            }
        }

        internal void NextPage()
        {
            _viewModel.DirViewVM.GoToNextPage();
        }

        internal void PrevPage()
        {
            _viewModel.DirViewVM.GoToPrevPage();
        }

        /// <summary>
        /// Opens the modal explorer on a folder (desktop mode) or, with null, on the drive list.
        /// </summary>
        private void OpenModal(DirInfo di, bool desktopMode)
        {
            ChameleonModal modal = new ChameleonModal(this);
            modal.OpenWithPath(di, desktopMode);
            modal.ShowDialog();
        }
        #endregion

        #region Events
        private void item_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The empty slots that fill up a page have no item.
            DirInfo di = ((FrameworkElement)sender).DataContext as DirInfo;
            if (di == null)
                return;

            e.Handled = true;
            if (di.IsFolder)
            {
                OpenModal(di, true);
            }
            else
            {
                _viewModel.DirViewVM.CurrentItem = di;
                _viewModel.DirViewVM.OpenCurrentObject();
            }
        }

        private void ComputerLabel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OpenModal(null, false);
        }

        private void Pages_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            swipeStart = e.GetPosition(this);
        }

        /// <summary>
        /// A swipe to the left shows the next page, to the right the previous one; a swipe is
        /// handled here so it opens no item.
        /// </summary>
        private void Pages_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (swipeStart == null)
                return;

            double dx = e.GetPosition(this).X - swipeStart.Value.X;
            swipeStart = null;
            if (Math.Abs(dx) < SWIPE_DISTANCE)
                return;

            e.Handled = true;
            if (dx < 0)
                NextPage();
            else
                PrevPage();
        }
        #endregion
    }
}
