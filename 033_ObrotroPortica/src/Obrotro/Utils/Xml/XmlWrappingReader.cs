using System;
using System.Xml;
using System.Xml.Schema;

namespace Obrotro.Utils.Xml
{
    /// <summary>
    /// Wraps another XmlReader (the target reader).  Forwards all methods to the target reader,
    /// implementing all of XmlReader's methods against the target, with no other functionality.
    /// Mostly intended to be subclassed.
    /// </summary>
    public class XmlWrappingReader : XmlReader
    {
        /// <summary>
        /// Constructor.  For subclass use only, so marked protected.
        /// </summary>
        protected XmlWrappingReader()
        {
        }

        /// <summary>
        /// Wrap an existing XmlReader.
        /// </summary>
        /// <param name="mainReader">The XmlReader to wrap.</param>
        public XmlWrappingReader(XmlReader mainReader)
        {
            // A null mainReader throws ArgumentNullException through the Reader setter.
            Reader = mainReader;
        }

        /// <summary>
        /// This is the target XmlReader.  The property is screened
        /// to prevent null values from being assigned.
        /// </summary> 
        protected XmlReader Reader
        {
            get 
            { 
                // There is no null check on read. After the protected constructor this is null
                // until a subclass assigns Reader, and every forwarded member throws
                // NullReferenceException until then.
                return m_mainReader;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("The supplied XmlReader was null");
                }

                // A subclass may replace the target at any time. The wrapper keeps no node state
                // of its own, so the new target takes effect on the next call.
                m_mainReader = value;
            }
        }

        # region Forwarded methods

        /// <summary>
        /// Gets the value of the attribute with the specified qualified name.
        /// </summary>
        public override string this[string name]
        {
            get 
            {
                // Attribute lookups read the target's current node, since the wrapper has no
                // position of its own.
                return this.Reader[name];
            }
        }

        /// <summary>
        /// Gets the value of the local-name/namespace URI qualified name attribute
        /// pair.
        /// </summary>
        public override string this[string name, string namespaceUri]
        {
            get 
            {
                return this.Reader[name, namespaceUri];
            }
        }

        /// <summary>
        /// Gets the value of the attribute with the specified index.
        /// </summary>
        public override string GetAttribute(int i)
        {
            return this.Reader.GetAttribute(i);
        }

        /// <summary>
        /// Gets the value of the attribute with the specified qualified name.
        /// </summary>
        public override string GetAttribute(string name)
        {
            return this.Reader.GetAttribute(name);
        }

        /// <summary>
        /// Gets the value of the attribute with the specified local name and namespace URI.
        /// </summary>
        public override string GetAttribute(string name, string namespaceURI)
        {
            return this.Reader.GetAttribute(name, namespaceURI);
        }

        /// <summary>
        /// Closes the XmlReader instance.
        /// </summary>
        public override void Close()
        {
            // Closes the target; the wrapper holds nothing else.
            this.Reader.Close();
        }

        /// <summary>
        /// Gets the depth of the current node.
        /// </summary>
        public override int Depth
        {
            get 
            {
                return this.Reader.Depth;
            }
        }

        /// <summary>
        /// Gets the base URI of the current node.
        /// </summary>
        public override string BaseURI
        {
            get
            {
                return this.Reader.BaseURI;
            }
        }

        /// <summary>
        /// Gets the root XmlNameTable so that atomized string comparisons can be performed
        /// (that is, you can compare string references instead of performing actual string
        /// comparisons).
        /// </summary>
        public override System.Xml.XmlNameTable NameTable
        {
            get 
            {
                // Names returned by this wrapper come from the target, so atomized reference
                // comparisons must use this same table.
                return this.Reader.NameTable;
            }
        }

        /// <summary>
        /// Gets the namespace URI (as defined in the W3C Namespace specification) of
        /// the node on which the reader is positioned.
        /// </summary>
        public override string NamespaceURI
        {
            get 
            {
                return this.Reader.NamespaceURI;
            }
        }

        /// <summary>
        /// Gets the type of the current node.
        /// </summary>
        public override XmlNodeType NodeType
        {
            get 
            {
                return this.Reader.NodeType;
            }
        }

        /// <summary>
        /// Gets the namespace prefix associated with the current node.
        /// </summary>
        public override string Prefix
        {
            get 
            {
                return this.Reader.Prefix;
            }
        }

