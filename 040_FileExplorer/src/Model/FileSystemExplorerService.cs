using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FileExplorer.Model
{
    /// <summary>
    /// Lists drives, folders and files for the views. Hidden entries are left out, and a folder
    /// that cannot be read gives an empty list.
    /// </summary>
    public static class FileSystemExplorerService
    {
        /// <summary>
        /// The drives of this machine, without those the NoDrives/NoViewOnDrive policies hide
        /// (App.drivesPolicy: bit 0 is A:, bit 25 is Z:).
        /// </summary>
        public static IList<DriveInfo> GetRootDirectories()
        {
            List<DriveInfo> drives = new List<DriveInfo>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                int letter = char.ToUpperInvariant(drive.Name[0]) - 'A';
                if (letter >= 0 && letter < 26 && (App.drivesPolicy & (1 << letter)) != 0)
                    continue;
                drives.Add(drive);
            }
            return drives;
        }

        public static List<DirectoryInfo> GetChildDirectories(string path)
        {
            try
            {
                return new DirectoryInfo(path).GetDirectories().Where(d => (d.Attributes & FileAttributes.Hidden) == 0).ToList();
            }
            catch (System.Exception e) when (e is IOException || e is System.UnauthorizedAccessException)
            {
                return new List<DirectoryInfo>();
            }
        }

        public static List<FileInfo> GetChildFiles(string path)
        {
            return GetChildFiles(path, false);
        }

        /// <param name="recursive">also the files of all subfolders</param>
        public static List<FileInfo> GetChildFiles(string path, bool recursive)
        {
            try
            {
                return new DirectoryInfo(path).GetFiles("*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .Where(f => (f.Attributes & FileAttributes.Hidden) == 0).ToList();
            }
            catch (System.Exception e) when (e is IOException || e is System.UnauthorizedAccessException)
            {
                return new List<FileInfo>();
            }
        }
    }
}
