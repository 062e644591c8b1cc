namespace FileExplorer.Model
{
    /// <summary>
    /// What happened to a running application's window between two polls.
    /// </summary>
    enum RunningAppState
    {
        Added,
        Removed,
        Updated
    }
}