        /// <summary>
        /// Gets the state of the XmlReader.
        /// </summary>
        public override System.Xml.ReadState ReadState
        {
            get 
            {
                return this.Reader.ReadState;
            }
        }

        /// <summary>
        /// Gets the name of the current node, including the namespace prefix.
        /// </summary>
        public override string Name
        {
            get 
            {
                return this.Reader.Name;
            }
        }

        /// <summary>
        /// Gets the name of the current node, without the namespace prefix.
        /// </summary>
        public override string LocalName
        {
            get 
            {
                return this.Reader.LocalName;
            }
        }

        /// <summary>
        /// Determines whether this reader supports the XmlReader.ResolveEntity() method.
        /// </summary>
        public override bool CanResolveEntity
        {
            get 
            {
                return this.Reader.CanResolveEntity;
            }
        }

        /// <summary>
        /// Resolves the entity reference for EntityReference nodes.
        /// </summary>
        public override void ResolveEntity()
        {
            this.Reader.ResolveEntity();
        }

        /// <summary>
        /// Gets a value indicating whether the current node is an empty element
        /// (for example, &lt;MyElement/&gt;).
        /// </summary>
        public override bool IsEmptyElement
        {
            get 
            {
                return this.Reader.IsEmptyElement;
            }
        }

        /// <summary>
        /// Gets the current xml:lang scope.
        /// </summary>
        public override string XmlLang
        {
            get 
            {
                return this.Reader.XmlLang;
            }
        }

        /// <summary>
        /// Gets the current xml:space scope.
        /// </summary>
        public override XmlSpace XmlSpace
        {
            get 
            {
                return this.Reader.XmlSpace;
            }
        }

        /// <summary>
        /// Determines whether the current node has any attributes.
        /// </summary>
        public override bool HasAttributes
        {
            get 
            {
                return this.Reader.HasAttributes;
            }
        }

        /// <summary>
        /// Gets the text value of the current node.
        /// </summary>
        public override string Value
        {
            get 
            {
                return this.Reader.Value;
            }
        }

        /// <summary>
        /// Gets the number of attributes on the current node.
        /// </summary>
        public override int AttributeCount
        {
            get 
            {
                return this.Reader.AttributeCount;
            }
        }

        /// <summary>
        /// Determines if the XmlReader is positioned at the end of a stream.
        /// </summary>
        public override bool EOF
        {
            get 
            {
                return this.Reader.EOF;
            }
        }

        /// <summary>
        /// Gets an value indicating whether the System.Xml.XmlReader implements the binary
        /// content read methods.
        /// </summary>
        public override bool CanReadBinaryContent
        {
            get 
            {
                return this.Reader.CanReadBinaryContent;
            }
        }

        /// <summary>
        /// Reads the content and returns the Base64 decoded binary bytes.
        /// </summary>
        /// <param name="buffer">The buffer into which to copy the resulting text.</param>
        /// <param name="index">The offset into the buffer where to start copying the
        /// result.</param>
        /// <param name="count">The maximum number of bytes to read into the buffer.</param>
        /// <returns>The number of bytes written to the buffer.</returns>
        public override int ReadContentAsBase64(byte[] buffer, int index, int count)
        {
            // Call repeatedly until it returns 0; the target keeps track of progress between
            // calls.
            return this.Reader.ReadContentAsBase64(buffer, index, count);
        }

        /// <summary>
        /// Reads the content and returns the BinHex decoded binary bytes.
        /// </summary>
        /// <param name="buffer">The buffer into which to copy the resulting text.</param>
        /// <param name="index">The offset into the buffer where to start copying the
        /// result.</param>
        /// <param name="count">The maximum number of bytes to read into the buffer.</param>
        /// <returns>The number of bytes written to the buffer.</returns>
        public override int ReadContentAsBinHex(byte[] buffer, int index, int count)
        {
            return this.Reader.ReadContentAsBinHex(buffer, index, count);
        }

        /// <summary>
        /// Reads large streams of text embedded in an XML document.
        /// </summary>
        /// <param name="buffer">Character array to contain the text that is read. </param>
        /// <param name="index">The offset in the buffer at which to begin writing. </param>
        /// <param name="count">The maximum number of characters to return.</param>
        /// <returns>The number of characters read into the buffer.</returns>
        public override int ReadValueChunk(char[] buffer, int index, int count)
        {
            return this.Reader.ReadValueChunk(buffer, index, count);
        }

