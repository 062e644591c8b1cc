/*
 * A modal window for browsing folders through an ExplorerWindowViewModel that also serves as its
 * DataContext. On Loaded it fills DriveJumpList with one label per drive. Clicking a label checks
 * that the drive is ready, highlights the label and opens the drive's directory. Clicking a folder
 * pushes the current scroll offset onto a stack, and the back button pops it to restore the
 * position in the parent list. Closing, or a failed drive check, resets the view model's
 * navigation state. OpenWithPath is the entry point for showing a given directory.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using FileExplorer.Model;
using FileExplorer.ViewModel;
using FileExplorer.Framework;
using System.Windows.Input;
using System.Windows.Threading;

namespace FileExplorer.View
{
    /// <summary>
    /// Interaction logic for ChameleonModal.xaml
    /// </summary>
    public partial class ChameleonModal : Window
    {
        /// <summary>
        /// Created with null arguments in the constructor. Every handler below reaches the
        /// directory view through its DirViewVM.
        /// </summary>
        private ExplorerWindowViewModel _viewModel;

        public ChameleonModal(Window owner)
        {
            this.Owner = owner;
            InitializeComponent();
            Loaded += ChameleonModal_Loaded;

            _viewModel = new ExplorerWindowViewModel(null, null);
            this.DataContext = _viewModel;
            _viewModel.NavLinks.Add(FileExplorer.Properties.Resources.My_Computer_String);
        }

        private void SetupDictionary()
        {
            // Maps each subfolder of the Desktop to the same one-element array holding
            // ChameleonWindow.NULLPATH. Dictionary.Add throws on a key already present, so a
            // second run without clearing dict would throw.
            string path = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string[] dirPaths = { ChameleonWindow.NULLPATH };
            foreach (string folder in Directory.GetDirectories(path))
            {
                dict.Add(folder, dirPaths);
            }
        }

        private void UpdateDictionary()
        {
           // Called from OpenWithPath only in desktop mode, so the view model gets dict before
           // GoToDirectory runs.
           _viewModel.DirViewVM.UpdateDictionary(dict);
        }

        private void ChameleonModal_Initialized(object sender, EventArgs e)
        {

        }

        void ChameleonModal_Loaded(object sender, RoutedEventArgs e)
        {
            InitNav();
        }

        private void InitNav()
        {
            // A null result clears the list. Otherwise labels are appended to the existing items
            // rather than replacing them, and null drives are skipped.
            IList<DriveInfo> driveList = FileSystemExplorerService.GetRootDirectories();
            if (driveList != null)
            {
                foreach (DriveInfo di in driveList)
                {
                    if (di != null)
                    {
                        System.Windows.Controls.Label driveLabel = new System.Windows.Controls.Label();
                        driveLabel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);

                        DirInfo dirInfo = new DirInfo(di);
                        driveLabel.Content = dirInfo;
                        driveLabel.Padding = new System.Windows.Thickness(0.0, 0.0, 0.0, 0.0);
                        driveLabel.Margin = new System.Windows.Thickness(-2, 0, -2, 0);
                        // Each label's content is a DirInfo; bNav_Click depends on that to find
                        // the drive.
                        driveLabel.MouseDown += new System.Windows.Input.MouseButtonEventHandler(bNav_Click);
                        DriveJumpList.Items.Add(driveLabel);
                    }
                }
            }
            else
            {
                DriveJumpList.Items.Clear();
            }
        }

        void bNav_Click(object sender, RoutedEventArgs e)
        {
            if (sender != null && sender is Label && ((Label)sender).Content is DirInfo)
            {
                // The highlight is cleared first, so if the drive check fails no label stays
                // highlighted.
                ResetSelectedIndicator();

                DirInfo di = (DirInfo)((Label)sender).Content;
        
                // A missing root, a missing root directory or a drive that is not ready all clear
                // the view and return without marking the event handled.
                if (di.Root != null)
                {
                    DriveInfo driveInfo = new DriveInfo(di.Root);
                    if (!(driveInfo.RootDirectory.Exists && driveInfo.IsReady))
                    {
                        ResetModalNavigation();
                        Trace.WriteLine("bNav_Click(): drive is not ready!", AppComponents.ChameleonModalView, Level.Information);
                       
                        return;
                    }
                }
                else
                {
                    ResetModalNavigation();
                    Trace.WriteLine("bNav_Click(): root is null", AppComponents.ChameleonModalView, Level.Information);
                    return;
                }

                if (di != null && Directory.Exists(di.Path))
                {
                    // Uses the ModalNavBlue resource from App.cham when it exists and falls back
                    // to a plain blue brush otherwise.
                    LinearGradientBrush tempBrush = (LinearGradientBrush)App.cham.TryFindResource("ModalNavBlue");
                    if (tempBrush != null)
                    {
                        ((Label)sender).Background = tempBrush;
                    }
                    else
                    {
                        ((Label)sender).Background = new SolidColorBrush(Colors.Blue);
                    }
                    ((Label)sender).Foreground = new SolidColorBrush(Colors.White);
                    _viewModel.DirViewVM.CurrentItem = di;
                    _viewModel.DirViewVM.OpenCurrentObject();
                    // Opening a drive starts a new history, so offsets saved under the previous
                    // drive no longer apply to back navigation.
                    scrollbarOffsets.Clear();
                    if (DLV != null && DLV.Items != null && DLV.Items.Count > 0)
                    {
                        DLV.ScrollIntoView(DLV.Items[0]);
                    }
                    e.Handled = true;
                }

                
                
            }
        }

        private void ResetSelectedIndicator()
        {
            // Setting SelectedIndex to -1 drops the list's own selection. The loop then sets every
            // drive label back to a transparent background with black text.
            DriveJumpList.SelectedIndex = -1;
            foreach (Object obj in DriveJumpList.Items)
            {
                if (obj is Label && ((Label)obj).Content is DirInfo)
                {
                    ((Label)obj).Background = new SolidColorBrush(Colors.Transparent);
                    ((Label)obj).Foreground = new SolidColorBrush(Colors.Black);
                }
            }
        }

        private void ListViewButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ListView = true;
        }

        private void GalleryViewButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ListView = false;
        }


        /// <summary>
        ///  back button click back one directory and also scroll to proper position (offset)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.DirViewVM.OpenParentObject();
            // Only the first ScrollViewer found inside DLV is used. It gets one popped offset if
            // any is stored. Each pop pairs with a push from label_MouseClick made when a folder
            // was entered.
            foreach (ScrollViewer scrollViewer in WPFHelper.FindVisualChildren<ScrollViewer>(DLV))
            {
                if (scrollbarOffsets.Count > 0)
                    scrollViewer.ScrollToVerticalOffset(scrollbarOffsets.Pop());
                break;
            }
        }

        private void dirList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {

        }

        void label_MouseClick(object sender, MouseButtonEventArgs e)
        {
            Boolean isFolder = false;
            // The clicked Grid's DataContext becomes the current item, so OpenCurrentObject acts
            // on what was clicked.
            if (((sender as Grid).DataContext as DirInfo) != _viewModel.DirViewVM.CurrentItem)
            {
                _viewModel.DirViewVM.CurrentItem = (sender as Grid).DataContext as DirInfo;
            }

            if (_viewModel != null && _viewModel.DirViewVM != null && _viewModel.DirViewVM.CurrentItem != null && _viewModel.DirViewVM.CurrentItem.IsFolder)
            {
                // Only folder openings save the offset. For example, scrolled to 240 and opening a
                // folder pushes 240, and Back later scrolls the parent list back to 240.
                scrollbarOffsets.Push(vertOffset);
                isFolder = true;
            }
            _viewModel.DirViewVM.OpenCurrentObject();
            if (isFolder && DLV != null && DLV.Items != null && DLV.Items.Count > 0)
            {
                DLV.ScrollIntoView(DLV.Items[0]);
                // Resetting to 0 means opening a subfolder again without scrolling saves 0, which
                // matches the list being at its top.
                vertOffset = 0;
            }
            e.Handled = true;
        }
        

        void label_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Runs the same steps as a single click.
            label_MouseClick(sender, e);
        }

        void label_RightMouseClick(object sender, MouseButtonEventArgs e)
        {
           
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the view model's dictionary, the navigation state and the saved offsets
            // before closing, so the next opening starts empty.
            _viewModel.DirViewVM.ResetDictionary();
            ResetModalNavigation();
            scrollbarOffsets.Clear();
            this.Close();
        }

        public void OpenWithPath(DirInfo di, Boolean desktopMode)
        {
            if (desktopMode)
                UpdateDictionary();

            _viewModel.DirViewVM.GoToDirectory(di);
            // A null directory also resets navigation and highlighting after GoToDirectory runs.
            if (di == null)
            {
                ResetModalNavigation();
            }
        }

        private void ResetModalNavigation()
        {
            _viewModel.CurrentDirectory = null;
            _viewModel.DirViewVM.CurrentItem = null;
            // An empty list, not null, is assigned so bound views show no items.
            _viewModel.CurrentItems = new List<DirInfo>();
            ResetSelectedIndicator();
        }

        private void ModalContentScroll_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void ModalTitleText_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicking the title scrolls the list back to its first item.
            if (DLV != null && DLV.Items != null && DLV.Items.Count > 0)
            {
                DLV.ScrollIntoView(DLV.Items[0]);
            }
        }

        private Dictionary<string, string[]> dict = new Dictionary<string, string[]>();
        
        /// <summary>
        /// The latest vertical offset reported by DLV_ScrollChanged. label_MouseClick saves it when
        /// entering a folder.
        /// </summary>
        private double vertOffset = 0;

        void DLV_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            vertOffset = e.VerticalOffset;
        }
        /// <summary>
        /// Holds one offset per folder entered by a click. It is popped by Back and cleared when a
        /// drive is opened or the window closes.
        /// </summary>
        private Stack<double> scrollbarOffsets = new Stack<double>();
    }
}
