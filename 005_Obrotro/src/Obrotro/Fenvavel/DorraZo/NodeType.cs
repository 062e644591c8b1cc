using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Used in ServicesConfiguration classes, that derived from ServicesConfigurationsBase, allows for 
    /// data placed within the the underlying xml fragment object BodyXml,  to store data types, in the same way that the App Data Capability's XformXml file stores 
    /// things.
    /// </summary>
    public enum NodeType
    {
        /// <summary>
        /// true or false values
        /// </summary>
        IsBool,
        /// <summary>
        /// whole number, only positive supported.
        /// </summary>
        IsInteger,
        /// <summary>
        /// unicode characters allowed - no restriction on length.
        /// </summary>
        IsString,
        /// <summary>
        /// string, defined as a child element of another string element
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Multi", Justification = "Name is correct according to xsd types")]
        IsMultiString
    }
}
