using System;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Xml.Schema;

namespace Obrotro.Utils.Xml
{
    /// <summary>
    /// Class that wraps an XmlReader, and filters out namespace attributes for types
    /// that were unknown to the app, such as node types that appear in the schema doc
    /// but not in the runtime after build.
    /// </summary>
    /// <remarks>
    /// This class is required to unmarshal documents against a schema that includes
    /// node types that do not exist in the runtime (ex. UI interface classes).  Since
    /// the runtime document will contain these nodes (because the schema permits it),
    /// unmarshalling must be able to proceed against the node. To do this, the namespace
    /// attribute that would normally define the schema type for this node is filtered out,
    /// which causes the runtime to treat these nodes as Any, and proceed past the unknown
    /// nodes.
    /// </remarks>
    public sealed class SkipTypeValidatingReader : XmlWrappingReader
    {
        #region Construction

        /// <summary>
        /// The real constructor, which does not really "do anything", but does validate
        /// parameters.
        /// </summary>
        /// <param name="typeName">The schema type of unknown type nodes to filter out</param>
        /// <exception cref="ArgumentNullException">If either param is null</exception>
        /// <exception cref="ArgumentException">If typeName is an empty string</exception>
        private SkipTypeValidatingReader(String typeName)
        {
            // Only typeName is checked; the schema arguments go unchecked to XmlSchemaSet.Add.
            if (typeName == null)
            {
                throw new ArgumentNullException("The supplied type name was null");
            }

            // Null and empty are both rejected, so a node without a schema type, whose name comes
            // out null, never matches.
            if (typeName.Length == 0)
            {
                throw new ArgumentException("The supplied type name was empty");
            }

            m_strTypeToSkip = typeName;
        }

        /// <summary>
        /// Constructor.  Builds the XmlReader and attaches it to the XmlWrappingReader
        /// base class.
        /// </summary>
        /// <param name="textReader">An output stream for messages</param>
        /// <param name="typeName">The schema type of unknown type nodes to filter out</param>
        /// <param name="schemaNamespace">The namespace of the schema to validate against</param>
        /// <param name="schemaUri">The schema to use to validate the XML being read. </param>
        /// <exception cref="ArgumentNullException">If either param is null</exception>
        /// <exception cref="ArgumentException">If typeName is an empty string</exception>
        public SkipTypeValidatingReader(TextReader textReader, String typeName, String schemaNamespace, String schemaUri)
            : this(typeName)
        {
            XmlReaderSettings settings = CommonSettingsCreator();
            // A null schemaNamespace makes the set use the schema's own targetNamespace. Compile
            // throws on schema errors here, before any document node is read.
            settings.Schemas.Add(schemaNamespace, schemaUri);
            settings.Schemas.Compile();
            // CloseInput keeps its default of false, so closing this reader leaves textReader open
            // and the caller still owns it.
            Reader = XmlReader.Create(textReader, settings);
        }

        /// <summary>
        /// Constructor.  Builds the XmlReader and attaches it to the XmlWrappingReader
        /// base class.
        /// </summary>
        /// <param name="textReader">An output stream for messages</param>
        /// <param name="typeName">The schema type of unknown type nodes to filter out</param>
        /// <param name="schemaNamespace">The namespace of the schema to validate against</param>
        /// <param name="schemaReader">The schema to use to validate the XML being read.</param>
        public SkipTypeValidatingReader(TextReader textReader, String typeName, String schemaNamespace, XmlReader schemaReader)
            : this(typeName)
        {
            // The assert is compiled only in debug builds.
            Debug.Assert(schemaReader != null, "schemaReader must not be null");
            XmlReaderSettings settings = CommonSettingsCreator();
            settings.Schemas.Add(schemaNamespace, schemaReader);
            settings.Schemas.Compile();
            Reader = XmlReader.Create(textReader, settings);
        }

        /// <summary>
        /// Constructor.  Builds the XmlReader and attaches it to the XmlWrappingReader
        /// base class.
        /// </summary>
        /// <param name="textReader">An output stream for messages</param>
        /// <param name="typeName">The schema type of unknown type nodes to filter out</param>
        /// <param name="schema">The schema to use to validate the XML being read.</param>
        public SkipTypeValidatingReader(TextReader textReader, String typeName, XmlSchema schema)
            : this(typeName)
        {
            XmlReaderSettings settings = CommonSettingsCreator();
            settings.Schemas.Add(schema);
            settings.Schemas.Compile();
            Reader = XmlReader.Create(textReader, settings);
        }

