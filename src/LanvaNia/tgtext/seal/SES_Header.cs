/*
 * Reads and writes the seal's Header element, which holds an ID, a version, a Vid and an optional
 * length. LoadByXML returns 2 if the element or any of the first three values is missing, and
 * GetXMLStr escapes those three but writes length as it is.
 */
using System;
using System.Xml;
using LanvaNia.tgtext.util;

namespace LanvaNia.tgtext.seal
{
    class SES_Header
    {
        /// <summary>
        /// Every field starts as an empty string, so GetXMLStr on an unloaded header writes empty
        /// elements.
        /// </summary>
        private string ID = "";
        private string version = "";
        private string Vid = "";
        private string length = "";

        public string GetXMLStr()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("<Header>");
            sb.Append("<ID>");
            sb.Append(System.Security.SecurityElement.Escape(ID));
            sb.Append("</ID>");
            sb.Append("<version>");
            sb.Append(System.Security.SecurityElement.Escape(version));
            sb.Append("</version>");
            sb.Append("<Vid>");
            sb.Append(System.Security.SecurityElement.Escape(Vid));
            sb.Append("</Vid>");
            sb.Append("<length>");
            sb.Append(length);
            sb.Append("</length>");
            sb.Append("</Header>");
            return sb.ToString();
        }

        /// <summary>
        /// 1：异常
        /// 0：成功
        /// 2：xml验证出错
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        public int LoadByXML(XmlElement root)
        {
            // Fields are assigned as each check passes, so a failure after ID leaves ID updated.
            try
            {
                XmlElement header = null;
                string tempData = null;
                //取出头文件节点
                header = XmlUtil.GetElement(root, "Header");
                if (null == header)
                {
                    return 2;
                }

                //电子印章ID
                tempData = XmlUtil.GetElementText(header, "ID");
                if (string.IsNullOrEmpty(tempData))
                {
                    return 2;   
                }
                ID = tempData;

                //检查格式版本信息
                tempData = XmlUtil.GetElementText(header, "version");
                if (string.IsNullOrEmpty(tempData))
                {
                    return 2;
                }
                version = tempData;
                //检查厂商自定义标识
                tempData = XmlUtil.GetElementText(header, "Vid");
                if (string.IsNullOrEmpty(tempData))
                {
                    return 2;
                }
                Vid = tempData;
                //数据长度
                tempData = XmlUtil.GetElementText(header, "length");
                // An absent length keeps the previous value rather than clearing it.
                if (!string.IsNullOrEmpty(tempData))
                    length = tempData;
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex.Message);
                return 1;
            }
            return 0;
        }
    }
}
