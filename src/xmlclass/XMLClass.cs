/*
 * Keeps one XmlDocument tied to a file path and edits it through simple lookups. Node names passed
 * to the methods are XPath expressions evaluated against the root element, so the root must be
 * known first. The path constructor loads an existing file, CreateRootNode builds a root, and
 * GetRoot reloads from disk. Until rootXmlNode is set, most methods return false or empty results.
 * Each successful change is written back through SaveToFile at once, so the file mirrors the
 * in-memory document after every edit.
 */
namespace xmlclass
{
    public class XMLoperationClass
    {
        /// <summary>
        /// XML DOM文档对象
        /// </summary>
        private System.Xml.XmlDocument xmlDoc;
        /// <summary>
        /// XML 文档节点
        /// </summary>
        private System.Xml.XmlElement rootXmlNode;
        /// <summary>
        /// XML文件名
        /// </summary>
        private string xmlfilename;
        /// <summary>
        /// XML文件名
        /// </summary>
        public string filename
        {
            get { return xmlfilename; }
            set { xmlfilename = value; }
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public XMLoperationClass()
        {
            //实例文档
            xmlDoc = new System.Xml.XmlDocument();
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="xmlpath">XML文件路径</param>
        public XMLoperationClass(string xmlpath)
        {
            //实例文档
            xmlDoc = new System.Xml.XmlDocument();
            //文件名
            filename = xmlpath;
            //加载文件
            if (System.IO.File.Exists(xmlpath))
            {
                // When the file does not exist, the document stays empty and rootXmlNode stays
                // null, so a root must be created before any write succeeds.
                xmlDoc.Load(xmlpath);
                //获取根
                rootXmlNode = xmlDoc.DocumentElement;
            }
        }

        /// <summary>
        /// 创建XML根节点
        /// </summary>
        /// <param name="name">节点名</param>
        /// <param name="isclear">是否清空</param>
        public bool CreateRootNode(string name, bool isclear)
        {
            // Clearing is needed to replace a document that already has a different root, since a
            // document holds only one top-level element and AppendChild would throw.
            if (isclear)
            {
                xmlDoc.RemoveAll();
            }

            System.Xml.XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);

            // SelectSingleNode on the document finds an existing root with this name. The method
            // returns true after creating and saving a new root. It returns false when the root
            // already exists, and adopts that root.
            if (xmlDoc.SelectSingleNode(name) == null)
            {
                System.Xml.XmlElement element = xmlDoc.CreateElement(name);
                if (element != null)
                {
                    xmlDoc.AppendChild(element);
                    rootXmlNode = element;
                }

                SaveToFile();
                return true;
            }
            else
            {
                rootXmlNode = xmlDoc.DocumentElement;
                return false;
            }
        }

        /// <summary>
        /// 创建XML节点
        /// </summary>
        /// <param name="name">节点名</param>
        /// <param name="isCoverNode">是否覆盖</param>
        public bool CreateNodeValue(string name, bool isCoverNode)
        {
            if (rootXmlNode == null)
            {
                return false;
            }

            // With isCoverNode true, a new element is appended even when one already exists, so
            // the result is a duplicate, not a replacement.
            if (rootXmlNode.SelectSingleNode(name) == null || isCoverNode)
            {
                System.Xml.XmlElement element = xmlDoc.CreateElement(name);
                rootXmlNode.AppendChild(element);

                SaveToFile();
                return true;
            }
            return false;
        }

        /// <summary>
        /// 创建XML节点
        /// </summary>
        /// <param name="name">节点名</param>
        /// <param name="attrName">属性名</param>
        /// <param name="attrVal">属性值</param>
        /// <param name="isCoverNode">是否覆盖</param>
        /// <param name="isCoverAttr">是否覆盖</param>
        public bool CreateNodeValue(string name, string attrName, string attrVal, bool isCoverNode, bool isCoverAttr)
        {
            if (rootXmlNode == null)
            {
                return false;
            }

            // The method refuses (returns false) only when some matching node already has attrName
            // equal to attrVal and both cover flags are false. Otherwise it appends a new element.
            System.Xml.XmlNodeList nodelist = rootXmlNode.SelectNodes(name);
            if (nodelist != null & !isCoverNode)
            {
                foreach (System.Xml.XmlNode node in nodelist)
                {
                    foreach (System.Xml.XmlAttribute attr in node.Attributes)
                    {
                        if (attr.Name == attrName && attr.Value == attrVal && !isCoverAttr)
                        {
                            return false;
                        }
                    }
                }
            }

            System.Xml.XmlElement element = xmlDoc.CreateElement(name);
            element.SetAttribute(attrName, attrVal);
            rootXmlNode.AppendChild(element);

            SaveToFile();
            return true;
        }

        /// <summary>
        /// 创建XML子节点
        /// </summary>
        /// <param name="parentname">父节点名</param>
        /// <param name="pname">父辈节点名</param>
        /// <param name="name">节点名</param>
        /// <param name="id">节点ID</param>
        /// <param name="val">ID值</param>
        public bool CreateChildNodeValue(string parentname, string pname, string name, string id, string val)
        {
            //创建节点
            System.Xml.XmlElement element = xmlDoc.CreateElement(name);

            //遍历节点
            System.Xml.XmlNodeList nodelist = rootXmlNode.SelectNodes(parentname);
            // Only the first node selected by parentname whose own name equals pname receives the
            // child. With no match, the created element is discarded and false is returned.
            foreach (System.Xml.XmlNode node in nodelist)
            {
                if (node.Name == pname)
                {
                    // An empty id adds the child without any attribute.
                    if (id != string.Empty)
                    {
                        element.SetAttribute(id, val);
                    }

                    node.AppendChild(element);

                    SaveToFile();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 设置属性
        /// </summary>
        /// <param name="nodename">节点名</param>
        /// <param name="mname">父节点名</param>
        /// <param name="id">属性名</param>
        /// <param name="val">属性值</param>
        public bool SetAttribute(string nodename, string mname, string id, string val)
        {
            if (rootXmlNode == null)
            {
                return false;
            }

            System.Xml.XmlNodeList nodelist = rootXmlNode.SelectNodes(nodename);
            foreach (System.Xml.XmlNode node in nodelist)
            {
                // Matches by element name among the selected nodes and edits only the first match.
                // An existing attribute gets its value replaced; otherwise a new attribute is
                // added. Either way, the file is saved.
                if (mname == node.Name)
                {
                    foreach (System.Xml.XmlAttribute attr in node.Attributes)
                    {
                        if (attr.Name == id)
                        {
                            node.Attributes[id].Value = val;

                            SaveToFile();
                            return true;
                        }
                    }

                    System.Xml.XmlAttribute attribute = xmlDoc.CreateAttribute(id);
                    attribute.Value = val;
                    node.Attributes.SetNamedItem(attribute);

                    SaveToFile();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// XML设置
        /// </summary>
        /// <param name="nodename">节点名</param>
        /// <param name="pid">父名</param>
        /// <param name="aname">父名标识</param>
        /// <param name="id">属性名</param>
        /// <param name="val">属性值</param>
        public bool SetAttribute(string nodename, string pid, string aname, string id, string val)
        {
            if (rootXmlNode == null)
            {
                return false;
            }

            System.Xml.XmlNodeList nodelist = rootXmlNode.SelectNodes(nodename);
            foreach (System.Xml.XmlNode node in nodelist)
            {
                System.Xml.XmlNode pnode = node.Attributes.GetNamedItem(pid);
                if (pnode != null && pnode.Value == aname)
                {
                    foreach (System.Xml.XmlAttribute attr in node.Attributes)
                    {
                        if (attr.Name == id)
                        {
                            node.Attributes[id].Value = val;

                            SaveToFile();
                            return true;
                        }
                    }

                    System.Xml.XmlAttribute attribute = xmlDoc.CreateAttribute(id);
                    attribute.Value = val;
                    node.Attributes.SetNamedItem(attribute);

                    SaveToFile();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 获取节点属性
        /// </summary>
        /// <param name="nodename">节点名</param>
        /// <param name="id">属性名</param>
        public string GetAttributeValue(string nodename, string id)
        {
            if (rootXmlNode == null)
            {
                return string.Empty;
            }

            // Looks only at the first matching node. A missing root, node or attribute all return
            // an empty string, so an attribute with an empty value cannot be told apart from an
            // absent one.
            System.Xml.XmlNode node = rootXmlNode.SelectSingleNode(nodename);
            if (node != null)
            {
                foreach (System.Xml.XmlAttribute attr in node.Attributes)
                {
                    if (attr.Name == id)
                    {
                        return attr.Value;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// 获取节点属性
        /// </summary>
        /// <param name="nodename">节点名</param>
        public System.Collections.Generic.List<string> GetAttributeValues(string nodename)
        {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();

            if (rootXmlNode == null)
            {
                return list;
            }

            System.Xml.XmlNodeList nodelist = rootXmlNode.SelectNodes(nodename);
            foreach (System.Xml.XmlNode node in nodelist)
            {
                string val = string.Empty;
                // Builds name=value pairs joined by &. For example, <f a="1" b="2"/> gives
                // a=1&b=2; the trailing & is cut off below.
                for (int i = 0; i < node.Attributes.Count; i++)
                {
                    val += node.Attributes[i].Name + "=" + node.Attributes[i].Value + "&";
                }

                if (val.Length > 0)
                {
                    val = val.Substring(0, val.Length - 1);
                }
                // A node without attributes still adds an empty string, so the list has one entry
                // per matched node.
                list.Add(val);
            }

            return list;
        }

        /// <summary>
        /// 获取子节点名
        /// </summary>
        /// <param name="nodename">节点名</param>
        public System.Collections.Generic.List<string> GetXmlNodeNames(string nodename)
        {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();

            if (rootXmlNode == null)
            {
                return list;
            }

            System.Xml.XmlNodeList nodelist = rootXmlNode.SelectNodes(nodename);
            foreach (System.Xml.XmlNode node in nodelist)
            {
                if (node.HasChildNodes)
                {
                    // Lists direct children only. Text content appears as #text, the name XmlNode
                    // gives text nodes.
                    foreach (System.Xml.XmlNode cnode in node.ChildNodes)
                    {
                        list.Add(cnode.Name);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// XML文件保存
        /// </summary>
        public bool SaveToFile()
        {
            // Refuses to save a document that has no root, so an empty document never overwrites
            // the file.
            if (rootXmlNode == null)
            {
                return false;
            }

            xmlDoc.Save(filename);
            return true;
        }

        /// <summary>
        /// XML文件保存
        /// </summary>
        public bool SaveToFile(string path)
        {
            if (rootXmlNode == null)
            {
                return false;
            }

            // Writes a copy elsewhere. filename is unchanged, so later automatic saves still go to
            // the original path.
            xmlDoc.Save(path);
            return true;
        }

        /// <summary>
        /// 获取根节点
        /// </summary>
        public bool GetRoot()
        {
            // Reloads from disk and replaces the in-memory document. When the file is missing, it
            // returns false and keeps the current state.
            if (System.IO.File.Exists(filename))
            {
                xmlDoc.Load(filename);
                rootXmlNode = xmlDoc.DocumentElement;
                return true;
            }
            return false;
        }
    }
}
