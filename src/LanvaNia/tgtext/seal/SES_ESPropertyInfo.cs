/*
 * Reads and writes a seal's PropertyInfo element: a type, a name, certificate text, an optional
 * creation date and a gray flag kept as a string. LoadByXML requires type, name and cert, and
 * GetXMLStr writes the fields back with name and cert escaped and the date in a fixed format.
 */
using System;
using System.Xml;

using TGTextSharp.text;
using TGTextSharp.text.pdf;
using LanvaNia.tgtext.util;

namespace LanvaNia.tgtext.seal
{
    class SES_ESPropertyInfo
    {
        private string type = "";
        private string name = "";
        /// <summary>
        /// Stays at DateTime's default when no createDate is loaded, so GetXMLStr then writes
        /// 0001-01-01 00:00:00.
        /// </summary>
        private DateTime createDate ;
        private string cert = "";
        /// <summary>
        /// Defaults to "0"; LoadByXML sets it either from the element or from the type.
        /// </summary>
        private string isSealToGray = "0";

        public string GetXMLStr()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("<PropertyInfo>");
            sb.Append("<type>");
            sb.Append(type);
            sb.Append("</type>");
            sb.Append("<name>");
            sb.Append(System.Security.SecurityElement.Escape(name));
            sb.Append("</name>");
            sb.Append("<cert>");
            sb.Append(System.Security.SecurityElement.Escape(cert));
            sb.Append("</cert>");
            sb.Append("<createDate>");
            // The seconds-level format drops fractions, so a loaded date that has milliseconds
            // does not come back exactly.
            sb.Append(createDate.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.Append("</createDate>");
            sb.Append("<isSealToGray>");
            sb.Append(isSealToGray);
            sb.Append("</isSealToGray>");
            sb.Append("</PropertyInfo>");
            return sb.ToString();
        }

        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// 印章类型(1 图片签章；2 自定义签章)
        /// </summary>
        public string Type
        {
            get { return type; }
        }

        public string IsSealToGray
        {
            get { return isSealToGray; }
        }

        /// <summary>
        /// 0 成功
        /// 1：异常
        /// 2：xml文件验证出错
        /// </summary>
        /// <param name="sealInfo"></param>
        /// <returns></returns>
        public int LoadByXML(XmlElement sealInfo)
        {
            // Returns 2 on the first missing required field, leaving the fields read before it
            // updated.
            try
            {
                XmlElement propInfo = null;
                string tempData = null;

                propInfo = XmlUtil.GetElement(sealInfo, "PropertyInfo");
                if (null == propInfo)
                {
                    return 2;
                }

                //印章类型(1 图片签章；2 自定义签章)
                tempData = XmlUtil.GetElementText(propInfo, "type");
                if (string.IsNullOrEmpty(tempData))
                {
                    return 2;
                }
                type = tempData;

                //印章名称
                tempData = XmlUtil.GetElementText(propInfo, "name");
                if (string.IsNullOrEmpty(tempData))
                {
                    return 2;
                }
                name = tempData;

                //印章人信息
                tempData = XmlUtil.GetElementText(propInfo, "cert");
                if (string.IsNullOrEmpty(tempData))
                {
                    return 2;
                }
                cert = tempData;

                //印章创建时间
                tempData = XmlUtil.GetElementText(propInfo, "createDate");
                // Parsed with the invariant culture. An empty value leaves the date unchanged, and
                // a value that cannot be parsed throws and returns 1.
                if (!string.IsNullOrEmpty(tempData))
                    createDate = Convert.ToDateTime(tempData, System.Globalization.CultureInfo.InvariantCulture);

                //是否印章灰色或黑白，默认1 灰色
                tempData = XmlUtil.GetElementText(propInfo, "isSealToGray");
                // Missing isSealToGray takes "1" for type "1" and "0" for any other type, which is
                // the same rule SES_ESPictrueInfo applies to its integer flag.
                if (!string.IsNullOrEmpty(tempData))
                    isSealToGray = tempData;
                else
                    if ("1" == type)
                        isSealToGray = "1";
                    else
                        isSealToGray = "0";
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
