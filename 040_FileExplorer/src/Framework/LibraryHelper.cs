/*
 * Finds the shell library description files in the user's roaming Libraries folder and reads the
 * folder locations each one lists. GetLibraries filters that folder by extension. GetLibraryPaths
 * loads one library file as XML and resolves every url element, turning knownfolder references
 * into real paths through MostUsedPrograms.GuidToPath. GetLibrariesAndPaths combines both steps
 * into a map keyed by library file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using FileExplorer.Model;

namespace FileExplorer.Framework
{
    class LibraryHelper
    {
        /// <summary>
        /// Keys are file names with their extension. Dictionary.Add would throw on a repeated name.
        /// </summary>
        public static Dictionary<string, List<FileInfo>> GetLibrariesAndPaths()
        {
            Dictionary<string, List<FileInfo>> libsandpaths = new Dictionary<string, List<FileInfo>>();
            foreach (FileInfo lib in GetLibraries())
            {
                libsandpaths.Add(lib.Name, GetLibraryPaths(lib));
            }
            return libsandpaths;
        }

        internal static List<FileInfo> GetLibraryPaths(FileInfo lib)
        {
            //This method reads all the folder locations that are part of this Library
            List<FileInfo> paths = new List<FileInfo>();

            XmlDocument doc = new XmlDocument();
            doc.Load(lib.FullName);

            // GetElementsByTagName searches the whole document, so url elements at any depth are
            // collected, in document order.
            XmlNodeList urlnodes = doc.GetElementsByTagName("url");
            foreach (XmlNode node in urlnodes)
            {
                string resolved = ResolveLibraryPath(node.InnerText);
                // GuidToPath returns an empty string for unknown folders and for user pinned
                // folders, so those locations are dropped here.
                if (!String.IsNullOrEmpty(resolved))
                {
                    // The locations are folders but are wrapped in FileInfo; GetLibraryPathStrings
                    // uses only their full path text.
                    paths.Add(new FileInfo(resolved));
                }
            }
            return paths;
        }
        internal static List<String> GetLibraryPathStrings(FileInfo lib)
        {
            //This method reads all the folder locations that are part of this Library
            List<String> paths = new List<String>();

            foreach (FileInfo path in LibraryHelper.GetLibraryPaths(lib))
            {
                paths.Add(path.FullName);
            }

            return paths;
      }

        internal static List<FileInfo> GetLibraries()
        {
            // This loads the libraries from: %USERPROFILE%\AppData\Roaming\Microsoft\Windows\Libraries

            List<FileInfo> libs = new List<FileInfo>();
            List<FileInfo> extlibs = FileSystemExplorerService.GetChildFiles(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Windows\\Libraries");

            foreach (FileInfo lib in extlibs)
            {
                // The comparison is exact and case-sensitive.
                if (lib.Extension == ".library-ms")
                {
                    libs.Add(lib);
                }
            }
            return libs;
        }

        private static string ResolveLibraryPath(string path)
        {
            // The text after the prefix keeps its braces, and the Guid constructor in GuidToPath
            // accepts that form.
            if (path.StartsWith("knownfolder:"))
            {
                return MostUsedPrograms.GuidToPath(path.Substring("knownfolder:".Length));
            }
            return path;
        }
    }
}
