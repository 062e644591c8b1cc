namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Represents the XmlElementUtility merge types for merging different xml documents.
    /// </summary>
    public enum MergeType
    {
        /// <summary>
        /// The two documents will be merge replacing the similar xml elements.
        /// </summary>
        Replace,
        /// <summary>
        /// The two documents will be merge appending one document to another.
        /// </summary>
        Append,
        /// <summary>
        /// The two documents will be merge prepending one document to another.
        /// </summary>
        Prepend
    }
}
