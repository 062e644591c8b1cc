using System;
using System.Collections.ObjectModel;
using FileExplorer.ViewModel;

namespace FileExplorer.Model
{
    /// <summary>
    /// A file or folder of a watched directory; its details are read from disk by Refresh.
    /// </summary>
    public class ObservableDirInfo : DirInfo
    {
        public ObservableDirInfo(string path, bool isFile)
        {
            DirType = isFile ? Type.File : Type.Folder;
            ChangeName(path);
        }

        /// <summary>
        /// Points the entry at a new path (after a rename) and reads it again.
        /// </summary>
        public void ChangeName(string path)
        {
            FileName = path;
            Path = path;
            if (DirType == Type.File)
                Ext = System.IO.Path.GetExtension(path);
            Refresh();
        }
    }

    /// <summary>
    /// The entries of a watched directory, found by their full path.
    /// </summary>
    public class ObservableDirInfoCollection : ObservableCollection<ObservableDirInfo>
    {
        /// <summary>
        /// The entry for the given full path (compared without case, as Windows paths are), or null.
        /// </summary>
        public ObservableDirInfo GetFile(string path)
        {
            foreach (ObservableDirInfo di in this)
            {
                if (di != null && string.Equals(di.FileName, path, StringComparison.OrdinalIgnoreCase))
                    return di;
            }
            return null;
        }
    }
}
