/*
 * Wraps a drive, folder, file or alias entry as a bindable view-model item for the explorer views.
 * Each constructor fills Name, Path, Root, Parent and DirType from the matching System.IO object.
 * DisplayName, IsFolder and Comparator then derive labels and sort order from those fields. The
 * icon is loaded lazily: reading ImgSrc while it is empty starts a background STA thread that runs
 * LoadIcon, which assigns ImgSrc through its setter so a change notification reaches bindings.
 * Refresh re-reads timestamps and size from disk through TakeSnapshot, which looks the item up by
 * FileName.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System;
using System.IO;
using System.Windows.Media;
using System.Collections;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Windows.Interop;
using FileExplorer.Properties;
using System.Threading;
using FileExplorer.Framework;

namespace FileExplorer.ViewModel
{
    public partial class DirInfo : ViewModelBase, IComparable
    {
        /// <summary>
        /// Registers a dependency property named Childs of type IList&lt;DirInfo&gt;, with DirInfo
        /// as its owner.
        /// </summary>
        public static readonly DependencyProperty propertyChilds =
            DependencyProperty.Register("Childs", typeof(IList<DirInfo>), typeof(DirInfo));

        private DateTime _creationTime;
        private DateTime _lastAccessTime;
        private DateTime _lastWriteTime;
        private long _length;
        private ImageSource _imgsrc;

        /// <summary>
        /// The directory or file name
        /// </summary>
        public String Name { get; set; }

        public override String DisplayName
        {
            get
            {
                // Drives, and roots whose Name equals both Root and Path, get the drive label, so
                // "C:\" becomes "C: Drive".
                if (this.DirType == DirInfo.Type.Drive || (this.Name == this.Root && this.Name == this.Path))
                {
                    if (string.IsNullOrEmpty(this.Name))
                        return "";
                    else if (this.Name.EndsWith("\\"))
                        return string.Format("{0} Drive", this.Name.Substring(0, this.Name.Length - 1));
                    else
                        return string.Format("{0} Drive", this.Name);
                }
                else
                {
                    // For "C:\docs\report.txt" this gives "report"; a null Path, as for aliases,
                    // yields null and falls through to Name below.
                    string fileName = System.IO.Path.GetFileNameWithoutExtension(this.Path);
                    if (fileName != null && fileName.Length > 0)
                        return fileName;
                    else
                    {
                        if (string.IsNullOrEmpty(this.Name))
                            return "";

                        // A trailing backslash is trimmed, so "D:\" shows as "D:".
                        if (this.Name.EndsWith("\\"))
                            return this.Name.Substring(0, this.Name.Length - 1);
                        else
                            return this.Name;
                            
                    }
                }
            }

            
        }
        

        /// <summary>
        /// The directory or file path
        /// </summary>
        public String Path { get; set; }

        /// <summary>
        /// Set only by the alias constructor; holds every path the alias stands for.
        /// </summary>
        public string[] Paths { get; set; }

        public String Root { get; set; }

        public String Size { get; set; }
        
        public String Ext { get; set; }

        /// <summary>
        /// Holds one of the DirInfo.Type constants, compared as an int.
        /// </summary>
        public int DirType { get; set; }

        public ImageSource ImgSrc
        {
            get
            {
                // Returns the current value at once, which is null on the first read. The loader
                // thread later sets the field through the setter, whose OnPropertyChanged makes
                // bindings read the icon again. Each read while the field is still null starts one
                // more thread.
                if (_imgsrc == null)
                {
                    Thread t = new Thread(() =>
                    {
                        try
                        {
                            LoadIcon();
                        }
                        catch (Exception e)
                        {
                            System.Diagnostics.Debug.WriteLine(e.Message);
                        }
                    });
                    // The loader runs in a single-threaded apartment, and as a background thread
                    // it does not keep the process alive on exit; exceptions from LoadIcon only
                    // reach debug output.
                    t.SetApartmentState(ApartmentState.STA);
                    t.IsBackground = true;
                    t.Start();
                }
                return _imgsrc;
            }
            set 
            {
                _imgsrc = value;
                OnPropertyChanged("ImgSrc");
            }
        }

        public DirectoryInfo Parent { get; set; }

        public bool IsChanged { get; set; }

        public String FileName { get; set; }

        /// <summary>
        /// True for folders, drives, aliases, and files whose extension is exactly ".library-ms";
        /// that extension test is case-sensitive.
        /// </summary>
        public bool IsFolder
        {
            get
            {
                return this.DirType == DirInfo.Type.Folder ||
                    this.DirType == DirInfo.Type.Drive || this.DirType == DirInfo.Type.Alias ||
                    (this.DirType == DirInfo.Type.File && this.Ext == ".library-ms");
            }
        }

        /// <summary>
        /// lockobj guards iconcache, which maps an extension to its loaded BitmapSource. Both
        /// fields belong to this instance, so cached icons are reused only by later loads on the
        /// same item.
        /// </summary>
        private object lockobj = new object();
        private System.Collections.Hashtable iconcache = new System.Collections.Hashtable();

        
        public DirInfo()
        {
        }
        
        /// <param name="directoryName">Directory name</param>
        public DirInfo(String directoryName)
        {
            // A null name gives an item with an empty Name and every other field at its default.
            if (directoryName == null)
                Name = "";
            else
            {
                Name = directoryName;
                // For a root such as "C:\", Root, Name and Path are equal, so Parent becomes a
                // DirectoryInfo named by the My Computer resource string instead of a real parent.
                Root = Directory.GetDirectoryRoot(Name);

                Path = directoryName;
                if (Name == Root && Name == Path)
                    Parent = new DirectoryInfo(Resources.My_Computer_String);
                else
                    Parent = Directory.GetParent(Name);

                this.DirType = Type.Folder;
                // LastWriteTime is read only when the directory exists; otherwise it stays at
                // DateTime's default.
                if (Directory.Exists(directoryName))
                    LastWriteTime = (new DirectoryInfo(directoryName)).LastWriteTime;
            }
        }

        public DirInfo(DirectoryInfo dir) : this()
        {
            if (dir == null)
                Name = "";
            else
            {
                // Name is only the last path segment, while Path holds the full name and Root the
                // root's name.
                Name = dir.Name;
                Root = dir.Root.Name;

                Path = dir.FullName;
                // Only a root directory matches here, since only there do Name, Root name and
                // FullName agree; it gets the My Computer parent.
                if (Name == Root && Name == Path)
                {
                    Parent = new DirectoryInfo(Resources.My_Computer_String);
                    this.DirType = Type.Drive;
                }
                else
                    Parent = dir.Parent;

                this.DirType = Type.Folder;
                LastWriteTime = dir.LastWriteTime;
            }
        }

        public DirInfo(FileInfo fileobj)
        {
            // A file that does not exist leaves every field at its default, with Name null rather
            // than empty.
            if (fileobj == null)
                Name = "";
            else if (fileobj.Exists)
            {
                Name = fileobj.Name;
                Path = fileobj.FullName;
                
                this.DirType = Type.File;
                // Size is whole kilobytes rounded down by integer division: 2047 bytes gives "1
                // KB", and anything under 1024 bytes gives "0 KB".
                Size = (fileobj.Length / 1024).ToString() + " KB";
                Ext = fileobj.Extension;
                LastWriteTime = fileobj.LastWriteTime;
            }
        }

        public DirInfo(DriveInfo driveobj) : this()
        {
            if (driveobj == null)
                Name = "";
            else
            {
                // get rid of trailing slash if it exists
                if (driveobj.Name.EndsWith("\\"))
                    Name = driveobj.Name.Substring(0, driveobj.Name.Length - 1);
                else
                    Name = driveobj.Name;
                // For a drive named "C:\", Name and Root become "C:" while Path keeps "C:\".
                Root = this.Name;

                Path = driveobj.Name;

                Parent = new DirectoryInfo(Resources.My_Computer_String);
                this.DirType = Type.Drive;
                // Assigning null through the setter raises the ImgSrc change notification; the
                // icon itself is loaded on the next read.
                ImgSrc = null;
            }
        }

        /// <summary>
        /// Builds an alias: Path is left null and Paths holds the virtual paths, so DisplayName
        /// falls back to Name and Ext stays null.
        /// </summary>
        public DirInfo(String name, String realPath, String[] virtualPaths, DirectoryInfo parent)
        {
            Name = name;
            Path = null;
            DirType = Type.Alias;
            Paths = virtualPaths;
            Parent = parent;
        }

        /// <summary>
        /// Asks NativeMethods.DoLnkIconLoad for the icon of this exact path. When that returns
        /// null, it falls back to the shared App.folderIcon or App.fileIcon, chosen by IsFolder.
        /// </summary>
        private BitmapSource LoadAnyIcon(string Path)
        {
            BitmapSource icon = NativeMethods.DoLnkIconLoad(Path);
            if (icon == null)
            {
                if (IsFolder)
                {
                    return App.folderIcon;
                }
                else
                {
                    return App.fileIcon;
                }
            }

            return icon;
        }
        public void LoadIcon()
        {
            // Items with no extension (folders, drives, aliases) and .lnk or .exe files get an
            // icon per path and skip the cache. The test ignores case and matches the text
            // anywhere in Ext.
            if (Ext == null || (Ext.ToLower().Contains(".lnk") || Ext.ToLower().Contains(".exe")))
            {
                ImgSrc = LoadAnyIcon(Path);
            }
            else
            {
                // If we haven't already loaded the icon, load it now.
                lock (lockobj)
                {
                    // The first load of an extension pays for the native call, and later loads of
                    // the same extension reuse the cached BitmapSource. The lock stops two loader
                    // threads from both adding one key, which Hashtable.Add would reject with an
                    // exception.
                    if (iconcache.ContainsKey(Ext) == false)
                    {
                        BitmapSource bitmapSource = NativeMethods.DoIconLoad(Path);
                        if (bitmapSource == null)
                        {
                            bitmapSource = LoadAnyIcon(Path);
                        }
                        
                        // Only a non-null result is cached and assigned; on null, ImgSrc is left
                        // unchanged and the problem is traced.
                        if (null != bitmapSource)
                        {
                            iconcache.Add(Ext, bitmapSource);
                            ImgSrc = bitmapSource;
                        }
                        else 
                            Trace.WriteLine(String.Format("Problem getting icon for extension {0} (file {1})", Ext, Name),
                                AppComponents.DirInfo, Level.Error);
                    }
                    // else use cached icon
                    else
                    {
                        ImgSrc = (BitmapSource)iconcache[Ext];
                    }
                }
            }
        }

        /// <summary>
        /// The private setters of these timestamps and of Length skip equal values and raise no
        /// change notification.
        /// </summary>
        public DateTime CreationTime
        {
            get { return this._creationTime; }
            private set
            {
                if (this._creationTime == value)
                {
                    return;
                }
                this._creationTime = value;
            }
        }

        public DateTime LastAccessTime
        {
            get { return this._lastAccessTime; }
            private set
            {
                if (this._lastAccessTime == value)
                {
                    return;
                }
                this._lastAccessTime = value;
            }
        }

        public DateTime LastWriteTime
        {
            get { return this._lastWriteTime; }
            private set
            {
                if (this._lastWriteTime == value)
                {
                    return;
                }
                this._lastWriteTime = value;
            }
        }

        /// <summary>
        /// Holds a byte count for files; for folders, TakeSnapshot stores the number of immediate
        /// entries here.
        /// </summary>
        public long Length
        {
            get { return this._length; }
            private set
            {
                if (this._length == value)
                {
                    return;
                }
                this._length = value;
            }
        }

        public string Updated
        {
            get 
            {
                // Formats as abbreviated month, day, four-digit year, 12-hour time and AM/PM
                // designator, using the current culture.
                return "Updated: " + LastWriteTime.ToString("MMM d, yyyy h:mm tt");
            }
        }

        public string Extension
        {
            get
            {
                // Upper-cases the stored extension, so ".txt" shows as ".TXT"; null or empty gives
                // "".
                if (this.Ext != null && Ext != "")
                    return Ext.ToUpper();
                return "";
            }
        }

        public void Refresh()
        {
            // TakeSnapshot runs first so the re-read values are in place before MarkAsChanged
            // toggles IsChanged.
            this.TakeSnapshot();
            this.MarkAsChanged();
        }

        private void TakeSnapshot()
        {
            if (this.DirType == Type.File)
            {
                // The item is looked up by FileName, not by Path.
                var fileInfo = new FileInfo(this.FileName);

                this.Name = fileInfo.Name;
                this.LastAccessTime = fileInfo.LastAccessTime;
                this.CreationTime = fileInfo.CreationTime;
                this.LastWriteTime = fileInfo.LastWriteTime;
                this.Length = fileInfo.Length;
            }
            else
            {
                var directoryInfo = new DirectoryInfo(this.FileName);

                this.Name = directoryInfo.Name;
                this.LastAccessTime = directoryInfo.LastAccessTime;
                this.CreationTime = directoryInfo.CreationTime;
                this.LastWriteTime = directoryInfo.LastWriteTime;
                this.Length = 0;

                // Counts files and subdirectories directly inside the folder, not recursively, so
                // a folder with 3 files and 2 subfolders gets Length 5.
                var children = Directory.GetFileSystemEntries(this.FileName);
                foreach (var child in children)
                    this.Length += 1; 
            }
           
        }

        private void MarkAsChanged()
        {
            this.IsChanged = true;
            this.IsChanged = false;
        }

        public int CompareTo(object obj)
        {
            // Casts obj to DirInfo, so comparing against any other type throws
            // InvalidCastException.
            return Comparator(this, (DirInfo)obj);
        }

        /// <summary>
        /// Only Type.Folder is sorted ahead, so a folder against a file returns -1 and a file
        /// against a folder returns 1. Drives, aliases and files compare among themselves purely by
        /// DisplayName, with culture-sensitive string comparison.
        /// </summary>
        public static int Comparator(DirInfo x, DirInfo y)
        {
            if (x.DirType == Type.Folder && y.DirType != Type.Folder)
                return -1;
            if (x.DirType != Type.Folder && y.DirType == Type.Folder)
                return 1;
            return x.DisplayName.CompareTo(y.DisplayName);
        }

        public interface IDisposable
        {
            void Dispose();
        }
    }
}
