/*
 * Once a second, while App.chameleonMode is set, refills a list of windows from
 * ZOrder.GetWholeList and corrects two positions in it. If the first entry is not the window named
 * by taskBarName, every entry with that name is made topmost. If the second-to-last entry is not
 * named by desktopName, that entry is sent to the bottom. PollZorder never returns, so it needs a
 * thread of its own. GetTopAndBottom must run before CheckZorder because both work on the shared
 * WinLst.
 */
using System;
using System.Windows;
using FileExplorer.Framework;
using System.Collections;
using System.Windows.Interop;

namespace FileExplorer.Monitor
{
    class ZOrderMon
    {
        private const string taskBarName = "Chameleon Taskbar";
        private const string desktopName = "Touch Optimized Desktop";
        /// <summary>
        /// Holds WindowInfo entries; CheckZorder reads index 0 as the top of the stack and the
        /// second-to-last index as the desktop's expected place.
        /// </summary>
        ArrayList WinLst = new ArrayList();
        public void PollZorder()
        {
            int wTime = 1000;
            while (true)
            {
                // The sleep comes before each check, so the first check runs a second after
                // polling starts, and each later check a second after the last.
                System.Threading.Thread.Sleep(wTime);
                if (App.chameleonMode)
                {
                    GetTopAndBottom();
                    CheckZorder();
                }
            }
        }

        private void CheckZorder()
        {
            int i = 0;

            // The counter i follows the list position. With 5 entries, index 0 gets the taskbar
            // check and index 3 gets the desktop check. With a single entry, Count - 2 is -1, so
            // only the taskbar check runs.
            foreach (WindowInfo child in WinLst)
            {
                if (i == 0)
                {
                    if (!child.name.Equals(taskBarName))
                    {
                        Trace.WriteLine("ZOrder---Taskbar IS NOT on the TOP", AppComponents.ZOrder, Level.Information);
                        // The whole list is scanned again, so every entry with the taskbar name is
                        // moved, not just the first one found.
                        foreach (WindowInfo bar in WinLst)
                        {
                            if (bar.name.Equals(taskBarName))
                            {
                                // 0x0003 = SWP_NOSIZE | SWP_NOMOVE
                                Win32.SetWindowPos(bar.handle, Win32.HWND_TOPMOST, 0, 0, 0, 0, 0x0003u);
                            }
                        }
                    }
                    else
                    {
                        Trace.WriteLine("ZOrder---Taskbar IS on the TOP", AppComponents.ZOrder, Level.Information);
                    }
                }
                else if (i == (WinLst.Count - 2))
                {
                    if (!child.name.Equals(desktopName))
                    {
                        Trace.WriteLine("ZOrder---Desktop IS NOT on the Bottom", AppComponents.ZOrder, Level.Information);
                        // 0x0003 = SWP_NOSIZE | SWP_NOMOVE
                        Win32.SetWindowPos(child.handle, Win32.HWND_BOTTOM, 0, 0, 0, 0, 0x0003u);
                    }
                    else
                    {
                        Trace.WriteLine("ZOrder---Desktop IS on the Bottom", AppComponents.ZOrder, Level.Information);
                    }
                }
                i++;
            }
        }

        private void GetTopAndBottom()
        {
            WinLst.Clear();
            // Clearing first means each pass sees only the windows from the current refresh.
            ZOrder.GetWholeList(ref WinLst);            
        }
    }
}
