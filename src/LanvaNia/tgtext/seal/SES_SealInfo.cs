/*
 * Groups the seal's property and picture parts under a SealInfo element along with an optional
 * esID. LoadByXML loads the property first and the picture second, because the picture reads its
 * gray default from the same PropertyInfo, and it maps a failure in each to its own code.
 * GetXMLStr nests both parts' XML inside SealInfo.
 */
using System;
using System.Xml;
using TGTextSharp.text;
using TGTextSharp.text.pdf;
using LanvaNia.tgtext.util;

namespace LanvaNia.tgtext.seal
{
    class SES_SealInfo
    {
        /// <summary>
        /// Optional; it keeps its previous value when the element is empty.
        /// </summary>
        private string esID = "";
        SES_ESPropertyInfo property;
        SES_ESPictrueInfo picture;

        public string GetXMLStr()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("<SealInfo>");
            sb.Append("<esID>");
            // Written without escaping, unlike the property's name and cert.
            sb.Append(esID);
            sb.Append("</esID>");
            sb.Append(property.GetXMLStr());
            sb.Append(picture.GetXMLStr());
            sb.Append("</SealInfo>");
            return sb.ToString();
        }

        public SES_SealInfo()
        {
            // Both parts are created up front, so the Picture and Property getters never return
            // null.
            property = new SES_ESPropertyInfo();
            picture = new SES_ESPictrueInfo();
        }

        public SES_ESPictrueInfo Picture
        {
            get { return picture; }
        }

        public SES_ESPropertyInfo Property
        {
            get { return this.property; }
        }

        /// <summary>
        /// 0 成功；
        /// 1 异常；
        /// 2 xml验证出错；
        /// 3 SESPropertyInfo.LoadByXML验证出错；
        /// 4 SESPictrueInfo.LoadByXML验证出错。
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        public int LoadByXML(XmlElement root, XmlElement wmEle, int isBlock)
        {
            try
            {
                XmlElement sealInfo = null;
                string tempData = null;
                //取出印章信息节点
                sealInfo = XmlUtil.GetElement(root, "SealInfo");
                if (null == sealInfo)
                {
                    return 2;
                }
                //检查电子印章ID数据域
                tempData = XmlUtil.GetElementText(sealInfo, "esID");
                if (!string.IsNullOrEmpty(tempData))
                    esID = tempData;

                //验证印章属性域
                if (property.LoadByXML(sealInfo) > 0)
                {
                    // Any nonzero result from the property, whether 1 or 2, becomes 3, and the
                    // picture is then not loaded.
                    return 3;
                }
                    
                //验证印章印模域
                if (picture.LoadByXML(sealInfo, wmEle, isBlock) > 0)
                {
                    // The picture load also builds the watermark and fits the size, so a 4 can
                    // come from any of those steps.
                    return 4;
                }
                    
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
