/*
 * Reads and writes the SignInfo element: the certificate, the signature algorithm, the signature
 * data and the sign date. All four are required on load, and the date is parsed with the invariant
 * culture and written back to the second.
 */
using System;
using System.Xml;
using LanvaNia.tgtext.util;

namespace LanvaNia.tgtext.seal
{
    class SES_SignInfo
    {
        private string cert = "";
        private string signatureAlgorithm = "";
        /// <summary>
        /// Stays at DateTime's default until a load succeeds past the date step.
        /// </summary>
        private DateTime signDate;
        private string signData = "";

        /// <summary>
        /// The text fields are written without escaping, so they carry whatever text was loaded.
        /// </summary>
        public string GetXMLStr()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("<SignInfo>");
            sb.Append("<cert>");
            sb.Append(cert);
            sb.Append("</cert>");
            sb.Append("<signatureAlgorithm>");
            sb.Append(signatureAlgorithm);
            sb.Append("</signatureAlgorithm>");
            sb.Append("<signData>");
            sb.Append(signData);
            sb.Append("</signData>");
            sb.Append("<signDate>");
            sb.Append(signDate.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.Append("</signDate>");
            sb.Append("</SignInfo>");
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
            // Returns 2 at the first empty field, leaving the fields read before it updated.
            try
            {
                XmlElement signInfo = null;
                string tempData = null;
                //取出签章信息节点
                signInfo = XmlUtil.GetElement(root, "SignInfo");
                if (null == signInfo)
                {
                    return 2;
                }
                //印章人信息
                tempData = XmlUtil.GetElementText(signInfo, "cert");
                if (string.IsNullOrEmpty(tempData))
                {
                    return 2;
                }
                cert = tempData;

                //数字签名信息描述
                tempData = XmlUtil.GetElementText(signInfo, "signatureAlgorithm");
                if (string.IsNullOrEmpty(tempData))
                {
                    return 2;
                }
                signatureAlgorithm = tempData;

                //数字签名信息
                tempData = XmlUtil.GetElementText(signInfo, "signData");
                if (string.IsNullOrEmpty(tempData))
                {
                    return 2;
                }
                signData = tempData;

                //签章时间
                tempData = XmlUtil.GetElementText(signInfo, "signDate");
                if (string.IsNullOrEmpty(tempData))
                {
                    return 2;
                }
                // A date that cannot be parsed throws and returns 1, while an empty one returns 2.
                signDate = Convert.ToDateTime(tempData, System.Globalization.CultureInfo.InvariantCulture);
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
