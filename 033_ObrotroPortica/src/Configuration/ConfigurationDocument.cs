using System;
using System.Collections.Generic;
using System.Xml;

namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// A set of configuration settings keyed by path below the root element, e.g.
    /// "Session/IdleTimer/Enable". Multistrings are kept as string arrays (&lt;value&gt; children).
    /// Settings keep the order in which they were first set.
    /// </summary>
    public class ConfigurationDocument
    {
        private const string MultiStringItem = "value";

        private readonly List<string> m_order = new List<string>();
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        /// <summary>
        /// Adds every leaf element of doc below its root element; an element whose children are
        /// all &lt;value&gt; elements is a multistring.
        /// </summary>
        public void LoadDocument(XmlDocument doc)
        {
            if (doc != null && doc.DocumentElement != null)
            {
                foreach (XmlNode child in doc.DocumentElement.ChildNodes)
                {
                    Load(child as XmlElement, "");
                }
            }
        }

        private void Load(XmlElement element, string parent)
        {
            if (element == null)
            {
                return;
            }
            string path = parent + element.LocalName;
            List<XmlElement> children = new List<XmlElement>();
            bool allValues = true;
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child != null)
                {
                    children.Add(child);
                    allValues &= child.LocalName == MultiStringItem;
                }
            }
            if (children.Count == 0)
            {
                Put(path, element.InnerText);
            }
            else if (allValues)
            {
                Put(path, children.ConvertAll(c => c.InnerText).ToArray());
            }
            else
            {
                foreach (XmlElement child in children)
                {
                    Load(child, path + "/");
                }
            }
        }

        /// <summary>
        /// The value at path (leading '/' optional), multistrings joined by '\0'; null if absent.
        /// </summary>
        public string GetValue(string path)
        {
            object value;
            if (!m_values.TryGetValue(Normalize(path), out value))
            {
                return null;
            }
            string[] values = value as string[];
            return values == null ? (string)value : String.Join("\0", values);
        }

        public void Set(string path, string value)
        {
            Put(Normalize(path), value ?? "");
        }

        public void Set(string path, uint value)
        {
            Put(Normalize(path), XmlConvert.ToString(value));
        }

        public void Set(string path, bool value)
        {
            Put(Normalize(path), XmlConvert.ToString(value));
        }

        public void Set(string path, string[] values)
        {
            Put(Normalize(path), values ?? new string[0]);
        }

        /// <summary>
        /// Takes every setting of update, replacing the settings at the same paths.
        /// </summary>
        public void Merge(ConfigurationDocument update)
        {
            foreach (string path in update.m_order)
            {
                Put(path, update.m_values[path]);
            }
        }

        /// <summary>
        /// The settings as an XML document with the given root element, all elements in namespace ns.
        /// </summary>
        public string CreateXml(string root, string ns)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement rootElement = doc.CreateElement(root, ns);
            doc.AppendChild(rootElement);
            foreach (string path in m_order)
            {
                XmlElement element = rootElement;
                foreach (string name in path.Split('/'))
                {
                    XmlElement child = null;
                    foreach (XmlNode node in element.ChildNodes)
                    {
                        if (node is XmlElement && node.LocalName == name)
                        {
                            child = (XmlElement)node;
                        }
                    }
                    if (child == null)
                    {
                        child = doc.CreateElement(name, ns);
                        element.AppendChild(child);
                    }
                    element = child;
                }
                string[] values = m_values[path] as string[];
                if (values == null)
                {
                    element.InnerText = (string)m_values[path];
                }
                else
                {
                    foreach (string value in values)
                    {
                        element.AppendChild(doc.CreateElement(MultiStringItem, ns)).InnerText = value;
                    }
                }
            }
            return doc.OuterXml;
        }

        private static string Normalize(string path)
        {
            return path.TrimStart('/');
        }

        private void Put(string path, object value)
        {
            if (!m_values.ContainsKey(path))
            {
                m_order.Add(path);
            }
            m_values[path] = value;
        }
    }
}
