using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.Diagnostics.CodeAnalysis;



namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Holds no document state between calls; each public method rebuilds the namespace manager
    /// from the document it is given, so one instance can serve several documents but is not safe
    /// for concurrent use.
    /// </summary>
    public class XmlElementUtility
    {
        /// <summary>
        /// Rebuilt by every public entry point against the target document's name table, because
        /// XPath queries need the prefix bound in that document's context.
        /// </summary>
        private XmlNamespaceManager m_namespaceManager = null;
        private string m_namespacePrefix = null;
        private string m_targetNamespace = null;
        //used in XPath query
        private string m_xPathPrefixSearchAny = null;

        /// <summary>
        /// Constructor for XmlMerge.
        /// </summary>
        public XmlElementUtility(string namespacePrefix, string targetNamespace)
        {
            m_namespacePrefix = namespacePrefix;
            m_targetNamespace = targetNamespace;
            // With prefix "cfg", this is "//cfg:", and appending a name gives a descendant search
            // such as "//cfg:Settings" that matches at any depth.
            m_xPathPrefixSearchAny = "//" + m_namespacePrefix + ":";
        }

        /// <summary>
        /// Default merge settings apply, which is to replace the base element's child nodes with the equivalent child nodes 
        /// found in the collection of xml element objects.
        /// We require a reference to the base document that contains the base xml element object, so that 
        /// I can create namespace prefixes.
        /// </summary> 
        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification = "IXPathNavigable cannot be used here")]
        public void MergeXmlElements(IList<XmlElement> xmlElemList, XmlDocument mergedDocument)
        {
            // Replace is the default, so value lists in the document are swapped out rather than
            // extended.
            MergeXmlElements(xmlElemList, mergedDocument, MergeType.Replace);
        }

        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification = "IXPathNavigable cannot be used here")]
        public void MergeXmlElements(IList<XmlElement> xmlElemList, XmlDocument mergedDocument, MergeType merge)
        {            
            // A null or empty list is a no-op and returns before the document is validated, so a
            // null document is only rejected when there is something to merge.
            if (xmlElemList == null || xmlElemList.Count == 0)
            {
                return;
            }
            if (mergedDocument == null)
            {
                throw new ArgumentNullException("mergedDocument");
            }
            if (mergedDocument.DocumentElement == null)
            {
                throw new ArgumentException("The document passed in, is invalid, it has no DocumentElement.", "mergedDocument");
            }

            //the first xml element object is used as the base that will contain the merged xml element objects.
            XmlElement baseXmlElement = mergedDocument.DocumentElement;

            // The prefix must be registered against this document's name table before any XPath
            // below runs, or SelectSingleNode throws on the unbound prefix.
            m_namespaceManager = new XmlNamespaceManager(mergedDocument.NameTable);
            m_namespaceManager.AddNamespace(m_namespacePrefix, m_targetNamespace);

            // Elements are applied in list order against the same document, so a later element
            // overrides values set by an earlier one under Replace.
            foreach (XmlElement xmlElem in xmlElemList)
            {
                // Null or empty elements are skipped.
                if (xmlElem == null || xmlElem.IsEmpty)
                {
                    continue;
                }
                // The clone is only searched for matching names; every write goes to the live
                // document element, so lookups see the tree as it was before this element's
                // changes.
                XmlNode baseDocumentElement = baseXmlElement.CloneNode(true);
                // Iterate over all child nodes, so that we can get arrary elements of child nodes(eg: ProtectedApplications or Order)
                LoopThruChildNodes(baseXmlElement, xmlElem, baseDocumentElement, merge);
            }
        }

        /// <summary>
        /// Reads thru the xml element's child nodes, and locates the equivalent child node within its siblings. 
        /// Replacement of a single child node makes me think of recursion, where we call this method again, but 
        /// with the child node passed in as the xml element to read from, and equivalent child node found as the node 
        /// to search.
        /// This recursive call will continue until a node is found which has no further child node to read from, which contains
        /// a replacement value. Then we need to found the base node to replace.        
        /// </summary>
        /// <param name="baseXmlElement">Base xml element object, that we will add to, or modify.</param>
        /// <param name="nodeToRead">Xml element of a child xml object that we need to look thru, to locate one or more nodes from.</param>
        /// <param name="baseNodeToSearch">Xml element of a base's child, that we need to search.</param>
        /// <param name="mergeType">Ignored in Pool Management.Includes MergeType type,options for merging i.e Replace,Append,Prepend</param>
        /// <remarks>
        /// Ignore null elements. Null elements are skipped as we should not process child nodes of a null node.  
        /// Fixes Null reference exception for null nodes. 
        /// </remarks>
        private void LoopThruChildNodes(XmlElement baseXmlElement, XmlNode nodeToRead, XmlNode baseNodeToSearch, MergeType mergeType)
        {
            // Nodes are imported, not moved, out of nodeToRead, so this list is not changed while
            // it is enumerated.
            XmlNodeList childNodes = nodeToRead.ChildNodes;

            foreach (XmlNode childNode in childNodes)
            {
                //find the base xml element's child node located within element specified by parentNode.
                XmlNode baseChildNode = FindBaseChildXmlNode(childNode, baseNodeToSearch);
                // Matching is by qualified name only, and the first same-named sibling wins, so
                // repeated siblings in the base are never matched past the first.
                if (baseChildNode != null)
                {                    
                    //( node with value element) and (node with non value child elements).
                    if ((childNode.HasChildNodes)
                        && (childNode.ChildNodes.Count >= 1) && (childNode.FirstChild.NodeType == XmlNodeType.Element))
                    {
                        //if the child node has non value child elements below it, then recursively call this method to drill thru.
                        if (childNode.FirstChild.Name != "value")
                        {
                            // Only the first child decides the branch, so an element whose first
                            // child is "value" is treated as a whole list even if later children
                            // differ.
                            LoopThruChildNodes(baseXmlElement, childNode, baseChildNode, mergeType);
                        }
                        //child node has value elements below it.
                        else
                        {
                            // A MergeType outside the three named values falls through and changes
                            // nothing here.
                            switch (mergeType)
                            {
                                case MergeType.Replace:
                                    ReplaceChildNodes(baseXmlElement, childNode, baseChildNode);
                                    break;
                                case MergeType.Append:
                                case MergeType.Prepend:
                                    MergeChildNodes(baseXmlElement, childNode, baseChildNode, mergeType);
                                    break;
                            }
                        }
                    }                                                                   
                    else if(mergeType == MergeType.Replace)
                    {
                        // Leaf values are only overridden under Replace; Append and Prepend leave
                        // existing leaf text untouched.
                        OverrideInnerTextValue(baseXmlElement, childNode, baseChildNode);
                    }
                }
                else
                {
                     //the base child node to replace, has not been found, this is likely to be a custom child xml node added as
                    //opposed to a pre-defined base xml child node.
                     //just add this node to the base element (from parent of this node to the root of the tree).
                    string searchXPath = m_xPathPrefixSearchAny + baseNodeToSearch.Name;
                    // The parent is located by name anywhere in the document, so the first element
                    // with that name receives the new node, not necessarily the one being walked.
                    XmlNode baseElement = baseXmlElement.SelectSingleNode(searchXPath, m_namespaceManager);

                    // Import is required because the source node belongs to a different document;
                    // appending it directly would throw.
                    XmlNode importedNode = baseXmlElement.OwnerDocument.ImportNode(childNode, true);                    
                    baseElement.AppendChild(importedNode);
                }
            }
        }

        /// <summary>
        /// Locate the child node within the base node to search, and represented by childXmlNode.
        /// The childXmlNode value can be child node that we are searching for, OR any child node to locate the base node 
        /// to search.
        /// </summary>
        /// <param name="childXmlNode">Xml element of a child xml object. This reference can be set to any child node.</param>
        /// <param name="baseNodeToSearch">Xml element of a base's child, that we need to search.</param>
        /// <returns></returns>
        private static XmlNode FindBaseChildXmlNode(XmlNode childXmlNode, XmlNode baseNodeToSearch)
        {
            // Only immediate children are compared, so equivalents at other depths are not found.
            XmlNodeList baseChildList = baseNodeToSearch.ChildNodes;
            XmlNode baseChildNode = null;
            //Recursively check if the childNode retrieved from the source document equivalently exists within the base document.
            foreach (XmlNode baseChild in baseChildList)
            {
                if (baseChild.Name == childXmlNode.Name)
                {
                   baseChildNode = baseChild;
                   break;
                }
            }
            // Null means no same-named child exists, which the caller treats as a new node to add.
            return baseChildNode;
        }

        /// <summary>
        /// This method switches the child node, within the base xml element object, with a text value that the source xml element 
        /// object's child node is children to.
        /// </summary>
        /// <param name="baseXmlElement">Base xml element object, that we will add to, or modify.</param>
        /// <param name="childXmlNode">Xml element of a child xml object that we need to look thru.</param>
        /// <param name="baseChildXmlNode">Xml element of a base's child that we need to search.</param>        
        private void OverrideInnerTextValue(XmlElement baseXmlElement, XmlNode childXmlNode, XmlNode baseChildXmlNode)
        {
            // Builds "//p:Parent//p:Child", so the first Child under the first matching Parent
            // anywhere in the document is the one updated.
            string searchXPath = m_xPathPrefixSearchAny + baseChildXmlNode.ParentNode.Name + m_xPathPrefixSearchAny +
                baseChildXmlNode.Name;
            XmlNode baseChildNode = baseXmlElement.SelectSingleNode(searchXPath, m_namespaceManager);
            //we need to check for destination document values that are empty, and not override thoses with empty values from the source.
            //also, preserve the first child node type within the base child node. Asume that a new servicee adding new elements 
            //the node type will be null, but subsequent services added will have non value child nodes
            //for subsequent services, we can only update a node, whose inner text is not empty, or is not blank.             
            if (baseChildNode.InnerText != childXmlNode.InnerText)
            {
                // An empty source value only overwrites when the base holds a "value" list, so
                // blank source text cannot erase a plain base value.
                if (! string.IsNullOrEmpty(childXmlNode.InnerText) || (baseChildNode.FirstChild.Name == "value"))
                {
                    baseChildNode.InnerText = childXmlNode.InnerText;
                    //remove any element type child nodes from base, as we are overriding the child node with a  text node type.
                    //also cater for adding services, where child node is type value already                  
                    if (baseChildNode.HasChildNodes && baseChildNode.FirstChild.NodeType == XmlNodeType.Element)
                    {
                        // Setting InnerText already replaces the children with one text node, so
                        // this check finds elements only in unusual cases.
                        baseChildNode.RemoveAll();
                    }
                }
            }
        }

        /// <summary>
        /// Replaces one xml element object's child with another xml element object's child.
        /// </summary>
        /// <param name="baseXmlElement">Base xml element object, that we will add to, or modify.</param>
        /// <param name="childXmlNode">Xml element of a child xml object that we need to look thru.</param>
        /// <param name="baseChildXmlNode">Xml element of a base's child that we need to search.</param>
        private void ReplaceChildNodes(XmlElement baseXmlElement, XmlNode childXmlNode, XmlNode baseChildXmlNode)
        {
            // Both nodes are looked up again by name in the live document rather than using
            // baseChildXmlNode, which comes from the clone.
            string searchChildXPath = m_xPathPrefixSearchAny + baseChildXmlNode.ParentNode.Name + m_xPathPrefixSearchAny +
                baseChildXmlNode.Name;
            string searchParentXPath = m_xPathPrefixSearchAny + baseChildXmlNode.ParentNode.Name;
            XmlNode baseChildNode = baseXmlElement.SelectSingleNode(searchChildXPath, m_namespaceManager);
            XmlNode baseParentNode = baseXmlElement.SelectSingleNode(searchParentXPath, m_namespaceManager);

            //import new node to the baseXmlElement document context.
            XmlNode importedNode = baseXmlElement.OwnerDocument.ImportNode(childXmlNode, true);
            // Swaps the whole base list for the imported copy, discarding every existing "value"
            // child.
            baseParentNode.ReplaceChild(importedNode, baseChildNode);
        }

        /// <summary>
        /// Merges one xml element object's child with another xml element object's child according to the MergeType.
        /// </summary>
        /// <param name="baseXmlElement">Base xml element object, that we will add to, or modify.</param>
        /// <param name="childXmlNode">Xml element of a child xml object that we need to look thru.</param>
        /// <param name="baseChildXmlNode">Xml element of a base's child that we need to search.</param>
        /// <param name="mergeType">MergeType type for merging different xml documents.</param>
        private void MergeChildNodes(XmlElement baseXmlElement, XmlNode childXmlNode, XmlNode baseChildXmlNode, MergeType mergeType)
        {
            string searchChildXPath = m_xPathPrefixSearchAny + baseChildXmlNode.ParentNode.Name + m_xPathPrefixSearchAny +
                baseChildXmlNode.Name;
            string searchParentXPath = m_xPathPrefixSearchAny + baseChildXmlNode.ParentNode.Name;
            XmlNode baseChildNode = baseXmlElement.SelectSingleNode(searchChildXPath, m_namespaceManager);
            XmlNode baseParentNode = baseXmlElement.SelectSingleNode(searchParentXPath, m_namespaceManager);

            //import new node to the baseXmlElement document context.
            XmlNode importedNode = baseXmlElement.OwnerDocument.ImportNode(childXmlNode, true);

            switch (mergeType)
            {
                case MergeType.Replace:
                    baseParentNode.ReplaceChild(importedNode, baseChildNode);
                    break;
                case MergeType.Append:
                    // Children are collected first because inserting them moves them out of
                    // importedNode, which would break a sibling walk done during insertion.
                    List<XmlNode> newNodeChildList = new List<XmlNode>();
                    for (XmlNode node = importedNode.FirstChild; node != null; node = node.NextSibling)
                    {
                        newNodeChildList.Add(node);
                    }

                    /* Note: we are assuming that this appended new node children list only contains unique node values.
                     * For example, if the protocols that we append, has already been appended, then we will have duplicate protocols
                     * in the protected application. this means that we need to consider overriding this appended protocol
                     * with a new protocol list.
                     */

                    foreach (XmlNode newChildNode in newNodeChildList)
                    {
                        // Duplicates are not filtered, so appending the same values twice yields
                        // repeated entries.
                        baseChildNode.InsertAfter(newChildNode, baseChildNode.LastChild);
                    }
                    break;
                case MergeType.Prepend:
                    List<XmlNode> newNodeChildListPrepend = new List<XmlNode>();
                    // Collected last to first, and each is inserted at the front, so the original
                    // order survives: for A,B,C, inserting C, then B, then A gives A,B,C before
                    // the existing children.
                    for (XmlNode node = importedNode.LastChild; node != null; node = node.PreviousSibling)
                    {
                        newNodeChildListPrepend.Add(node);
                    }

                    foreach (XmlNode newChildNode in newNodeChildListPrepend)
                    {
                        baseChildNode.InsertBefore(newChildNode, baseChildNode.FirstChild);
                    }
                    break;
                default:
                    // Reached only by a value outside the enum, since the caller sends only Append
                    // or Prepend here.
                    throw new ArgumentException("Unsupported merge type specified", mergeType.ToString());
            }

            //consolidate any white space between elements, as we have done insert and replace into our xml objects.
            baseParentNode.ParentNode.Normalize();
        }

        /// <summary>
        /// Creates the child element tree required to traverse to the required node and optionally adds nodes with the
        /// same name at a destination.
        /// </summary>
        /// <param name="parentNode">Node in the document where the new nodes are to be created.</param>
        /// <param name="path">Path specifying the new nodes to be created.</param>
        /// <returns>Deepest level element in the constructed tree.</returns>
        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification = "IXPathNavigable cannot be used here")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.ArgumentException.#ctor(System.String,System.String)", Justification = "Exception message")]
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", Justification = "Parameter path and its contents already being validated against null.")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.ArgumentNullException.#ctor(System.String,System.String)", Justification = "Exception message")]
        public XmlElement CreateNestedElementsInDocument(XmlNode parentNode, string[] path)
        {
            // parentNode may be the document itself or any node within it; the owner document is
            // resolved below.
            if (parentNode == null)
            {
                throw new ArgumentNullException("parentNode");
            }

            if (path == null || path.Length == 0)
            {
                // A null or empty path is reported as ArgumentNullException in both cases.
                throw new ArgumentNullException("path", "The array is null, or of length 0.");
            }

            // All items are checked before any element is created, so a bad item leaves the
            // document unchanged.
            foreach (string pathItem in path)
            {
                if (pathItem == null || pathItem.Length == 0)
                {
                    throw new ArgumentException("One of the strings in the path array is null or empty.", "path");
                }
            }
            
            XmlDocument document = null;
            if (parentNode.NodeType == XmlNodeType.Document)
            {
                document = (XmlDocument)parentNode;
            }
            else
            {
                document = parentNode.OwnerDocument;
            }

            // Rebinds the shared manager to this document, replacing any earlier binding.
            m_namespaceManager = new XmlNamespaceManager(document.NameTable);
            m_namespaceManager.AddNamespace(m_namespacePrefix, m_targetNamespace);

            string nodeName;
            XmlNode currentNode = parentNode;
            XmlNode nodeToUpdate;

            foreach (string pathItem in path)
            {
                if (currentNode.NodeType == XmlNodeType.Document)
                {
                    // The query has a leading space, which XPath ignores; from the document node
                    // it finds the first match at any depth.
                    nodeName = " //" + m_namespacePrefix + ":" + pathItem;
                }
                else
                {
                    // Searches by parent name over the whole document, so a same-named parent
                    // elsewhere can match an existing child instead of the one under currentNode.
                    nodeName = " //" + m_namespacePrefix + ":" + currentNode.Name + "/" + m_namespacePrefix +
                        ":" + pathItem;
                }
                
                nodeToUpdate = currentNode.SelectSingleNode(nodeName, m_namespaceManager);
                if (nodeToUpdate == null)
                {
                    // New elements use the target namespace with no prefix, so they match the
                    // prefixed XPath through the namespace URI, not the prefix.
                    nodeToUpdate = document.CreateElement(pathItem, m_targetNamespace);
                    currentNode.AppendChild(nodeToUpdate);
                }

                currentNode = nodeToUpdate;
            }
            
            // Returns null only if the deepest node found is not an element.
            return currentNode as XmlElement;            
        }

        /// <summary>
        /// Creates elements according to the list of node names and values given, and add them as immediate child elements to the parent node
        /// </summary>
        /// <param name="parentNode">Parent node in the document where the new new nodes pairs are to be created.</param>
        /// <param name="nodeNamesAndValues">A collection containing the mapping in order between the node names and the text value that the element contains</param>
        /// <param name="allowDuplicateNodes">if true, we create nodes with identical names to the parent node</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.ArgumentException.#ctor(System.String,System.String)", Justification = "Exception message")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.ArgumentNullException.#ctor(System.String,System.String)", Justification = "Exception message")]
        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification = "IXPathNavigable cannot be used here")]
        public void CreateAdjacentElementsAsChildNodes(XmlNode parentNode, ReadOnlyCollection<NodeNameAndValuePair> nodeNamesAndValues, bool allowDuplicateNodes)
        {
            if (parentNode == null)
            {
                throw new ArgumentNullException("parentNode");
            }

            // An empty collection is reported as ArgumentNullException, like a null one.
            if (nodeNamesAndValues == null || nodeNamesAndValues.Count == 0)
            {
                throw new ArgumentNullException("nodeNamesAndValues", "The list is null, or of length 0.");
            }

            // Make sure that the node names list doesn't have any items which are null or empty
            foreach (NodeNameAndValuePair item in nodeNamesAndValues)
            {
                if (string.IsNullOrEmpty(item.NodeName))
                {
                    throw new ArgumentException("One of the node name strings, of one of the node-value pair, in the nodeNamesAndValues list, is null or empty.", "nodeNamesAndValues");
                }
            }
                        
            // parentNode must not be a document node, since its OwnerDocument is null and this
            // line would throw.
            m_namespaceManager = new XmlNamespaceManager(parentNode.OwnerDocument.NameTable);
            m_namespaceManager.AddNamespace(m_namespacePrefix, m_targetNamespace);
            XmlNode nodeToUpdate;

            foreach (NodeNameAndValuePair item in nodeNamesAndValues)
            {
                nodeToUpdate = null;
                if (allowDuplicateNodes == false)
                {
                    // The search is document-wide by the parent's name, so an existing child under
                    // another same-named parent suppresses creation.
                    nodeToUpdate = parentNode.SelectSingleNode("//" + m_namespacePrefix +
                                                                   ":" + parentNode.Name + "/" + m_namespacePrefix + ":" +
                                                                   item.NodeName, m_namespaceManager);
                }

                // An existing node is left unchanged, even when its text differs from the given
                // value.
                if (nodeToUpdate == null)
                {
                    nodeToUpdate = parentNode.OwnerDocument.CreateElement(item.NodeName, m_targetNamespace);
                    nodeToUpdate.InnerText = item.NodeValueText;
                    parentNode.AppendChild(nodeToUpdate);
                }
            }
        }

        /// <summary>
        /// True when either the prefix or the namespace is null or empty, meaning XPath lookups
        /// cannot use a proper binding.
        /// </summary>
        public bool IsEmpty()
        {
            bool isEmpty = false;
            if (String.IsNullOrEmpty(m_namespacePrefix) || String.IsNullOrEmpty(m_targetNamespace))
            {
                isEmpty = true;
            }
            return isEmpty;
        }
    }
}
