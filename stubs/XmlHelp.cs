// Stand-in for the maker's Tvt.XmlHelp library: small edits of the XML files that another service
// reads. Every edit loads the file, changes it and saves it under one lock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Tvt.XmlHelp
{
    public static class XmlHelp
    {
        private static readonly object sync = new object();

        /// <summary>
        /// The DownloadAndInstall file.
        /// </summary>
        public static string StrXmlFileForEService { get; set; }

        public static bool CreateXmlFolder(string file)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool CreateXmlDocument(string file, string rootName, string encoding, string standalone)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", encoding, standalone));
                doc.AppendChild(doc.CreateElement(rootName));
                lock (sync)
                {
                    Save(doc, file);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Appends nodeName under the first node named parentName, with its attributes when
        /// withAttributes is set, its inner text, and one child per childNodes entry (name, text)
        /// carrying that child's attributes from childNodeAttributes.
        /// </summary>
        public static bool InsertNode(string file, string parentName, string nodeName, bool withAttributes,
            Dictionary<string, string> attributes, string innerText, Dictionary<string, string> childNodes,
            Dictionary<string, Dictionary<string, string>> childNodeAttributes)
        {
            return Edit(file, doc =>
            {
                XmlNode parent = doc.GetElementsByTagName(parentName)[0];
                if (parent == null)
                {
                    return false;
                }
                XmlElement node = doc.CreateElement(nodeName);
                SetAttributes(node, withAttributes ? attributes : null, false);
                if (innerText != null)
                {
                    node.InnerText = innerText;
                }
                foreach (KeyValuePair<string, string> child in childNodes ?? new Dictionary<string, string>())
                {
                    XmlElement childNode = doc.CreateElement(child.Key);
                    childNode.InnerText = child.Value;
                    Dictionary<string, string> childAttributes = null;
                    if (childNodeAttributes != null)
                    {
                        childNodeAttributes.TryGetValue(child.Key, out childAttributes);
                    }
                    SetAttributes(childNode, childAttributes, false);
                    node.AppendChild(childNode);
                }
                parent.AppendChild(node);
                return true;
            });
        }

        /// <summary>
        /// Sets the text of the first nodeName under parentName.
        /// </summary>
        public static bool UpdateNode(string file, string parentName, string nodeName, string text)
        {
            return Edit(file, doc =>
            {
                XmlElement node = Find(doc, parentName, nodeName, null, null);
                if (node != null)
                {
                    node.InnerText = text;
                }
                return node != null;
            });
        }

        /// <summary>
        /// Changes the attributes that the node already has; the node is the nodeName under
        /// parentName whose attrName is attrValue, or the first one when attrValue is null.
        /// </summary>
        public static bool UpdateNode(string file, string parentName, string nodeName, string attrName, string attrValue,
            Dictionary<string, string> attributes)
        {
            return Edit(file, doc => SetAttributes(Find(doc, parentName, nodeName, attrName, attrValue), attributes, true));
        }

        /// <summary>
        /// Like UpdateNode, but adds the attributes that the node does not have yet.
        /// </summary>
        public static bool InsertAttributes(string file, string parentName, string nodeName, string attrName, string attrValue,
            Dictionary<string, string> attributes)
        {
            return Edit(file, doc => SetAttributes(Find(doc, parentName, nodeName, attrName, attrValue), attributes, false));
        }

        private static XmlElement Find(XmlDocument doc, string parentName, string nodeName, string attrName, string attrValue)
        {
            foreach (XmlNode parent in doc.GetElementsByTagName(parentName))
            {
                foreach (XmlNode child in parent.ChildNodes)
                {
                    XmlElement node = child as XmlElement;
                    if (node != null && node.Name == nodeName && (attrValue == null || node.GetAttribute(attrName) == attrValue))
                    {
                        return node;
                    }
                }
            }
            return null;
        }

        private static bool SetAttributes(XmlElement node, Dictionary<string, string> attributes, bool onlyExisting)
        {
            if (node == null)
            {
                return false;
            }
            foreach (KeyValuePair<string, string> attribute in attributes ?? new Dictionary<string, string>())
            {
                if (!onlyExisting || node.HasAttribute(attribute.Key))
                {
                    node.SetAttribute(attribute.Key, attribute.Value);
                }
            }
            return true;
        }

        private static bool Edit(string file, Func<XmlDocument, bool> change)
        {
            lock (sync)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    // Read through a stream: Load(string) reads the name as a URI, where a
                    // backslash is a separator. Others may read the file while it is open.
                    using (Stream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        doc.Load(stream);
                    }
                    if (!change(doc))
                    {
                        return false;
                    }
                    Save(doc, file);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        private static void Save(XmlDocument doc, string file)
        {
            // Share the file so that a reader of it does not make this or the next save fail.
            using (Stream output = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                doc.Save(output);
            }
        }
    }
}
