using System.Collections.Generic;
using System.Xml;
using DalroFen.Utils.Extension;

namespace DalroFen.Utils
{
    /// <summary>
    /// Flattens form XML into path/value pairs.
    /// </summary>
    public static class CipherInfopath
    {
        /// <summary>
        /// Read nodeList, loop in to find child and assign svalue from element
        /// </summary>
        /// <param name="xmlNodeList"></param>
        /// <returns>list</returns>
        public static List<ItemXml> ReadNodeXmlInfopath(XmlNodeList xmlNodeList)
        {
            // Recursion also passes through here, so every non-empty node needs at least one
            // child.
            if (xmlNodeList == null || xmlNodeList.Count.Equals(0))
            {
                throw new System.ArgumentException("Don't have element in nodeList", "xmlNodeList");
            }

            var list = new List<ItemXml>();
            foreach (XmlNode xmlNode in xmlNodeList)
            {
                string name = XmlConvert.DecodeName(xmlNode.Name);
                if (!string.IsNullOrEmpty(xmlNode.InnerXml))
                {
                    // A single child that is no element and has no children of its own is a text
                    // leaf, and its text becomes the value.
                    if (xmlNode.ChildNodes.Count == 1 && !xmlNode.FirstChild.HasChildNodes && xmlNode.FirstChild.NodeType != XmlNodeType.Element)
                    {
                        list.Add(new ItemXml { Key = name, Value = xmlNode.InnerText });
                    }
                    else if (xmlNode.ChildNodes.Count == 1 && xmlNode.FirstChild.Name.ToLower().ContainsHtmlTag())
                    {
                        list.Add(new ItemXml { Key = name, Value = xmlNode.InnerXml });
                    }
                    else
                    {
                        foreach (ItemXml item in ReadNodeXmlInfopath(xmlNode.ChildNodes))
                        {
                            // The node name is put in front of each nested key, giving paths like
                            // "group/field".
                            list.Add(new ItemXml { Key = name + "/" + item.Key, Value = item.Value });
                        }
                    }
                }
                else
                {
                    // Empty nodes are still listed, with an empty value.
                    list.Add(new ItemXml { Key = name, Value = xmlNode.InnerXml });
                }
            }
            return list;
        }

        /// <summary>
        /// Change xml to list
        /// </summary>
        /// <param name="strXml"></param>
        /// <returns>list</returns>
        public static List<ItemXml> XmlToList(string strXml)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(strXml);
            // LastChild is taken as the document element, so anything that comes after it would be
            // used instead.
            List<ItemXml> list = ReadNodeXmlInfopath(xmlDoc.LastChild.ChildNodes);

            foreach (ItemXml item in list)
            {
                // Example: root "my:form" with key "a/b" becomes "/my:form/a/b".
                item.Key = "/" + xmlDoc.LastChild.Name + "/" + item.Key;
            }

            return list;
        }


    }

}
