/*
 * Lists the non-hidden directories and files of one watched folder, plus those of any extra
 * folders in Paths, and publishes them one page at a time as a WPF data source. A
 * FileSystemWatcher on Path reports changes. Each handler moves itself onto the provider's
 * dispatcher thread and adjusts the full listing in _files. Unless a created path has already
 * vanished, it then reruns BeginQuery, which rebuilds _files from disk, recomputes TotalPages from
 * ItemsThatCanFit and slices out the current page. That slice is held in CurrentPageItems and is
 * what the query hands back, while CurrentPage, TotalPages and the page indicator properties raise
 * notifications so a view can draw up to eight graphical indicators or a text counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using FileExplorer.Framework;
using Trace = FileExplorer.Framework.Trace;

namespace FileExplorer.Model
{
    public class ObservableFileSystemExplorerService : DataSourceProvider
    {
        /// <summary>
        /// Number of entries per page; the value -1 from DEFAULT_ITEMS_THAT_CAN_FIT marks it as not
        /// yet set, and the ItemsThatCanFit setter relies on that to skip a query on the first
        /// assignment.
        /// </summary>
        private int _itemsThatCanFit = DEFAULT_ITEMS_THAT_CAN_FIT;
        private static readonly int DEFAULT_ITEMS_THAT_CAN_FIT = -1;
        /// <summary>
        /// Full listing built by BeginQuery: directories then files of the watched folder, followed
        /// by those of each folder in Paths; pages are sliced from it.
        /// </summary>
        private ObservableDirInfoCollection _files;
        /// <summary>
        /// The watcher's Path is also the folder BeginQuery lists, so the current location is kept
        /// in one place.
        /// </summary>
        private FileSystemWatcher _watcher;

        /// <summary>
        /// The slice of _files for CurrentPage, at most ItemsThatCanFit entries before the
        /// CurrentPageItems getter pads it with nulls.
        /// </summary>
        private ObservableDirInfoCollection _currentPageItems;
        private int _currentPage;
        private int _totalPages;

        public ObservableFileSystemExplorerService ()
        {
            _files = new ObservableDirInfoCollection();
            // Created without a path, so it raises nothing until the Path setter accepts an
            // existing directory and switches events on.
            _watcher = new FileSystemWatcher();
            // Besides name changes, write and access time changes are reported, and each of those
            // leads to a full BeginQuery through OnFileChanged.
            _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;          
            _watcher.Changed += OnFileChanged;
            _watcher.Created += OnFileCreated;
            _watcher.Deleted += OnFileDeleted;
            _watcher.Renamed += OnFileRenamed;

            DataChanged += ObservableFileSystemExplorerService_DataChanged;
        }

        void ObservableFileSystemExplorerService_DataChanged ( object sender, EventArgs e )
        { 
        }

        public string Path
        {
            get { return _watcher.Path; }
            set
            {
                // An unchanged value or a path that is not an existing directory leaves the
                // watcher untouched and raises no notification.
                if ( _watcher.Path == value ) return;
                if ( !Directory.Exists( value ) ) return;

                _watcher.Path = value;

                // Events are switched on the first time a valid folder is accepted and stay on
                // afterwards; setting Path does not run BeginQuery itself.
                if ( !_watcher.EnableRaisingEvents )
                    _watcher.EnableRaisingEvents = true;

                OnPropertyChanged( new PropertyChangedEventArgs( "Path" ) );
            }
        }

        /// <summary>
        /// Extra folders whose contents are appended after the watched folder's; they are not
        /// watched by _watcher, so changes inside them do not trigger a requery.
        /// </summary>
        public string[] Paths { get; set; }

        protected override void BeginQuery ()
        {
            // If this folder does not exist, _files keeps its previous contents and only the
            // paging below is recalculated.
            string dir = _watcher.Path;
            
            if ( Directory.Exists( dir ) ) 
            {
                if ( _files.Count > 0 )
                    _files.Clear();

                // Keeps only entries whose attributes lack the Hidden flag; the same filter is
                // applied to directories and to the extra folders.
                var files =
                Directory.GetFiles(dir)
                .Select (x => new { x, y = new FileInfo (x) })
                .Where (b => b.x != null && b.y != null && (b.y.Attributes & FileAttributes.Hidden) == 0)
                .Select (b => b.x)
                .ToArray ();

                var dirs =
                Directory.GetDirectories(dir)
                .Select (x => new { x, y = new FileInfo (x) })
                .Where (b => b.x != null && b.y != null && (b.y.Attributes & FileAttributes.Hidden) == 0)
                .Select (b => b.x)
                .ToArray ();


                // Directories are added before files so each listing shows folders first; the flag
                // passed is true for files and false for directories.
                foreach ( var d in dirs )
                {
                    _files.Add (new ObservableDirInfo ( d, false ) );
                }

                foreach ( var f in files )
                {
                    _files.Add( new ObservableDirInfo( f, true ) );
                }
                
                // Extra folders are read only when the watched folder exists, are skipped when
                // null or missing, and their entries are appended without removing duplicates.
                foreach ( string singleDir in Paths )
                {
                    if ( singleDir != null )
                    {
                        if ( Directory.Exists ( singleDir ) )
                        {


                            var files1 =
                            Directory.GetFiles(singleDir)
                            .Select (x => new { x, y = new FileInfo (x) })
                            .Where (b => b.x != null && b.y != null && (b.y.Attributes & FileAttributes.Hidden) == 0)
                            .Select (b => b.x)
                            .ToArray ();

                            var dirs1 =
                            Directory.GetDirectories(singleDir)
                            .Select (x => new { x, y = new FileInfo (x) })
                            .Where (b => b.x != null && b.y != null && (b.y.Attributes & FileAttributes.Hidden) == 0)
                            .Select (b => b.x)
                            .ToArray ();


                            foreach ( var d in dirs1 )
                             {
                                 _files.Add (new ObservableDirInfo ( d, false ) );
                             }
                             
                             foreach ( var f in files1 )
                             {
                                 _files.Add( new ObservableDirInfo( f, true ) );
                             }
                        }
                    }
                }
                
            }

            // Example: 14 entries with ItemsThatCanFit 6 gives ceil(2.33) = 3 pages, and 0 entries
            // gives 0 pages; assigning TotalPages also refreshes the page indicators.
            TotalPages = (int)Math.Ceiling((double)_files.Count / ItemsThatCanFit);
            // The field is written directly, bypassing the CurrentPage range check and its
            // notification: with 3 pages a page of 5 becomes 2, and with 0 pages it becomes -1,
            // which ShowCurrentPage treats like page 0.
            if (CurrentPage > TotalPages - 1) _currentPage = TotalPages - 1;

            ShowCurrentPage ();
            // The unpadded slice becomes the provider's result; null padding is added only when
            // CurrentPageItems is read.
            OnQueryFinished ( _currentPageItems );
        }

        private void OnFileChanged ( object sender, FileSystemEventArgs e )
        {
            // FileSystemWatcher raises events on a worker thread, so the handler reposts itself to
            // the dispatcher with the same arguments and returns, keeping _files and the query on
            // that thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke ( DispatcherPriority.Normal, new FileSystemEventHandler ( OnFileChanged ), sender, e );
                return;
            }

            // A change to a path not in the listing still leads to the requery.
            ObservableDirInfo fi = _files.GetFile ( e.FullPath );

            if ( fi != null )
                fi.Refresh();

            BeginQuery();
        }

        private void OnFileCreated ( object sender, FileSystemEventArgs e )
        {
            if ( e == null ) return;

            if ( !Dispatcher.CheckAccess () )
            {
                Dispatcher.BeginInvoke ( DispatcherPriority.Normal, new FileSystemEventHandler ( OnFileCreated ), sender, e );
                return;
            }

            // The path is checked again on the dispatcher thread; if it is now neither a file nor
            // a directory, the handler ends without a requery.
            if ( File.Exists ( e.FullPath ) )
            {
                Trace.WriteLine("OnFileCreated: File Created: " + e.FullPath, AppComponents.ObservableFileSystemExplorer, Level.Information );

                _files.Add ( new ObservableDirInfo ( e.FullPath, true ) );  
            }
            else
            {
                if ( Directory.Exists ( e.FullPath ) )
                {
                    Trace.WriteLine("OnFileCreated: Directory Created: " + e.FullPath, AppComponents.ObservableFileSystemExplorer, Level.Information );

                    _files.Add ( new ObservableDirInfo ( e.FullPath, false ) );
                }
                else
                {
                    Trace.WriteLine("OnFileCreated: Nothing is Created: " + e.FullPath, AppComponents.ObservableFileSystemExplorer, Level.Information );
                    return;
                }
            }

            // BeginQuery then rebuilds _files from disk whenever the watched folder still exists.
            BeginQuery ();
        }

        private void OnFileDeleted( object sender, FileSystemEventArgs e )
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke ( DispatcherPriority.Normal, new FileSystemEventHandler ( OnFileDeleted ), sender, e );
                return;
            }

            ObservableDirInfo fi = _files.GetFile( e.FullPath );

            if ( fi != null )
                _files.Remove( fi );

            BeginQuery();
        }

        private void OnFileRenamed ( object sender, RenamedEventArgs e )
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke ( DispatcherPriority.Normal, new RenamedEventHandler ( OnFileRenamed ), sender, e );
                return;
            }

            // The entry is found by its old path and renamed in place to the new full path before
            // the requery.
            ObservableDirInfo fi = _files.GetFile ( e.OldFullPath.ToString () );

            if ( fi != null )
                fi.ChangeName ( e.FullPath );

            BeginQuery();
        }

        /// <summary>
        /// Only moves the watcher through Path, which ignores missing folders; the returned
        /// collection is new and empty, and the folder's entries appear when BeginQuery next runs.
        /// </summary>
        public ObservableDirInfoCollection GetChildFiles ( string directory )
        {
            Path = directory;

            return new ObservableDirInfoCollection ();
        }

        /// <summary>
        /// Behaves like the single-argument overload: sets Path and returns a new empty collection.
        /// </summary>
        public ObservableDirInfoCollection GetChildFiles ( string directory, bool recursive )
        {
            Path = directory;

            return new ObservableDirInfoCollection ();
        }

        public int ItemsThatCanFit
        {
            get { return _itemsThatCanFit; }
            set
            {
                // True only when the value changes and the old value was not the -1 default.
                // Example: -1 to 12 stores 12 with no query; 12 to 8 stores 8 and reruns
                // BeginQuery with the new page size.
                bool wasUnset = (_itemsThatCanFit != value) && (_itemsThatCanFit != DEFAULT_ITEMS_THAT_CAN_FIT);
                if (_itemsThatCanFit != value)
                {
                    _itemsThatCanFit = value;

                    if (wasUnset) BeginQuery();
                }
            }
        }

        public int TotalPages
        {
            get { return _totalPages; }
            set { _totalPages = value; OnPropertyChanged("TotalPages"); UpdatePageIndicators(); }
        }

        public int CurrentPage
        {
            get { return _currentPage; }
            set
            {
                // Accepts 0 to TotalPages - 1, or any non-negative page while there are no pages;
                // anything else, such as GoToPrevPage on page 0 or GoToNextPage on the last page,
                // is dropped without notification.
                if (value >= 0 && (value < TotalPages || TotalPages == 0))
                {
                    _currentPage = value;
                    // The slice is rebuilt before the notifications so bindings read the new page.
                    ShowCurrentPage();

                    // Property Changed
                    OnPropertyChanged("CurrentPage");
                    OnPropertyChanged("DisplayCurrentPage");

                    UpdatePageIndicators();
                }
            }
        }

        /// <summary>
        /// One-based page number that the PageNFill and PageNSelected properties compare against.
        /// </summary>
        public int DisplayCurrentPage { get { return CurrentPage + 1; } }

        #region Page Indicators

        /// <summary>
        /// With 2 to 8 pages the view gets one graphical indicator per page, pages 3 to 8 appearing
        /// as TotalPages reaches them; above 8 a text indicator; with 0 or 1 page none.
        /// </summary>
        public bool ShowPageIndicators { get { return TotalPages > 1; } }
        public bool ShowGraphicalPageIndicators { get { return TotalPages > 1 && TotalPages <= 8; } }
        public bool ShowTextPageIndicators { get { return TotalPages > 8; } }

        public bool ShowPage3 { get { return TotalPages >= 3; } }
        public bool ShowPage4 { get { return TotalPages >= 4; } }
        public bool ShowPage5 { get { return TotalPages >= 5; } }
        public bool ShowPage6 { get { return TotalPages >= 6; } }
        public bool ShowPage7 { get { return TotalPages >= 7; } }
        public bool ShowPage8 { get { return TotalPages >= 8; } }

        /// <summary>
        /// Opaque white marks the current page and opaque mid-grey the others; both brushes are
        /// static and shared by every instance.
        /// </summary>
        private static readonly SolidColorBrush SelectedBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        private static readonly SolidColorBrush UnselectedBrush = new SolidColorBrush(Color.FromArgb(255, 127, 127, 127));

        public SolidColorBrush Page1Fill { get { return DisplayCurrentPage == 1 ? SelectedBrush : UnselectedBrush; } }
        public SolidColorBrush Page2Fill { get { return DisplayCurrentPage == 2 ? SelectedBrush : UnselectedBrush; } }
        public SolidColorBrush Page3Fill { get { return DisplayCurrentPage == 3 ? SelectedBrush : UnselectedBrush; } }
        public SolidColorBrush Page4Fill { get { return DisplayCurrentPage == 4 ? SelectedBrush : UnselectedBrush; } }
        public SolidColorBrush Page5Fill { get { return DisplayCurrentPage == 5 ? SelectedBrush : UnselectedBrush; } }
        public SolidColorBrush Page6Fill { get { return DisplayCurrentPage == 6 ? SelectedBrush : UnselectedBrush; } }
        public SolidColorBrush Page7Fill { get { return DisplayCurrentPage == 7 ? SelectedBrush : UnselectedBrush; } }
        public SolidColorBrush Page8Fill { get { return DisplayCurrentPage == 8 ? SelectedBrush : UnselectedBrush; } }

        public bool Page1Selected { get { return DisplayCurrentPage == 1; } }
        public bool Page2Selected { get { return DisplayCurrentPage == 2; } }
        public bool Page3Selected { get { return DisplayCurrentPage == 3; } }
        public bool Page4Selected { get { return DisplayCurrentPage == 4; } }
        public bool Page5Selected { get { return DisplayCurrentPage == 5; } }
        public bool Page6Selected { get { return DisplayCurrentPage == 6; } }
        public bool Page7Selected { get { return DisplayCurrentPage == 7; } }
        public bool Page8Selected { get { return DisplayCurrentPage == 8; } }

        /// <summary>
        /// The indicator and fill properties are computed on each read, so this explicit signal is
        /// needed whenever TotalPages or CurrentPage changes.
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

        #endregion // Page Indicators

        public ObservableDirInfoCollection CurrentPageItems
        {
            get
            {
                // Created on first read so a binding never gets null.
                if (_currentPageItems == null) 
                { 
                    _currentPageItems = new ObservableDirInfoCollection(); 
                }
                else
                {
                    // A non-empty page is padded with nulls up to ItemsThatCanFit so the view has
                    // a full set of slots; with 6 per page and 4 items, 2 nulls are added to the
                    // stored collection. An empty page stays empty.
                    int validItems = _currentPageItems.Count;

                    if (validItems > 0)
                    {
                        while (validItems++ < ItemsThatCanFit)
                        {
                            _currentPageItems.Add(null);
                        }
                    }
                }
                return _currentPageItems;
            }
            set
            {
                // Assigning a new collection only stores it and raises a change notification.
                // It does not start a query, since BeginQuery itself assigns through here.
                if (_currentPageItems == null || !_currentPageItems.Equals(value))
                {
                    _currentPageItems = value;
                    OnPropertyChanged("CurrentPageItems");
                }
            }
        }

        protected void ShowCurrentPage()
        {
            ObservableDirInfoCollection newCurrentPageItems = new ObservableDirInfoCollection();

            // A page above TotalPages gets an empty slice at once; a page equal to it falls
            // through and collects nothing, since every entry is skipped.
            if (CurrentPage > TotalPages)
            {
                CurrentPageItems = newCurrentPageItems;
                return;
            }

            IEnumerator enumerator = _files.GetEnumerator();

            // Skips CurrentPage * ItemsThatCanFit entries; page 2 with 6 per page skips 12, and
            // the next loop takes entries 12 to 17.
            for (int i = 0; i < CurrentPage; ++i)
                for (int j = 0; j < ItemsThatCanFit; ++j)
                    enumerator.MoveNext();

            // MoveNext is tested first, so the loop stops at the end of _files even when the page
            // is not full.
            for (int i = 0; enumerator.MoveNext() && i < ItemsThatCanFit; ++i)
            {
                // An entry that fails to cast or add is left out and the loop continues with the
                // next one.
                try
                {
                    newCurrentPageItems.Add((ObservableDirInfo)enumerator.Current);
                }
                catch (Exception ex)
                {
                    var msg = ex.Message;
                }
            }

            // Assigned through the property so a view bound to CurrentPageItems is notified.
            CurrentPageItems = newCurrentPageItems;
        }

        /// <summary>
        /// Both step through the CurrentPage setter, so out-of-range steps are ignored.
        /// </summary>
        public void GoToPrevPage() { --CurrentPage; }
        public void GoToNextPage() { ++CurrentPage; }

        /// <summary>
        /// Shorthand for raising the provider's PropertyChanged by property name.
        /// </summary>
        private void OnPropertyChanged(string property)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(property));
        }
    }
}
