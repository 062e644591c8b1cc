/*
 * Turns user actions in the directory view into navigation on the shared ExplorerWindowViewModel
 * by changing its CurrentDirectory, CurrentPage and DesktopMode. Opening a file launches it
 * through the shell on a BackgroundWorker. Opening anything else, going to a parent, or going to a
 * path all end in GoToDirectory. When a path dictionary is set, GoToDirectory swaps a requested
 * path for its mapped targets before publishing it. One target becomes a plain folder or a null
 * directory, and several targets become an alias item.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.ComponentModel;
using FileExplorer.Framework;
using FileExplorer.View;
using Trace = FileExplorer.Framework.Trace;

namespace FileExplorer.ViewModel
{
    public class DirectoryViewerViewModel : ViewModelBase
    {
        // ExplorerWindow ViewModel
        private ExplorerWindowViewModel _evm;
        private DirInfo _currentItem;
        // for touch version - optimized desktop
        private Dictionary<string, string[]> _dict;

        /// <summary>
        /// Without a dictionary, no path is redirected until UpdateDictionary is called.
        /// </summary>
        public DirectoryViewerViewModel(ExplorerWindowViewModel evm)
        {
            _evm = evm;
        }

        public DirectoryViewerViewModel(ExplorerWindowViewModel evm, Dictionary<string, string[]> dict)
        {
            _evm = evm;
            _dict = dict;
        }

        public DirInfo CurrentItem
        {
            get { return _currentItem; }
            set
            {
                _currentItem = value;
            }
        }

        public void ResetDictionary()
        {
            _evm.DesktopMode = false;
            _dict = null;
        }

        /// <summary>
        /// Turns desktop mode on by default.
        /// </summary>
        public void UpdateDictionary(Dictionary<string, string[]> dict)
        {
            UpdateDictionary(dict, true);
        }

        public void UpdateDictionary(Dictionary<string, string[]> dict, bool desktopMode)
        {
            _dict = dict;
            _evm.DesktopMode = desktopMode;
        }

        public void OpenCurrentObject()
        {
            // The path is read on the calling thread before the worker starts, so the worker is
            // unaffected if CurrentItem changes meanwhile.
            string path = CurrentItem != null ? CurrentItem.Path : null;
            if (CurrentItem != null && CurrentItem.DirType != null)
            {
                if (CurrentItem.DirType == DirInfo.Type.File)
                {
                    BackgroundWorker bgw = new BackgroundWorker();
                    bgw.DoWork += (object sender, DoWorkEventArgs e) =>
                    {
                        string fileName = System.IO.Path.GetFileName(path);
                        if (fileName != null && path != null)
                        {
                            ProcessStartInfo psi = new ProcessStartInfo(path);
                            psi.WindowStyle = ProcessWindowStyle.Maximized;

                            try
                            {
                                // The shell opens the file with its associated program, in a
                                // maximized window.
                                Process.Start(psi);
                            }

                            catch (System.ComponentModel.Win32Exception ex)
                            {
                                // A Win32 error whose native code equals
                                // NativeMethods.ERROR_CANCELLED is ignored without a trace or a
                                // message. Other launch errors are traced and reported in a
                                // message box.
                                if (ex.NativeErrorCode != NativeMethods.ERROR_CANCELLED)
                                {
                                    Trace.WriteLine("Error Opening:" + path + ". " + ex.Message, 
                                        AppComponents.DirectoryViewModel, Level.Error);
                                    
                                    MessageBox.Show("Cannot open file " + path + ".\nCheck your network connection and try again, or contact your help desk for assistance.", 
                                        "Cannot Open File " + fileName, 
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                            }
                            
                        }
                        return;
                    };
                    

                    bgw.RunWorkerAsync();
                }
                else
                {
                    // Every item that is not a file, including folders, drives and aliases, is
                    // navigated to rather than launched.
                    this.GoToDirectory(CurrentItem);
                }
            }
        }

        public void OpenParentObject()
        {
            if (_evm.CurrentDirectory != null && _evm.CurrentDirectory.Parent != null)
            {
                // The parent is wrapped through the DirectoryInfo constructor and sent through
                // GoToDirectory, so dictionary mappings apply to it too. A drive's parent is the
                // My Computer DirectoryInfo, not null.
                GoToDirectory(new DirInfo(_evm.CurrentDirectory.Parent));
            }
            else if (_evm.CurrentDirectory != null && _evm.CurrentDirectory.Parent == null)
            {
                // With no parent, the current directory is cleared.
                _evm.CurrentDirectory = null;
            }
        }


        public void GoToDirectory(DirInfo di)
        {
			// If _dict maps the path to one entry equal to ChameleonWindow.NULLPATH, the view gets
			// a null directory. One real path gives a folder item for that path. Two or more give
			// an alias item that keeps the original display name and parent, with every target in
			// Paths.
			if (_dict != null && di != null && _dict.ContainsKey(di.Path))
            {
                if (_dict[di.Path].Length == 1)
                {
                    if (_dict[di.Path][0].Equals(ChameleonWindow.NULLPATH))
                    {
                        di = null;
                    }
                    else
                    {
                        di = new DirInfo(_dict[di.Path][0]);
                    }
                }
                else
                {
                    di = new DirInfo(di.DisplayName, di.Path, _dict[di.Path], di.Parent);
                }
            }
            _evm.CurrentDirectory = di;
        }
        
        public void GoToDirectory(string path)
        {
            // An existing directory goes through the DirectoryInfo constructor, which sets the
            // short Name and LastWriteTime. Any other string goes to the string constructor, where
            // Name is the whole string.
            if (Directory.Exists(path))
            {
                GoToDirectory(new DirInfo(new DirectoryInfo(path)));
            }
            else
            {
                GoToDirectory(new DirInfo(path));
            }
        }

        public void GoToNextPage()
        {
            // Moves by one page, with no bounds check here.
            _evm.CurrentPage += 1;
        }

        public void GoToPrevPage()
        {
            _evm.CurrentPage -= 1; 
        }
    }
}
