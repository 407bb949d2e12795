/*
 * Reads the first element with a given tag name anywhere below a root, or that element's text, and
 * the text of an XPath match. When nothing matches, each returns null rather than throwing.
 */
using System;
using System.Xml;

/**
 * XmlUtil	XML解析工具，主要用于<method>解析
 */
namespace LanvaNia.tgtext.util
{
    /// <summary>
    /// XmlUtil 的摘要说明。
    /// </summary>
    class XmlUtil
    {

        /// <summary>
        /// 得到XML某个节点对象
        /// </summary>
        /// <param name="tagName">节点标签名</param>
        public static XmlElement GetElement(XmlElement root, String tagName)
        {
            // GetElementsByTagName searches all descendants, not only direct children, so the
            // first match in document order is returned even if it is nested deeper.
            XmlNodeList children = root.GetElementsByTagName(tagName);
            if (children == null || children.Count <= 0) return null;
            return (XmlElement)children.Item(0);
        }


        /// <summary>
        /// 得到XML某个节点的内容
        /// </summary>
        /// <param name="tagName">节点标签名</param>
        public static String GetElementText(XmlElement root, String tagName)
        {
            // A null root throws NullReferenceException here. In LoadMergeByXML that exception
            // becomes return code 9.
            XmlNodeList children = root.GetElementsByTagName(tagName);
            if (children == null || children.Count <= 0) return null;
            return children.Item(0).InnerText;
        }

        /// <summary>
        /// 得到XMLDocument中的一个节点的字符串
        /// 如果出差异，不开发异常，直接返回null
        /// </summary>
        /// <param name="xmlDoc">XML格式的字符串</param>
        /// <param name="xpath">xmlDoc的路径结构</param>
        /// <returns></returns>
        public static string GetSingleNodeText(XmlDocument xmlDoc,string xpath)
        {
            string result = null;
            XmlNode node = xmlDoc.SelectSingleNode(xpath);
            if (null == node) return result;

            result = node.InnerText;
            return result;
        }
    }
}
