namespace Obrotro.Fenvavel.FenvavelController.DynamicDataStore
{
    /// <summary>
    /// The kind of change reported by a data store event
    /// </summary>
    public enum ChangeType : int
    {
        /// <summary>
        /// The default value; events built by the tree always set Add, Update or Delete.
        /// </summary>
        Unknown = 0,
        Add = 1,
        Update = 2,
        Delete = 3,
    }
}