        /// <summary>
        /// Reads the content as an object of the specified type.
        /// </summary>
        /// <param name="returnType">The type of the value to be returned.</param>
        /// <param name="ctxt">Used to resolve namespace prefixes in the content.</param>
        /// <returns>The concatenated text content converted to the requested type.</returns>
        public override object ReadContentAs(System.Type returnType, IXmlNamespaceResolver ctxt)
        {
            return this.Reader.ReadContentAs(returnType, ctxt);
        }

        /// <summary>
        /// Reads the contents of an element as object of the System.Type.
        /// </summary>
        /// <param name="returnType">The type of the returned value.</param>
        /// <param name="namespaceResolver">An System.Xml.IXmlNamespaceResolver. The supplied
        /// namespaceResolver is used to resolve namespace prefixes that may exist in the
        /// content. If namespaceResolver is a null reference (Nothing in Visual Basic),
        /// prefixes in the content are not resolved.</param>
        /// <returns>The contents of the element, returned as the System.Type that most
        /// closely matches the requested System.Type.</returns>
        public override object ReadElementContentAs(System.Type returnType, IXmlNamespaceResolver namespaceResolver)
        {
            // Reads and moves past the element on the target itself, without going through a
            // subclass Read override.
            return this.Reader.ReadElementContentAs(returnType, namespaceResolver);
        }

        /// <summary>
        /// Reads the contents of an element as object of the System.Type.
        /// </summary>
        /// <param name="returnType">A System.Type to return.</param>
        /// <param name="namespaceResolver">An System.Xml.IXmlNamespaceResolver.
        /// The supplied namespaceResolver is used to resolve namespace prefixes that may
        /// exist in the content. If namespaceResolver is a null reference (Nothing in
        /// Visual Basic), prefixes in the content are not resolved.</param>
        /// <param name="localName">The name of the desired element.</param>
        /// <param name="namespaceUri">The namespace of the desired element.</param>
        /// <returns>The contents of the element, returned as the System.Type that most
        /// closely matches the requested System.Type.</returns>
        public override object ReadElementContentAs(System.Type returnType, IXmlNamespaceResolver namespaceResolver, string localName, string namespaceUri)
        {
            return this.Reader.ReadElementContentAs(returnType, namespaceResolver, localName, namespaceUri);
        }

        /// <summary>
        /// Gets the System.Xml.XmlReaderSettings object used to create this System.Xml.XmlReader
        /// instance.
        /// </summary>
        public override XmlReaderSettings Settings
        {
            get 
            {
                // Returns the target's settings. For SkipTypeValidatingReader, these are the ones
                // built by CommonSettingsCreator.
                return this.Reader.Settings;
            }
        }

        /// <summary>
        /// Gets the value that represents the type of the current node.
        /// </summary>
        public override System.Type ValueType
        {
            get 
            {
                return this.Reader.ValueType;
            }
        }

        /// <summary>
        /// Gets the post-schema-validation infoset of the current node.
        /// </summary>
        public override IXmlSchemaInfo SchemaInfo
        {
            get 
            {
                // SkipTypeValidatingReader decides what to skip from SchemaInfo.SchemaType, so
                // this must keep returning the target's validation info.
                return this.Reader.SchemaInfo;
            }
        }

        /// <summary>
        /// Checks whether the current node is a content (non-whitespace text, CDATA,
        /// Element, EndElement, EntityReference, or EndEntity) node. If the node is not
        /// a content node, the reader skips ahead to the next content node or end of
        /// file. Skips over nodes of type ProcessingInstruction, DocumentType, Comment,
        /// Whitespace.
        /// </summary>
        /// <returns>The NodeType of the current node found, or None if the end of
        /// file was reached.</returns>
        public override XmlNodeType MoveToContent()
        {
            // Uses the target's own MoveToContent, which advances the target directly; a subclass
            // override of Read is not consulted.
            return this.Reader.MoveToContent();
        }

        /// <summary>
        /// Moves to the attribute with the specified qualified name.
        /// </summary>
        /// <returns>True if the attribute is found.</returns>
        public override bool MoveToAttribute(string name)
        {
            return this.Reader.MoveToAttribute(name);
        }

        /// <summary>
        /// Moves to the attribute with the specified local name and namespace URI.
        /// </summary>
        /// <returns>True if the attribute is found.</returns>
        public override bool MoveToAttribute(string name, string ns)
        {
            return this.Reader.MoveToAttribute(name, ns);
        }

