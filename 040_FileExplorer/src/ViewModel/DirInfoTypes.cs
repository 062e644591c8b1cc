namespace FileExplorer.ViewModel
{
    public partial class DirInfo
    {
        /// <summary>
        /// Values of DirType; 0 is an entry that was never filled (e.g. a file that does not exist).
        /// </summary>
        public static class Type
        {
            public const int Drive = 1;
            public const int Folder = 2;
            public const int File = 3;
            /// <summary>A name that stands for several folders (Paths) shown as one.</summary>
            public const int Alias = 4;
        }

        /// <summary>
        /// DirType values by the kind of source: a drive, or a virtual folder made of several paths.
        /// </summary>
        public enum DIR
        {
            DRIVEINFO = Type.Drive,
            VIRTUAL = Type.Alias
        }
    }
}
