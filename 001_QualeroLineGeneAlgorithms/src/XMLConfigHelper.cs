/*
 * Reads, creates, saves and edits flat XML configuration documents whose root holds "add" elements
 * with key and value attributes. readXml and createXml store the root element's name in a static
 * field, and the node helpers find the root by that name through SelectSingleNode. They therefore
 * act on the root name of the most recently read or created document, even when handed a different
 * XmlDocument. Keys match exactly, and failures are mostly logged and turned into null, false or
 * no action.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;

namespace Qualero.LineGene.Algorithms
{
   public  class XMLConfigHelper
    {


        private static Qualero.LineGene.Commons.Log.ILogger logger = Qualero.LineGene.Commons.Log.LogManager.GetCurrentClassLogger();  

        /// <summary>
        /// Shared by all callers; only readXml and createXml set it, so a node helper called before
        /// either has run has no root name to search for.
        /// </summary>
        private static string RootName;


        /// <summary>
        /// 读取自定义配置文件
        /// </summary>
        /// <param name="filePath">自定义配置文件的路径</param>
        /// <returns></returns>
        public static XmlDocument readXml(String filePath)
        {
            XmlDocument xml = new XmlDocument();
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // Comments are kept so that they survive a later save, which is why code walking
                // the child list must skip comment nodes.
                settings.IgnoreComments = false;
                settings.IgnoreWhitespace = false;
                // The reader is closed here, so the file can be saved again afterwards.
                using (XmlReader reader = XmlReader.Create(filePath, settings))
                    xml.Load(reader);
                // Reached only after a successful load; a missing or malformed file goes to the
                // catch, returns null and leaves RootName unchanged.
                RootName = xml.DocumentElement.Name;
                return xml;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message); 
                return null;
            }
        }

        /// <summary>
        /// 创建XML文件
        /// </summary>
        /// <param name="rootName">XML文件的根节点标识，如&lt;root&gt;&lt;/root&gt;</param>
        /// <returns></returns>
        public static XmlDocument createXml(String rootName)
        {
            XmlDocument xml = new XmlDocument();
            try
            {
                //创建类型声明节点 <?xml version="1.0" encoding="utf-8" ?>
                XmlDeclaration dec = xml.CreateXmlDeclaration("1.0", "utf-8", null);
                xml.AppendChild(dec);

                //创建根节点
                XmlElement root = xml.CreateElement("", rootName, "");
                xml.AppendChild(root);

                // The new root becomes the shared RootName, so a following addNode appends beneath
                // it.
                RootName = xml.DocumentElement.Name; 

                return xml;
            }
            catch (Exception ex)
            {
                // Any failure here yields null and is not logged.
                return null;
            } 
        }


        /// <summary>
        /// 保存XML，保存内容到指定路径
        /// </summary>
        /// <param name="xml">需要处理的XML文档</param>
        /// <param name="filePath">保存文件路径</param>
        /// <returns></returns>
        public static bool SaveXml(XmlDocument xml, string filePath)
        {
            try
            {
                // XmlDocument.Save overwrites any existing file at filePath.
                xml.Save(filePath);
 
                return true;
            }
            catch (Exception ex)
            {

                logger.Error(ex.Message);

                return false;
            }
        }
 
        // <summary>
        // 添加一个新节点
        // </summary>
        // <param name="xml">需要处理的XML文档</param>
        // <param name="key">自定义配置文件中的key（键）</param>
        // <param name="value">自定义配置文件中的value（值）</param>
        // <returns></returns>
        public static void addNode(XmlDocument xml, string key, string value)
        {
            // If no root carries the stored name, xn is null and the call does nothing. Existing
            // keys are not checked, so adding a key that is already present creates a second
            // element with it.
            XmlNode xn = xml.SelectSingleNode(RootName);
            if (xn != null)
            {
                try
                {
                    XmlElement xe = xml.CreateElement("add");
                    xe.SetAttribute("key", key);
                    xe.SetAttribute("value", value);
                    xn.AppendChild(xe);
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                }
            }
        }


        /// <summary>
        /// 删除某一节点
        /// </summary>
        /// <param name="xml">需要处理的XML文档</param>
        /// <param name="key">自定义配置文件中的key（键）</param>
        /// <returns></returns>
        public static void removeNode(XmlDocument xml, string key)
        {
            XmlNode xn = xml.SelectSingleNode(RootName);
            XmlNodeList xnList = xml.SelectSingleNode(RootName).ChildNodes;

            if (xn != null && xnList != null)
            {
                try
                {
                    // ChildNodes is live, so removing the element at i shifts the next sibling
                    // into i, and stepping back one makes the loop look at i again. Example: for
                    // children a, b, b and key b, the b at 1 is removed, i goes back to 0 and then
                    // to 1, and the second b, now at 1, is removed too.
                    for (int i = 0; i < xnList.Count; i++)
                    {
                        // Comment nodes are kept by readXml; only elements are compared.
                        XmlElement xe = xnList.Item(i) as XmlElement;
                        if (xe != null && xe.GetAttribute("key") == key)
                        {
                            xn.RemoveChild(xe);
                            if (i < xnList.Count)
                            {
                                i--;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                }
            }
        }


        /// <summary>
        /// 设置key对应的value值
        /// </summary>
        /// <param name="xml">需要处理的XML文档</param>
        /// <param name="key">自定义配置文件中的key（键）</param>
        /// <param name="value">自定义配置文件中的value（值）</param>
        /// <returns></returns>
        public static void setNode(XmlDocument xml, string key, string value)
        {
            XmlNodeList xnList = xml.SelectSingleNode(RootName).ChildNodes; 
            if ( xnList != null)
            {
                try
                {
                    // Only the first element with the key is changed; an absent key adds nothing,
                    // so new keys need addNode.
                    foreach (XmlElement xe in xnList.OfType<XmlElement>())
                    {
                        if (xe.GetAttribute("key") == key)
                        {
                            xe.SetAttribute("value", value); 
                            break; 
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                } 
            } 
        }


        /// <summary>
        /// 获取key对应的value值，若没有对应的key值，则返回空信息串
        /// </summary>
        /// <param name="xml">需要处理的XML文档</param>
        /// <param name="key">自定义配置文件中的key（键）</param>
        /// <returns></returns>
        public static string getNode(XmlDocument xml, string key)
        {
            XmlNodeList xnList = xml.SelectSingleNode(RootName).ChildNodes;
            // "" is returned both when the key is absent and when its value is empty, so the two
            // cases look the same to a caller.
            string value = "";
            if (xnList != null)
            {
                try
                {
                    foreach (XmlElement xe in xnList.OfType<XmlElement>())
                    {
                        if (xe.GetAttribute("key") == key)
                        {
                            value = xe.GetAttribute("value");
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                } 
            }
  
            return value; 
        }


        /// <summary>
        /// 获取节点列表
        /// </summary>
        /// <param name="xml">需要处理的XML文档</param>
        /// <returns></returns>
        public static XmlNodeList getNodeList(XmlDocument xml)
        {
            // Throws NullReferenceException when the document has no root named RootName;
            // CalculateConfig's catch blocks handle that case for their callers.
            return xml.SelectSingleNode(RootName).ChildNodes;
        }


    }
}