        /// <summary>
        /// Moves to the first attribute.
        /// </summary>
        /// <returns>True if an attribute exists.</returns>
        public override bool MoveToFirstAttribute()
        {
            return this.Reader.MoveToFirstAttribute();
        }

        /// <summary>
        /// Moves to the next attribute.
        /// </summary>
        /// <returns>True if there is a next attribute.</returns>
        public override bool MoveToNextAttribute()
        {
            return this.Reader.MoveToNextAttribute();
        }

        /// <summary>
        /// Moves to the element that contains the current attribute node.
        /// </summary>
        /// <returns>True if the reader is moved; false if the reader is not positioned
        /// on an attribute.</returns>
        public override bool MoveToElement()
        {
            return this.Reader.MoveToElement();
        }

        /// <summary>
        /// Parses the attribute value into one or more Text and EntityReference node
        /// types.
        /// </summary>
        /// <returns>True if there are nodes to return.</returns>
        public override bool ReadAttributeValue()
        {
            return this.Reader.ReadAttributeValue();
        }

        /// <summary>
        /// When overridden in a derived class, reads the next node from the stream.
        /// </summary>
        /// <returns>true if the next node was read successfully; false if there are
        /// no more nodes to read.</returns>
        public override bool Read()
        {
            // This is the only advance a subclass can intercept. Skip, MoveToContent and the
            // ReadElementContentAs methods forward straight to the target.
            return this.Reader.Read();
        }

        /// <summary>
        /// Skip the children of the current node.
        /// </summary>
        public override void Skip()
        {
            // Skips on the target directly, so the skipped nodes never pass through a subclass
            // Read override.
            this.Reader.Skip();
        }

        /// <summary>
        /// Resolves a namespace prefix in the current element's scope.
        /// </summary>
        /// <param name="prefix">The prefix whose namespace URI you want to resolve.
        /// To match the default namespace, pass an empty string.</param>
        /// <returns>The namespace URI to which the prefix maps or null if no matching
        /// prefix is found.</returns>
        public override string LookupNamespace(string prefix)
        {
            return this.Reader.LookupNamespace(prefix);
        }

        /// <summary>
        /// Reads the element content as a Boolean.
        /// </summary>
        /// <returns>The element content as a Boolean.</returns>
        public override bool ReadContentAsBoolean()
        {
            return this.Reader.ReadContentAsBoolean();
        }

        /// <summary>
        /// Reads the element content as a System.DateTime.
        /// </summary>
        /// <returns>The element content as a System.DateTime.</returns>
        public override DateTime ReadContentAsDateTime()
        {
            return this.Reader.ReadContentAsDateTime();
        }

        /// <summary>
        /// Reads the element content as a System.Double.
        /// </summary>
        /// <returns>The element content as a System.Double.</returns>
        public override double ReadContentAsDouble()
        {
            return this.Reader.ReadContentAsDouble();
        }

        /// <summary>
        /// Reads the element content as a System.Int32.
        /// </summary>
        /// <returns>The element content as a System.Int32.</returns>
        public override int ReadContentAsInt()
        {
            return this.Reader.ReadContentAsInt();
        }

        /// <summary>
        /// Reads the element content as a System.Int64.
        /// </summary>
        /// <returns>The element content as a System.Int64.</returns>
        public override long ReadContentAsLong()
        {
            return this.Reader.ReadContentAsLong();
        }

        /// <summary>
        /// Reads the element content as an System.Object of the runtime Type.
        /// </summary>
        /// <returns>The element content as an the runtime Type.</returns>
        public override object ReadContentAsObject()
        {
            return this.Reader.ReadContentAsObject();
        }

        /// <summary>
        /// Reads the element content as a System.Single.
        /// </summary>
        /// <returns>The element content as a System.Single.</returns>
        public override float ReadContentAsFloat()
        {
            return this.Reader.ReadContentAsFloat();
        }

        /// <summary>
        /// Reads the element content as a System.String.
        /// </summary>
        /// <returns>The element content as a System.String.</returns>
        public override string ReadContentAsString()
        {
            return this.Reader.ReadContentAsString();
        }

        # endregion 
        # region Fields

        /// <summary>
        /// The only state in this class. It is set through Reader, non-null once assigned, and
        /// never cleared here.
        /// </summary>
        private XmlReader m_mainReader;

        # endregion
    }
}
