using System.Xml;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Represents the association between a xml node name, and its value as text.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Equality or non-equality operators not required.")]
    public struct NodeNameAndValuePair
    {
        /// <summary>
        /// A default instance has null name and value; CreateAdjacentElementsAsChildNodes rejects a
        /// null or empty name.
        /// </summary>
        private string m_nodeName;
        private string m_nodeValueTxt;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="nodeName">string object, containing the text of the xml element object</param>
        /// <param name="nodeValue">string object, containing the text value of the xml element object</param>
        public NodeNameAndValuePair(string nodeName, string nodeValue)
        {
            // Neither value is checked here; a null value gives an element with no text.
            m_nodeName = nodeName;
            m_nodeValueTxt = nodeValue;
        }

        /// <summary>
        /// Xml node name.
        /// </summary>
        public string NodeName
        {
            get
            {
                return m_nodeName;
            }
        }

        /// <summary>
        /// Xml node text value.
        /// </summary>
        public string NodeValueText
        {
            get
            {
                return m_nodeValueTxt;
            }
        }

    }
}
