using System;
using System.Windows.Media;
using FileExplorer.Framework;
using FileExplorer.ViewModel;

namespace FileExplorer.Taskbar
{
    /// <summary>
    /// Represents a running application instance; its main window's title, icon (and spare for advanced scenarios)
    /// </summary>
    class RunningApp : ViewModelBase, IComparable
    {
        /// <summary>
        /// Backs Handle property
        /// </summary>
        private IntPtr _handle;

        /// <summary>
        /// Backs Title property
        /// </summary>
        private String _title;

        /// <summary>
        /// Backs IconSrc property
        /// </summary>
        private ImageSource _imgSrc;

        /// <summary>
        /// Backs WindowModuleFileName property
        /// </summary>
        private String _windowModuleFileName;

        /// <summary>        
        /// Backs WindowStartTime
        /// </summary>
        private DateTime _WindowStartTime;

        /// <summary>
        /// Backs _psStartTime
        /// </summary>
        private long _psStartTime;

        /// <summary>
        /// Window handle for this main window
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                return _handle;
            }
            set
            {
                // Every setter in this class raises PropertyChanged even when the value is
                // unchanged, so bound views refresh on each assignment.
                _handle = value;
                OnPropertyChanged("Handle");
            }
        }

        /// <summary>
        /// Time for this main window Started
        /// </summary>
        public DateTime Time
        {
            get
            {
                return _WindowStartTime;
            }
            set
            {
                _WindowStartTime = value;
                OnPropertyChanged("Time");
            }
        }

        /// The System.Diagnostics.Process.StartTime property gets which is just to be the time that the associated 
        /// process was started. It is NOT particularly accurate but it should be accurate enough to be used as a 
        /// sort criteria.
        public long PsStartTime
        {
            get
            {
                return _psStartTime;
            }
            set
            {
                _psStartTime = value;
                OnPropertyChanged("PsStartTime");
            }
        }

        /// <summary>
        /// Window title of the main window
        /// </summary>
        public String Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        /// <summary>
        /// Window icon as .NET type for WPF
        /// </summary>
        public ImageSource IconSrc
        {
            get
            {
                return _imgSrc;
            }
            set
            {
                _imgSrc = value;
                OnPropertyChanged("IconSrc");
            }
        }

        /// <summary>
        /// Name of the Window Process. Since running multiple instances of the same program creates the same 
        /// window process name, this can be used to group instances of the same program.
        /// </summary>
        public String WindowModuleFileName
        {
            get
            {
                // Lazily filled from the window handle when null or empty. The cached value raises
                // no PropertyChanged, and an empty result is re-queried on every read.
                if (_windowModuleFileName == null || _windowModuleFileName.Length == 0)
                    _windowModuleFileName = NativeMethods.GetWindowModuleFileName(_handle);
                return _windowModuleFileName;
            }
            set
            {
                _windowModuleFileName = value;
                OnPropertyChanged("WindowModuleFileName");
            }
        }

        /// <summary>
        /// Implements ICompareTo
        /// </summary>
        /// <param name="b">Object to compare to</param>
        /// <returns>-1 if less, 1 if more, 0 is equal</returns>
        public int CompareTo(object b)
        {
            // b must be a non-null RunningApp; any other object throws InvalidCastException, and
            // null fails once Comparator reads its members.
            return RunningApp.Comparator(this, (RunningApp)b);
        }

        /// <summary>
        /// Sort comparator via Windows process module name
        /// </summary>
        /// <param name="x">Comparing Left Obj</param>
        /// <param name="y">Comparing Right Obj</param>
        /// <returns>Returns -1 if x &lt; y, 0 if x == y, 1 if x &gt; y</returns>
        public static int SortComparator(RunningApp x, RunningApp y)
        {
            // Null module names sort after non-null ones, and two nulls compare equal. Reading the
            // property may trigger the native lookup above before the comparison.
            if (x.WindowModuleFileName == null)
            {
                if (y.WindowModuleFileName == null)
                    return 0;
                else
                    return 1;
            }
            else if (y.WindowModuleFileName == null)
            {
                return -1;
            }
            // string.CompareTo is culture-sensitive, so the ordering depends on the current
            // culture.
            return x.WindowModuleFileName.CompareTo(y.WindowModuleFileName);
        }
        /// <summary>
        /// Full comparator
        /// </summary>
        /// <param name="x">Comparing Left Obj</param>
        /// <param name="y">Comparing Right Obj</param>
        /// <returns>Returns -1 if x &lt; y, 0 if x == y, 1 if x &gt; y</returns>
        public static int Comparator(RunningApp x, RunningApp y)
        {
            // Ordering is title, then handle, then icon; the first non-zero result wins. x.Title
            // and both IconSrc values must be non-null or this throws.
            int titleCompare = x.Title.CompareTo(y.Title);
            if (titleCompare > 0)
                return 1;
            else if (titleCompare < 0)
                return -1;
            int handleCompare;
            IntPtr hand = x.Handle;
            // Handles are compared as decimal strings, not as numbers: handle 100 gives "100",
            // which sorts before "99".
            handleCompare = hand.ToString().CompareTo(y.Handle.ToString());
            if (handleCompare > 0)
                return 1;
            else if (handleCompare < 0)
                return -1;
            // ImageSource.ToString is the only icon comparison, so two different icons with the
            // same string form count as equal.
            int iconCompare = x.IconSrc.ToString().CompareTo(y.IconSrc.ToString());
            if (iconCompare > 0)
                return 1;
            else if (iconCompare < 0)
                return -1;
            return 0;
        }

        public static int TimeComparator(RunningApp x, RunningApp y)
        {
            // Ascending by process start time only. Apps with equal start times return 0, and
            // List.Sort is unstable, so their relative order can change between sorts.
            int startTimeCompare = x.PsStartTime.CompareTo(y.PsStartTime);
            if (startTimeCompare > 0)
                return 1;
            else if (startTimeCompare < 0)
                return -1;
            return 0;
        }
    }

}
