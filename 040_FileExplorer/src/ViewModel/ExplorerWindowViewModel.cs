/*
 * Holds the state behind the explorer window: the current directory and its listed entries, the
 * desktop, pinned quick-launch and most-used application lists, and a paging scheme that shows 24
 * entries at a time. Setting CurrentDirectory works out the parent and rebuilds CurrentItems from
 * the drive list, a merge of several folders, or a single folder. Assigning CurrentItems
 * recomputes TotalPages and resets CurrentPage to 0, which fills CurrentPageItems and raises the
 * page-indicator notifications. The constructor builds the desktop list on the calling thread and
 * fills the quick-launch and most-used lists on a BackgroundWorker. Navigation flags are derived
 * from NavLinks, DesktopMode and the current directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Windows.Media;
using FileExplorer.Model;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Text.RegularExpressions;
using FileExplorer.Framework;

namespace FileExplorer.ViewModel
{
    public class ExplorerWindowViewModel : ViewModelBase
    {
        #region declarations
        protected DirInfo _currentDirectory;
        protected DirectoryViewerViewModel _dirViewerVM;
        protected IList<DirInfo> _currentItems;
        protected IList<DirInfo> _desktopItems;
        protected IList<DirInfo> _mostUsedAppsItems;
        protected IList<DirInfo> _currentPageItems;
        protected int _currentPage;
        protected int _totalPages;
        bool _showDirectoryTree = true;
        protected IList<DirInfo> _quickLaunchItems;
        protected DirInfo _parentDirectory;
        /// <summary>
        /// Page size: sets TotalPages, the slice taken in ShowCurrentPage, and the length that
        /// CurrentPageItems is padded to.
        /// </summary>
        int ItemsThatCanFit = 24;
        /// <summary>
        /// Shared fills for the page dots: opaque white marks the current page and opaque grey
        /// marks the others.
        /// </summary>
        private static SolidColorBrush SelectedBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255));
        private static SolidColorBrush UnselectedBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 127, 127, 127));
        /// <summary>
        /// None is forced whenever CurrentDirectory is set to null; IsRecent and IsRecentPrograms
        /// are read from this value.
        /// </summary>
        public enum RecentType { None = 0, Documents, Programs };

        /// <summary>
        /// Because this interface is declared inside the class, an unqualified IDisposable in this
        /// class means this nested type, not System.IDisposable.
        /// </summary>
        public interface IDisposable
        {
            void Dispose();
        }
        #endregion

        #region constructors
        /// <summary>
        /// A null startDirectory leaves no current directory. The field is assigned directly, so
        /// the setter's parent lookup, item refresh and notifications do not run here. dict is only
        /// handed on to the DirectoryViewerViewModel.
        /// </summary>
        public ExplorerWindowViewModel(string startDirectory, Dictionary<string, string[]> dict)
        {
            if (startDirectory != null)
            {
                _currentDirectory = new DirInfo(startDirectory);
            }

            DirViewVM = new DirectoryViewerViewModel(this, dict);
            // Runs on the constructing thread, so the desktop listing is filled before the
            // constructor returns.
            RefreshDesktopItems();

            // The worker has no completion handler, so the QuickLaunchItems and MostUsedItems
            // setters raise their change notifications from the worker thread.
            BackgroundWorker bgWorker = new BackgroundWorker();
            bgWorker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                PopulateQuickLaunch();

                //Check if the most used applications are enabled
                if (App.appsPolicy == (int)FileExplorer.Framework.AppsPolicies.enabled)
                {
                    PopulateMostUsedApplications();
                }
            };
            bgWorker.RunWorkerAsync();
        }
        #endregion

        #region display related properties
        // member that tracks file system directories
        //
        public DirInfo CurrentDirectory
        {
            get
            {
                return _currentDirectory;
            }

            set
            {
                // Assigning the same instance again does nothing, so there is no second refresh
                // and no notifications.
                if (_currentDirectory != value)
                {
                    _currentDirectory = value;

                    if (_currentDirectory != null)
                    {
                        // The parent is rebuilt from value.Parent on every change; it is not
                        // cleared when the directory becomes null.
                        _parentDirectory = new DirInfo(value.Parent);
                        // Replacing CurrentItems also recomputes the page count and returns to
                        // page 0.
                        RefreshCurrentItems();
                    }
                    else
                    {
                        // Clearing the directory also leaves any "recent" view.
                        RecentState = ExplorerWindowViewModel.RecentType.None;
                    }

                    // Every getter computed from _currentDirectory is announced here. That
                    // includes DesktopMode and MyComputerMode, even though this setter does not
                    // change DesktopMode.
                    OnPropertyChanged("CurrentDirectory");
                    OnPropertyChanged("CurrentDirectoryName");
                    OnPropertyChanged("ParentDirectory");
                    OnPropertyChanged("DesktopMode");
                    OnPropertyChanged("MyComputerMode");
                    OnPropertyChanged("CanGoBack");
                    OnPropertyChanged("ParentDirectoryName");
                    OnPropertyChanged("CanGoToParent");
                    OnPropertyChanged("WindowTitle");
                    OnPropertyChanged("AtTopLevel");
                    OnPropertyChanged("IsFolder");
                }
            }
        }

        public string WindowTitle
        {
            get
            {
                return App.GLOBAL_WINDOW_TITLE;
            }
        }

        public bool ShowDirectoryTree
        {
            get { return _showDirectoryTree; }
            set { _showDirectoryTree = value; OnPropertyChanged("ShowDirectoryTree"); }
        }

        public DirectoryViewerViewModel DirViewVM
        {
            get
            {
                return _dirViewerVM;
            }
            set
            {
                _dirViewerVM = value;
                OnPropertyChanged("DirViewVM");
            }
        }
        public IList<DirInfo> DesktopItems
        {
            get
            {
                if (_desktopItems == null)
                {
                    _desktopItems = new List<DirInfo>();
                }
                return _desktopItems;
            }
            set
            {
                _desktopItems = value;
                OnPropertyChanged("DesktopItems");
                // The page count here comes from CurrentItems.Count, not from the new desktop
                // list, so replacing DesktopItems re-pages the current listing and goes back to
                // page 0.
                TotalPages = (int)Math.Ceiling((double)CurrentItems.Count / ItemsThatCanFit);
                CurrentPage = 0;
            }
        }
        public IList<DirInfo> MostUsedItems
        {
            get
            {
                if (_mostUsedAppsItems == null)
                {
                    _mostUsedAppsItems = new List<DirInfo>();
                }
                return _mostUsedAppsItems;
            }
            set
            {
                _mostUsedAppsItems = value;
                OnPropertyChanged("MostUsedItems");
            }
        }
        public IList<DirInfo> CurrentItems
        {
            get
            {
                if (_currentItems == null)
                {
                    _currentItems = new List<DirInfo>();
                }
                return _currentItems;
            }
            set
            {
                _currentItems = value;
                OnPropertyChanged("CurrentItems");
                OnPropertyChanged("CurrentItemsIsEmpty");
                OnPropertyChanged("CurrentItemsIsNotEmpty");
                // Example: 50 items give ceil(50/24) = 3 pages, and 0 items give 0 pages.
                // CurrentPage = 0 is still accepted in the empty case through the TotalPages == 0
                // branch.
                TotalPages = (int)Math.Ceiling((double)CurrentItems.Count / ItemsThatCanFit);
                CurrentPage = 0;
            }
        }

        /// <summary>
        /// Reads through the lazy getter, so a null list counts as empty.
        /// </summary>
        public bool CurrentItemsIsEmpty { get { return CurrentItems.Count == 0; } }
        public bool CurrentItemsIsNotEmpty { get { return !CurrentItemsIsEmpty; } }

        public int TotalPages
        {
            get { return _totalPages; }
            set { _totalPages = value; OnPropertyChanged("TotalPages"); }
        }

        public int CurrentPage
        {
            get { return _currentPage; }
            set
            {
                // Accepts 0 to TotalPages-1, or any non-negative value while there are no pages.
                // Values out of range are dropped with no notification. Setting the same page
                // again still re-slices, because there is no equality check.
                if (value >= 0 && (value < TotalPages || TotalPages == 0))
                {
                    _currentPage = value;
                    // The page is sliced before notifying, so bindings that read CurrentPageItems
                    // see the new page.
                    ShowCurrentPage();
                    OnPropertyChanged("CurrentPage");
                    OnPropertyChanged("DisplayCurrentPage");
                    UpdatePageIndicators();
                }
            }
        }

        /// <summary>
        /// One-based page number for display and for the PageNFill comparisons.
        /// </summary>
        public int DisplayCurrentPage { get { return CurrentPage + 1; } }

        /// <summary>
        /// 2 to 8 pages show dots, more than 8 show text, and a single page or no pages shows
        /// neither.
        /// </summary>
        public bool ShowPageIndicators { get { return TotalPages > 1; } }
        public bool ShowGraphicalPageIndicators { get { return TotalPages > 1 && TotalPages <= 8; } }
        public bool ShowTextPageIndicators { get { return TotalPages > 8; } }
        /// <summary>
        /// Flags exist only for dots 3 to 8, because dots are shown only from 2 pages up, so dots 1
        /// and 2 are always present.
        /// </summary>
        public bool ShowPage3 { get { return TotalPages >= 3; } }
        public bool ShowPage4 { get { return TotalPages >= 4; } }
        public bool ShowPage5 { get { return TotalPages >= 5; } }
        public bool ShowPage6 { get { return TotalPages >= 6; } }
        public bool ShowPage7 { get { return TotalPages >= 7; } }
        public bool ShowPage8 { get { return TotalPages >= 8; } }
        public SolidColorBrush Page1Fill { get { return (DisplayCurrentPage == 1 ? SelectedBrush : UnselectedBrush); } }
        public SolidColorBrush Page2Fill { get { return (DisplayCurrentPage == 2 ? SelectedBrush : UnselectedBrush); } }
        public SolidColorBrush Page3Fill { get { return (DisplayCurrentPage == 3 ? SelectedBrush : UnselectedBrush); } }
        public SolidColorBrush Page4Fill { get { return (DisplayCurrentPage == 4 ? SelectedBrush : UnselectedBrush); } }
        public SolidColorBrush Page5Fill { get { return (DisplayCurrentPage == 5 ? SelectedBrush : UnselectedBrush); } }
        public SolidColorBrush Page6Fill { get { return (DisplayCurrentPage == 6 ? SelectedBrush : UnselectedBrush); } }
        public SolidColorBrush Page7Fill { get { return (DisplayCurrentPage == 7 ? SelectedBrush : UnselectedBrush); } }
        public SolidColorBrush Page8Fill { get { return (DisplayCurrentPage == 8 ? SelectedBrush : UnselectedBrush); } }

        /// <summary>
        /// These getters are computed values with no fields behind them, so each one must be
        /// re-announced after every page change or the indicators go stale.
        /// </summary>
        private void UpdatePageIndicators()
        {
            OnPropertyChanged("ShowPageIndicators");
            OnPropertyChanged("ShowGraphicalPageIndicators");
            OnPropertyChanged("ShowTextPageIndicators");
            OnPropertyChanged("ShowPage3");
            OnPropertyChanged("ShowPage4");
            OnPropertyChanged("ShowPage5");
            OnPropertyChanged("ShowPage6");
            OnPropertyChanged("ShowPage7");
            OnPropertyChanged("ShowPage8");
            OnPropertyChanged("Page1Fill");
            OnPropertyChanged("Page2Fill");
            OnPropertyChanged("Page3Fill");
            OnPropertyChanged("Page4Fill");
            OnPropertyChanged("Page5Fill");
            OnPropertyChanged("Page6Fill");
            OnPropertyChanged("Page7Fill");
            OnPropertyChanged("Page8Fill");
        }

        /// <summary>
        /// Reading a non-empty page pads the stored list with nulls up to ItemsThatCanFit, for
        /// example 10 items get 14 nulls added. The padding stays in the list, so consumers must
        /// allow null entries. An empty page is returned unpadded.
        /// </summary>
        public IList<DirInfo> CurrentPageItems
        {
            get
            {
                if (_currentPageItems == null)
                {
                    _currentPageItems = new List<DirInfo>();
                }
                else
                {
                    int count = _currentPageItems.Count;
                    if (count > 0)
                    {
                        while (count++ < ItemsThatCanFit)
                        {
                            _currentPageItems.Add(null);
                        }
                    }
                }

                return _currentPageItems;
            }
            set
            {
                _currentPageItems = value;
                OnPropertyChanged("CurrentPageItems");
            }
        }

        public IList<DirInfo> QuickLaunchItems
        {
            get
            {
                if (_quickLaunchItems == null)
                {
                    _quickLaunchItems = new List<DirInfo>();
                }

                return _quickLaunchItems;
            }
            set
            {
                _quickLaunchItems = value;
                OnPropertyChanged("QuickLaunchItems");
            }
        }

        /// <summary>
        /// Returns an empty string rather than null when there is no parent, which is also the case
        /// before the first directory change.
        /// </summary>
        public String ParentDirectoryName
        {
            get
            {
                string name = "";

                if (_parentDirectory != null)
                {
                    name = _parentDirectory.DisplayName;
                }

                return name;
            }
        }
        /// <summary>
        /// Returns an empty string when no directory is set, for example when the constructor got a
        /// null start directory.
        /// </summary>
        public String CurrentDirectoryName
        {
            get
            {
                string name = "";

                if (_currentDirectory != null)
                {
                    name = _currentDirectory.DisplayName;
                }

                return name;
            }
        }
        public DirInfo ParentDirectory
        {
            get
            {
                return _parentDirectory;
            }
        }
        public bool DesktopMode
        {
            get;
            set;
        }
        public bool MyComputerMode { get { return !DesktopMode; } }
        /// <summary>
        /// Outside desktop mode this is the same as CanGoToParent. In desktop mode it is true only
        /// when the folder containing the current path is not the desktop itself. For example,
        /// Desktop\A gives false and Desktop\A\B gives true.
        /// </summary>
        public bool CanGoBack
        {
            get
            {
                if (!this.DesktopMode)
                {
                    //Desktop Mode not in effect
                    return this.CanGoToParent;
                }

                else
                {
                    // Desktop Mode is in effect
                    if (this.CurrentDirectory == null)
                    {
                        return false;
                    }
                    // GetDirectoryName returns null for a root path, which the next check turns
                    // into false.
                    string parentPath = System.IO.Path.GetDirectoryName(this.CurrentDirectory.Path);
                    return parentPath != null && !parentPath.Equals(
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop));
                }
            }
        }

        bool _listview = true; // determines whether to use a list view (true) or a grid view (false)
        public bool ListView
        {
            get
            {
                return _listview;
            }
            set
            {
                _listview = value;
                OnPropertyChanged("ListView");
                // GalleryView is the inverse of _listview, so both are announced together.
                OnPropertyChanged("GalleryView");
            }
        }
        public bool GalleryView
        {
            get
            {
                return !_listview;
            }
        }

        /// <summary>
        /// False when there are no nav links or no current directory. With links present, it is
        /// also false for the My Computer entry, for a drive entry, or for a path equal to its own
        /// Root value.
        /// </summary>
        public bool CanGoToParent
        {
            get
            {
                if (this.NavLinks == null)
                {
                    return false;
                }

                if (this.NavLinks.Count > 0)
                {
                    // There are navigation links stored in the collection

                    if (this.CurrentDirectory == null)
                    {
                        return false;
                    }

                    if (this.CurrentDirectory.Name == Properties.Resources.My_Computer_String)
                    {
                        return false;
                    }

                    // DirType is compared as an int against the DIR enum, because DirInfo stores
                    // it numerically.
                    if ((CurrentDirectory.DirType == (int)DirInfo.DIR.DRIVEINFO) ||
                        (CurrentDirectory.Path != null && CurrentDirectory.Path == CurrentDirectory.Root))
                    {
                        return false;
                    }
                }
                else if (this.NavLinks.Count == 0)
                {
                    // No navigation links stored in the collection
                    return false;
                }

                return true;
            }
        }
        public bool AtTopLevel
        {
            get
            {
                return !this.CanGoToParent;
            }
        }

        /// <summary>
        /// Changes to this list raise no notification here, so CanGoToParent, CanGoBack and
        /// AtTopLevel are only re-read when CurrentDirectory changes.
        /// </summary>
        List<string> navLinks = new List<string>();
        public List<string> NavLinks
        {
            get
            {
                if (this.navLinks == null)
                {
                    this.navLinks = new List<string>();
                }
                return this.navLinks;
            }
        }

        RecentType _recentState = RecentType.None;
        public RecentType RecentState
        {
            get
            {
                return _recentState;
            }
            set
            {
                // Same-value assignments are ignored, so IsRecent and IsRecentPrograms are only
                // announced on a real change.
                if (_recentState != value)
                {
                    _recentState = value;
                    OnPropertyChanged("RecentState");
                    OnPropertyChanged("IsRecent");
                    OnPropertyChanged("IsRecentPrograms");
                }
            }
        }
        public bool IsRecent
        {
            get
            {
                return this.RecentState != RecentType.None;
            }
        }
        public bool IsRecentPrograms
        {
            get
            {
                return this.RecentState == RecentType.Programs;
            }
        }
        #endregion

        #region event handlers
        /// <summary>
        /// Hides the directory tree through the property, so the binding is notified.
        /// </summary>
        void DirectoryTreeHideHandler()
        {
            this.ShowDirectoryTree = false;
        }
        #endregion

        #region protected math
        /// <summary>
        /// Picks one of three sources: the drive roots when the name matches the My Computer
        /// string, a merge of Paths for a virtual directory, or a single folder otherwise.
        /// </summary>
        protected void RefreshCurrentItems() // method to update the ObjectCollection that stores FileSystemObjects
        {
            IList<DirInfo> collection = new List<DirInfo>();
            List<DirInfo> drivesCollection = new List<DirInfo>();
            
            // With no directory the previous items are left untouched. The CurrentDirectory setter
            // already skips this call for null, so this guard matters only for direct callers.
            if(this.CurrentDirectory == null)
            {
                return;
            }

            if (this.CurrentDirectory.Name.Equals(Properties.Resources.My_Computer_String))
            {
                // Null root entries are dropped before being wrapped.
                collection = FileSystemExplorerService.GetRootDirectories().Where(rd => rd != null).Select(rd => new DirInfo(rd)).ToList();
            }
            else if (this.CurrentDirectory.DirType == (int)DirInfo.DIR.VIRTUAL)
            {
                collection = CreateVirtualList(this.CurrentDirectory.Paths);
            }
            else
            {
                collection = CreateList(this.CurrentDirectory.Path);
            }

            // The old list object is emptied in place before the swap, so anything still holding
            // it also sees it empty. The setter then re-pages to page 0.
            this.CurrentItems.Clear();
            this.CurrentItems = collection;
        }

        /// <summary>
        /// Skips a subfolder when the parent path is 248 characters or more, or when parent,
        /// separator and name together reach 256. For example, 240 + 1 + 20 = 261 is rejected.
        /// </summary>
        private bool IsPathOK(String path, DirectoryInfo dir)
        {
            return path.Length < 248 && ((dir.Name.Length + path.Length + 1) < 256);
        }

        /// <summary>
        /// Files use a combined limit of 260 instead of 256. For example, a 200-character folder
        /// with a 50-character name gives 251 and is kept.
        /// </summary>
        private bool IsPathOK(String path, FileInfo fobj)
        {
            return path.Length < 248 && ((fobj.Name.Length + path.Length + 1) < 260);
        }

        /// <summary>
        /// A folder that does not exist yields an empty list. Otherwise subfolders come first, then
        /// files, each filtered by the length checks.
        /// </summary>
        private IList<DirInfo> CreateList(string path)
        {
            IList<DirInfo> collection = new List<DirInfo>();
            if (Directory.Exists(path))
            {
                IList<DirInfo> filesCollection = new List<DirInfo>();

                // create file collection
                collection = FileSystemExplorerService.GetChildDirectories(path).Where(dir => IsPathOK(path, dir)).Select(dir => new DirInfo(dir)).ToList();
                filesCollection = FileSystemExplorerService.GetChildFiles(path).Where(fobj => IsPathOK(path, fobj)).Select(fobj => new DirInfo(fobj)).ToList();

                // concatenate the two
                collection = collection.Concat(filesCollection).ToList();
            }

            return collection;
        }

        /// <summary>
        /// Merges several folders and keeps only the first entry for each DisplayName, in the order
        /// of paths. If two folders both hold "Notes", the one from the earlier path wins.
        /// </summary>
        private IList<DirInfo> CreateVirtualList(String[] paths)
        {
            IList<DirInfo> collection = new List<DirInfo>();
            IList<String> names = new List<String>();

            String name;

            foreach (String path in paths)
            {
                foreach (DirInfo di in CreateList(path))
                {
                    name = di.DisplayName;
                    if (!names.Contains(name))
                    {
                        collection.Add(di);
                        names.Add(di.DisplayName);
                    }
                }
            }

            return collection;
        }

        /// <summary>
        /// Lists only desktop folders and files that are non-null and report Exists; folders are
        /// placed before files.
        /// </summary>
        protected void RefreshDesktopItems()
        {
            IList<DirInfo> collectionDirs = new List<DirInfo>();
            IList<DirInfo> collectionFiles = new List<DirInfo>();
            String desktop_path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);


            collectionDirs = FileSystemExplorerService.GetChildDirectories(desktop_path).Where(dir => dir != null && dir.Exists).Select(dir => new DirInfo(dir)).ToList();
            collectionFiles = FileSystemExplorerService.GetChildFiles(desktop_path).Where(fobj => fobj != null && fobj.Exists).Select(fobj => new DirInfo(fobj)).ToList();

            // concatenate the two
            collectionDirs = collectionDirs.Concat(collectionFiles).ToList();

            // Emptying the old list first affects any holder of that instance. Assigning
            // DesktopItems then resets the paging of CurrentItems.
            this.DesktopItems.Clear();
            this.DesktopItems = collectionDirs;
        }

        /// <summary>
        /// Skips CurrentPage × ItemsThatCanFit entries, then takes up to ItemsThatCanFit more. For
        /// example, page 2 of 50 items skips 48 and takes the last 2.
        /// </summary>
        protected void ShowCurrentPage()
        {
            // grab the correct page
            IList<DirInfo> pageItems = new List<DirInfo>();
            if (this.CurrentPage > this.TotalPages)
            {
                this.CurrentPageItems = pageItems;
            }
            else
            {
                IEnumerator enumerator = this.CurrentItems.GetEnumerator();
                for (int i = 0; i < this.CurrentPage; i++)
                {
                    for (int j = 0; j < this.ItemsThatCanFit; j++)
                    {
                        // The result of MoveNext is ignored while skipping; if the list runs out,
                        // the later MoveNext calls return false and the page is empty.
                        enumerator.MoveNext();

                    }
                }
                for (int k = 0; k < this.ItemsThatCanFit; k++)
                {
                    if (enumerator.MoveNext())
                    {
                        // A failed cast is swallowed and that entry is skipped, so the page can
                        // hold fewer items without any error surfacing.
                        try
                        {
                            pageItems.Add((DirInfo)enumerator.Current);
                        }
                        catch (Exception e)
                        {
                            string message = e.Message;
                        }
                    }
                    else
                    {
                        break;
                    }
                }

                // Stored unpadded; the getter adds the null padding on first read.
                this.CurrentPageItems = pageItems;
            }
        }
        #endregion

        #region Quick Launch
        /// <summary>
        /// Collects shortcuts from the start-menu and taskbar pinned folders under ApplicationData,
        /// start menu first. It leaves out this program, matched case-insensitively against
        /// App.EXECUTABLE_NAME, and numbered copies that IsDuplicate finds. An entry pinned in both
        /// places appears twice.
        /// </summary>
        protected void PopulateQuickLaunch()
        {
            IList<DirInfo> quickLaunchItems = new List<DirInfo>();
            IList<DirInfo> normalPinnedAppsCollection = new List<DirInfo>();
            IList<DirInfo> taskbarPinnedAppsCollection = new List<DirInfo>();

            // get the path to the pinned items
            //
            String startmenuPinnedPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\StartMenu";
            String taskbarPinnedPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\Taskbar";

            if (Directory.Exists(startmenuPinnedPath)) // check for normal apps
            {
                // Pairing each FileInfo with its DirInfo lets the filter reject a null on either
                // side before the DirInfo is kept.
                normalPinnedAppsCollection = FileSystemExplorerService.GetChildFiles(startmenuPinnedPath, false).Select(fobj => new KeyValuePair<FileInfo, DirInfo>(fobj, new DirInfo(fobj))).Where(b => (b.Key != null) && (b.Value != null) && (b.Value.Path.ToLower() != App.EXECUTABLE_NAME.ToLower()) && !IsDuplicate(b.Value, startmenuPinnedPath)).Select(b => b.Value).ToList();
            }

            if (Directory.Exists(taskbarPinnedPath)) // check for taskbar apps
            {
                taskbarPinnedAppsCollection = FileSystemExplorerService.GetChildFiles(taskbarPinnedPath, false).Select(fobj => new KeyValuePair<FileInfo, DirInfo>(fobj, new DirInfo(fobj))).Where(b => (b.Key != null) && (b.Value != null) && (b.Value.Path.ToLower() != App.EXECUTABLE_NAME.ToLower()) && !IsDuplicate(b.Value, taskbarPinnedPath)).Select(b => b.Value).ToList();
            }

            // combine both lists
            normalPinnedAppsCollection = normalPinnedAppsCollection.Concat(taskbarPinnedAppsCollection).ToList();

            // Called from the background worker, so this setter's notification is raised off the
            // constructing thread.
            this.QuickLaunchItems = normalPinnedAppsCollection;
        }
        
        /// <summary>
        /// Failures are only traced, so MostUsedItems keeps its previous list, which is empty
        /// unless it was set before.
        /// </summary>
        protected void PopulateMostUsedApplications()
        {
            try
            {
                this.MostUsedItems = MostUsedPrograms.GetList();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
            }          
        }

        /// <summary>
        /// True only when the name without extension ends in "(digits)" and a file with the number
        /// removed, plus di.Ext, exists in the same folder. For example, "Editor (2)" is checked
        /// against "Editor" with the same extension.
        /// </summary>
        private bool IsDuplicate(DirInfo di, String path)
        {
            String pattern = @"(.*)\(\d+\)$";
            String filenameWithoutExt = Path.GetFileNameWithoutExtension(di.Path);
            Regex r = new Regex(pattern, RegexOptions.IgnoreCase);
            MatchCollection mc = r.Matches(filenameWithoutExt);

            if (mc.Count == 0) return false;

            // check if file with filename and without number in parenthesis exists in path
            String fullPathWithoutNum = path + Path.DirectorySeparatorChar + RemoveNumber(filenameWithoutExt) + di.Ext;

            if (File.Exists(fullPathWithoutNum))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Cuts at the last space, so "My App (3)" becomes "My App". A name with no space is
        /// returned unchanged.
        /// </summary>
        private String RemoveNumber(String name)
        {
            //Populate the string
            String newName = "";
            int lastIndex = name.LastIndexOf(' ');

            //If a number was found
            if (lastIndex != -1)
            {
                newName = name.Substring(0, lastIndex);
            }
            else
            {
                newName = name;
            }

            return newName;
        }
        #endregion

        #region close request
        public event EventHandler RequestClose;

        /// <summary>
        /// Copying the delegate to a local first means an unsubscribe between the null check and
        /// the call cannot leave a null to invoke.
        /// </summary>
        void OnRequestClose()
        {
            EventHandler handler = this.RequestClose;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        #endregion
    }
}
