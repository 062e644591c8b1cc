/*
 * Plain data holder with settable properties for a text label, a WPF image, one path string and a
 * path array.
 */
using System.Windows.Media;

namespace FileExplorer
{

    class NavObj
    {
        public string NavLabel { get; set; }
        public ImageSource NavIcon { get; set; }
        public string NavPath { get; set; }
        public string[] NavPaths { get; set; }

        public NavObj() { }
    }
}
