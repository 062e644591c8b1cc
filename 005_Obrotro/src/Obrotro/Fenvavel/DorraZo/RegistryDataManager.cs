using System;
using System.Xml;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using Microsoft.Win32;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Retrieves a value from any expandable subkey in the Windows registry, and 
    /// populates an XML element in an XML document using that value.
    /// </summary>
    /// <remarks>
    /// The main entity in the registry that is used by this class is the 
    /// registry value.  Any registry entity is either a registry key or
    /// a value in a registry key.  A registry key can be considered the
    /// equivalent of a directoy in a file system, and a registry value is akin to a 
    /// file.  Most registry values can be expanded i.e. they enclosed names
    /// in %'s, and those names are replaced by the value of the variable indicted.
    /// For instance %windir% is replaced by the value of the windir environment
    /// variable.  Registry keys are only addressable by their full path, like
    /// directories in an xml document are addressable using XPath.  However, 
    /// registry values are only addressable in the parent context of the registry key
    /// that contains them.  In the registry, registry keys are  organized in a
    /// tree rooted at a specific handle HKU,HKCU,HKLM,etc... 
    /// </remarks>
    /// <seealso cref="RegistryKeyXmlPathStruct"/>
    public class RegistryDataManager : IDisposable
    {
        // The root registyr key
        private IRegistryKey m_registryKey;

        // Monitor keys opened by WaitForRegistryChange used to unlock waiting
        // threads if their local peers are shutting down
        private List<IRegistryKey> m_monitorKeys;
        /// <summary>
        /// Guards m_registryKey and m_monitorKeys so Dispose can abort waits started on other
        /// threads.
        /// </summary>
        private object m_monitorLock;

        /// <summary>
        /// Defaults to the local machine hive.
        /// </summary>
        public RegistryDataManager()
            : this(new Win32Registry().LocalMachine)
        {
        }

        public RegistryDataManager(IRegistryKey registryKey)
        {
            m_monitorKeys = new List<IRegistryKey>();
            m_monitorLock = new object();
            m_registryKey = registryKey;
        }

        /// <summary>
        /// Adds an element or elements onto the xml doc based on the first and second arguments.
        /// </summary>
        /// <param name="regKeyXmlPath">Indicates how to walk the tree in the registry and where in the xml doc to make the placement.</param>
        /// <param name="doc">The xml document to which to add nodes.</param>
        /// <param name="xmlElemUtility"><see cref="XmlElementUtility"/></param>
        /// <remarks>Nodes can either be single (scalar), or they can be collections. Multi-String values are a collection</remarks>
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.ArgumentException.#ctor(System.String,System.String)", Justification = "Exception message")]
        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification = "IXPathNavigable cannot be used here")]
        public void PopulateXmlElementInDoc(RegistryKeyXmlPathStruct regKeyXmlPath, XmlDocument doc, XmlElementUtility xmlElemUtility)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }

            if (xmlElemUtility == null)
            {
                throw new ArgumentNullException("xmlElemUtility");
            }

            if (regKeyXmlPath.IsEmpty())
            {
                throw new ArgumentException("The structure is empty - members are set to empty strings.", "regKeyXmlPath");
            }

            if (xmlElemUtility.IsEmpty())
            {
                throw new ArgumentException("The member variables of this object are set to empty strings.", "xmlElemUtility");
            }

            // Registry paths are relative to the root key given to the constructor.
            string[] value = this.GetRegistryValue(regKeyXmlPath.RegistryKeyPath, regKeyXmlPath.XmlNodeValueType);

            if (value == null)
            {
                // A missing value, a value of the wrong kind, or a failed read leaves the document
                // untouched.
                return;
            }

            CreateTheElements(doc, xmlElemUtility, regKeyXmlPath, value);
        }

        /// <summary>
        /// Adds elements or series of elements onto the xml doc based on the first and second 
        /// arguments and the collection of the structures.
        /// </summary>
        /// <param name="regKeyXmlPathCollection">An array of <see cref="RegistryKeyXmlPathStruct"/> structures</param>
        /// <param name="doc">The xml document to which to add nodes.</param>
        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification = "IXPathNavigable cannot be used here")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.ArgumentException.#ctor(System.String,System.String)", Justification = "Exception message")]
        public void PopulateXmlElementCollectionInDoc(RegistryKeyXmlPathStruct[] regKeyXmlPathCollection, XmlDocument doc, XmlElementUtility xmlElemUtility)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }

            if (xmlElemUtility == null)
            {
                throw new ArgumentNullException("xmlElemUtility");
            }

            if (regKeyXmlPathCollection == null)
            {
                throw new ArgumentNullException("regKeyXmlPathCollection");
            }

            if (xmlElemUtility.IsEmpty())
            {
                throw new ArgumentException("The member variables of this object are set to empty strings.", "xmlElemUtility");
            }

            // All entries are validated before any registry read, so an invalid entry throws
            // before the document changes.
            foreach (RegistryKeyXmlPathStruct regKeyPath in regKeyXmlPathCollection)
            {
                if (regKeyPath.IsEmpty())
                    throw new ArgumentException("One of the structures in the array is empty - member/s of the structure are set to empty string/s.", "regKeyXmlPathCollection");
            }

            IList<string[]> values = new List<string[]>();

            bool allValuesRead = true;

            foreach (RegistryKeyXmlPathStruct regKeyPath in regKeyXmlPathCollection)
            {
                string[] value = GetRegistryValue(regKeyPath.RegistryKeyPath, regKeyPath.XmlNodeValueType);

                if (value == null)
                {
                    // Becomes false when any value is missing; the document is then left unchanged
                    // (all or nothing).
                    allValuesRead = false;
                    break;
                }

                values.Add(value);
            }

            if (allValuesRead)
            {
                int i = 0;
                foreach (RegistryKeyXmlPathStruct regKeyPath in regKeyXmlPathCollection)
                {
                    // values holds one entry per structure in array order once every read
                    // succeeded, so index i matches regKeyPath.
                    CreateTheElements(doc, xmlElemUtility, regKeyPath, values[i]);

                    i++;
                }
            }
        }

        public bool WaitForRegistryChange(string registryPath)
        {
            IRegistryKey monitorKey;

            lock (m_monitorLock)
            {
                if (m_registryKey == null)
                {
                    return false;
                }

                // Added to the list under the lock so Dispose can find it and call AbortWait while
                // this thread blocks below.
                monitorKey = m_registryKey.OpenSubkey(registryPath);
                if (monitorKey == null)
                {
                    return false;
                }

                m_monitorKeys.Add(monitorKey);
            }

            // Blocks outside the lock so Dispose can take the lock to abort the wait.
            bool ret = monitorKey.WaitForKeyValuesChange(true, RegistryNotifyFilters.ValueChange);

            lock (m_monitorLock)
            {
                // Disposes and removes the key only if it is still in the list.
                if (m_monitorKeys.Contains(monitorKey))
                {
                    monitorKey.Dispose();
                    m_monitorKeys.Remove(monitorKey);
                }
            }

            return ret;
        }

        /// <summary>
        /// Populates the string[] based on what's in the registry itself.
        /// Depending upon the type of value, the elements of the string
        /// array may end up being different.
        /// For Integer/String/Bool - this will always only be a string[1].
        /// For the Multi-String - we'll have a slightly different string[]. 
        /// Each element will contain one of the strings in the Multi-String.
        /// 
        /// Notes: If the registryPath is not pointing to an existing key/value on the registry.
        /// Or if the key exists, but not the value, or if the value is of the wrong type the function returns null.
        /// </summary>
        private string[] GetRegistryValue(string registryPath, NodeType nodeValueType)
        {
            // The text after the last backslash is the value name and the text before it is the
            // key path, for example "Software\\App\\Port" gives key "Software\\App" and value
            // "Port". A path with no backslash makes Substring throw ArgumentOutOfRangeException,
            // which is not caught here.
            int lastSlashIndex = registryPath.LastIndexOf('\\');
            string registryKeyPath = registryPath.Substring(0, lastSlashIndex);
            string registryValueName = registryPath.Substring(lastSlashIndex + 1);

            string[] strArray = null;

            IRegistryKey key = null;

            try
            {
                key = m_registryKey.OpenSubkey(registryKeyPath);

                if (key == null)
                {
                    return null;
                }

                // The kind is read before the value, so if the value disappears between the calls
                // GetValue returns null and the check below catches it.
                RegistryValueKind registryValueKind = key.GetValueKind(registryValueName);
                Object value = key.GetValue(registryValueName);

                // Check to see if the value still exists
                // To avoid possible a race with the person trying to delete the value
                if (value == null)
                {
                    return null;
                }

                switch (nodeValueType)
                {
                    case NodeType.IsString:
                        strArray = new string[] { value.ToString() };
                        break;
                    case NodeType.IsBool:
                        if (registryValueKind == RegistryValueKind.DWord || registryValueKind == RegistryValueKind.QWord)
                        {
                            // The boxed type follows the kind: DWord is an int, QWord a long;
                            // unboxing to the other type would throw InvalidCastException.
                            long intValue = registryValueKind == RegistryValueKind.DWord ? (int)value : (long)value;

                            bool boolvalue = intValue != 0;
                            // XmlConvert yields the lowercase XML forms "true" or "false".
                            strArray = new string[] { System.Xml.XmlConvert.ToString(boolvalue) };
                        }
                        // Other value kinds leave strArray null, so the caller treats the value as
                        // absent.
                        break;
                    case NodeType.IsMultiString:
                        {
                            byte[] b = value as byte[];

                            switch (registryValueKind)
                            {
                                case RegistryValueKind.Binary:
                                    string s = Encoding.Unicode.GetString(b);
                                    // REG_BINARY read as UTF-16 text split on NULs, so empty
                                    // entries and the trailing terminators are dropped.
                                    strArray = s.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                                    break;
                                case RegistryValueKind.MultiString:
                                    // Registry multi-string values come back as string[] already.
                                    strArray = (string[])value;
                                    break;
                                case RegistryValueKind.String:
                                    strArray = new string[] { (string)value };
                                    break;
                                default:
                                    if (b != null)
                                    {
                                        string str = Encoding.Unicode.GetString(b);
                                        strArray = str.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                                    }
                                    else
                                    {
                                        strArray = new string[] { value.ToString() };
                                    }
                                    break;
                            }
                        }
                        break;
                    case NodeType.IsInteger:
                        if (registryValueKind == RegistryValueKind.DWord || registryValueKind == RegistryValueKind.QWord)
                        {
                            strArray = new string[] { value.ToString() };
                        }
                        // Non-integer kinds leave strArray null, so the entry is skipped.
                        break;
                }
            }
            catch (SecurityException ex)
            {
                Log.TraceErr("Registry key read failed. Security Exception : {0} for {1}", ex.Message, registryKeyPath);
            }
            catch (IOException ex)
            {
                Log.TraceErr("Registry key read failed. I/O Exception : {0} for {1}", ex.Message, registryKeyPath);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.TraceErr("Registry key read failed. Unauthorized Access Exception : {0} for {1}", ex.Message, registryKeyPath);
            }
            finally
            {
                if (key != null)
                {
                    // Closed in finally so the key handle is released on every return path,
                    // including the early null returns.
                    key.Close();
                }
            }

            return strArray;
        }

        private static void CreateTheElements(XmlDocument doc, XmlElementUtility xmlElemUtility, RegistryKeyXmlPathStruct regKeyXmlPath, string[] value)
        {
            XmlElement element;

            if (regKeyXmlPath.XmlNodeValueType != NodeType.IsMultiString)
            {
                // The XPath is split on '/' into a chain of nested element names; no other XPath
                // syntax is interpreted.
                element = xmlElemUtility.CreateNestedElementsInDocument(doc, regKeyXmlPath.XmlElementXpath.Split('/'));
                if (element != null)
                {
                    // Scalar types always produce a one-element array, so value[0] is the whole
                    // value.
                    element.InnerText = value[0];
                }
            }
            else
            {
                element = xmlElemUtility.CreateNestedElementsInDocument(doc, regKeyXmlPath.XmlElementXpath.Split('/'));

                if (element != null)
                {
                    List<NodeNameAndValuePair> nodeNamesAndValuePair = new List<NodeNameAndValuePair>();

                    foreach (String stringInValue in value)
                    {
                        // Each string becomes a child element named "value" under the target
                        // element.
                        nodeNamesAndValuePair.Add(new NodeNameAndValuePair("value", stringInValue));
                    }

                    // An empty multi-string creates the parent element but no children.
                    if (nodeNamesAndValuePair.Count > 0)
                    {
                        ReadOnlyCollection<NodeNameAndValuePair> nodeNamesAndValuePairCollection = new ReadOnlyCollection<NodeNameAndValuePair>(nodeNamesAndValuePair);

                        xmlElemUtility.CreateAdjacentElementsAsChildNodes(element, nodeNamesAndValuePairCollection, true);
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Taken under the monitor lock so no new wait can start on the closed root key,
                // and every pending wait is woken through AbortWait.
                lock (m_monitorLock)
                {
                    if (m_registryKey != null)
                    {
                        m_registryKey.Close();
                        m_registryKey = null;
                    }
                    foreach (IRegistryKey monitorKey in m_monitorKeys)
                    {
                        // Waiting threads still own and dispose these keys; only their waits are
                        // aborted here.
                        monitorKey.AbortWait();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Data structure to hold information about the specific node and value 
    /// which should be specified when populating an xml element in a specific 
    /// xml document with information from the registry.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Equality or non-equality operators not required.")]
    public struct RegistryKeyXmlPathStruct
    {
        private string registryKeyPath;
        private string xmlElementXpath;
        private NodeType xmlNodeValueType;
        private MergeType xmlNodeMergeType;

        /// <summary>
        /// Defaults to MergeType.Replace.
        /// </summary>
        public RegistryKeyXmlPathStruct(string regKeyPath, string xmlElemXpath, NodeType xmlNodeType)
            : this(regKeyPath, xmlElemXpath, xmlNodeType, MergeType.Replace)
        {
        }

        public RegistryKeyXmlPathStruct(string regKeyPath, string xmlElemXpath, NodeType xmlNodeType, MergeType xmlMergeType)
        {
            registryKeyPath = regKeyPath;
            xmlElementXpath = xmlElemXpath;
            xmlNodeValueType = xmlNodeType;
            xmlNodeMergeType = xmlMergeType;
            // Validates the node type at construction so an undefined NodeType cast cannot reach
            // the switch in GetRegistryValue.
            IsNodeTypeValid();
        }

        public string RegistryKeyPath
        {
            get
            {
                return registryKeyPath;
            }
        }

        public string XmlElementXpath
        {
            get
            {
                return xmlElementXpath;
            }
        }

        public NodeType XmlNodeValueType
        {
            get
            {
                return xmlNodeValueType;
            }
        }

        public MergeType XmlNodeMergeType
        {
            get
            {
                return xmlNodeMergeType;
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.ArgumentOutOfRangeException.#ctor(System.String,System.Object,System.String)", Justification = "Exception message")]
        private void IsNodeTypeValid()
        {
            var v = Enum.IsDefined(typeof(NodeType), xmlNodeValueType);

            if (!v)
            {
                throw new ArgumentOutOfRangeException("xmlNodeType", xmlNodeValueType, "The node type value is not in the range of the NodeType enum.");
            }
        }

        /// <summary>
        /// A default-constructed struct has null strings and counts as empty.
        /// </summary>
        public bool IsEmpty()
        {
            bool ret = false;

            if (string.IsNullOrEmpty(registryKeyPath) || string.IsNullOrEmpty(xmlElementXpath))
            {
                ret = true;
            }

            return ret;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "[{0}, {1}, {2}, {3}]",
                registryKeyPath, xmlElementXpath, xmlNodeValueType, xmlNodeMergeType);
        }
    }
}
