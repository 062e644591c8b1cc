namespace FileExplorer.Framework
{
    /// <summary>
    /// Part of the application a trace line comes from.
    /// </summary>
    enum AppComponents
    {
        APP,
        ChameleonModalView,
        ChameleonWindowView,
        DirInfo,
        DirectoryViewModel,
        MostUsedPrograms,
        NativeMethods,
        ObservableFileSystemExplorer,
        RegistryHelpers,
        SwitcherWindowView,
        TasbarModel,
        TaskbarView,
        TaskbarViewModel,
        ZOrder
    }

    /// <summary>
    /// Severity of a trace line.
    /// </summary>
    enum Level
    {
        Error,
        Information,
        Verbose,
        Warning
    }

    /// <summary>
    /// Value of the NoStartMenuMorePrograms policy: 0 leaves the programs lists on.
    /// </summary>
    enum AppsPolicies
    {
        enabled = 0,
        disabled = 1
    }

    /// <summary>
    /// wParam of WM_GETICON.
    /// </summary>
    enum WM_GETICON_FLAGS
    {
        ICON_SMALL = 0,
        ICON_BIG = 1,
        ICON_SMALL2 = 2
    }

    /// <summary>
    /// showCmd values of WINDOWPLACEMENT.
    /// </summary>
    enum ShowWindowCommands
    {
        Hide = 0,
        ShowNormal = 1,
        ShowMinimized = 2,
        ShowMaximized = 3
    }
}