        /// <summary>
        /// Creates the XmlReaderSettings to be used by all the constructors
        /// </summary>
        /// <returns>an XmlReaderSettings object</returns>
        private XmlReaderSettings CommonSettingsCreator()
        {
            XmlReaderSettings settings = new XmlReaderSettings();

            // A document with more than one root element is rejected.
            settings.ConformanceLevel = ConformanceLevel.Document;
            settings.IgnoreComments = true;
            // Comments and whitespace are dropped before they reach Read, so they never enter the
            // skip loop.
            settings.IgnoreWhitespace = true;
            // None turns off inline schemas, schemaLocation hints, identity constraints and
            // warning reports, so only the schemas added to settings.Schemas apply. No
            // ValidationEventHandler is attached, so a validation error throws from Read.
            settings.ValidationFlags = XmlSchemaValidationFlags.None;
            // Read depends on this: the type to skip is found through SchemaInfo, which carries
            // schema types only when validating.
            settings.ValidationType = ValidationType.Schema;
            return settings;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Reads the next node, moving suppressing the reading of nodes that
        /// should be skipped.
        /// </summary>
        /// <returns>True if the next read succeeded</returns>
        public override bool Read()
        {
            bool fSucceeded = base.Read();
            // Checked on every node read, including end elements and text. A node without a type
            // yields null, which never equals m_strTypeToSkip.
            string strSchemaName = (SchemaInfo.SchemaType != null) ? SchemaInfo.SchemaType.Name : null;

            // If the Read() succeeded and the schema type of the node being read is
            // the one to skip, read past this node and all of its children
            while (fSucceeded && strSchemaName == m_strTypeToSkip)
            {
                Trace.WriteLine(String.Format("Obrotro.Utils.Xml.SkipUnknownElementsReader.Read - Filtering out: [{0}] and all children. Depth: [{1}], node type: [{2}], value: [{3}], schema type: [{4}]",
                                                    Name,
                                                    Depth,
                                                    NodeType,
                                                    Value,
                                                    strSchemaName), "Debug9");
                // Mark this element as being skipped
                m_strElementBeingSkipped = Name;
                // The name and depth of the starting element identify its matching end. A nested
                // element with the same name sits deeper and does not end the skip.
                m_skipElementDepth = Depth;

                // Loop until we have read past the end of the skipped section, left its
                // depth, or reached the end of the doc
                bool fInSkipSection = true;
                // Example for <root><a><b/></a><c/></root> with a typed to skip: reads a, b and
                // </a>, then c, and returns on c. An empty <a/> ends on the first check. The depth
                // test also stops the loop if the reader climbs above the skipped element.
                while (fSucceeded && fInSkipSection && Depth >= m_skipElementDepth)
                {
                    // Check to see if we are at the end of the skipped section; the node
                    // after it is still read before leaving the loop
                    if (AtEndOfSkipSection())
                    {
                        fInSkipSection = false;
                    }

                    // The node read after the end of the section is the node this call returns to
                    // the caller, unless it too has the type to skip.
                    fSucceeded = base.Read();
                }

                Trace.WriteLine(String.Format("Obrotro.Utils.Xml.SkipUnknownElementsReader.Read - Stopped filtering at: [{0}], depth: [{1}], node type: [{2}], value: [{3}], ",
                                                    Name,
                                                    Depth,
                                                    NodeType,
                                                    Value), "Debug9");
                // Reset
                m_strElementBeingSkipped = String.Empty;
                // -1 and an empty name mark that no skip is in progress.
                m_skipElementDepth = -1;
                strSchemaName = (fSucceeded && SchemaInfo.SchemaType != null) ? SchemaInfo.SchemaType.Name : null;
            }

            return fSucceeded;
        }

        # endregion 

        #region Private methods

        /// <summary>
        /// Internal check to see if we have finished the section we have been skipping.  This
        /// is necessary when reading past namespace attributes to be skipped
        /// </summary>
        /// <returns>True if we are done the section we read past</returns>
        private bool AtEndOfSkipSection()
        {
            // This check determines that we are at least at the correct depth, and
            // are interested in the element we are being skipped. The next check covers
            // the case of empty elements we are skipping
            bool fAtEndOfSkip = (Depth == m_skipElementDepth);

            // An empty element has no EndElement node, so IsEmptyElement stands in for it. On an
            // end element, IsEmptyElement is false.
            fAtEndOfSkip = fAtEndOfSkip && ((
                                (NodeType == XmlNodeType.EndElement) ||
                                // the following check handles the empty element case
                                (IsEmptyElement == true)
                           ));

            // Check the name of the element, and if it is the same as the
            // element being skipped, we have just read to the end of the section
            fAtEndOfSkip = fAtEndOfSkip && (Name == m_strElementBeingSkipped);

            return fAtEndOfSkip;
        }

        #endregion

        # region Members

        /// <summary>
        /// -1 means no section is being skipped.
        /// </summary>
        private int m_skipElementDepth = -1;
        private String m_strElementBeingSkipped = String.Empty;
        /// <summary>
        /// Set once by the constructor, and never null or empty.
        /// </summary>
        private readonly String m_strTypeToSkip = String.Empty;

        # endregion
    }
}
