/*
 * Top-level seal: decodes a base64 string into UTF-8 XML and loads its Header, SealInfo and
 * SignInfo parts in that order, stopping at the first failure. GetXMLStr rebuilds the Seal XML
 * from the three parts and returns it in the same base64 form. The watermark element and block
 * flag given to LoadByXML go down to the picture part.
 */
using System;
using System.Text;
using System.Xml;
using LanvaNia.tgtext.util;

namespace LanvaNia.tgtext.seal
{
    class SESeal
    {

        SES_Header header;
        SES_SealInfo sealInfo;
        SES_SignInfo signInfo;
        /// <summary>
        /// The base64 string passed to LoadByXML, kept only when all three parts load.
        /// </summary>
        string data;
        public string Data
        {
            get { return data; }
        }

        public SES_SealInfo SealInfo
        {
            get { return sealInfo; }
        }

        public SESeal()
        {
            header = new SES_Header();
            sealInfo = new SES_SealInfo();
            signInfo = new SES_SignInfo();
        }

        public string GetXMLStr()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<Seal>");
            sb.Append(header.GetXMLStr());
            sb.Append(sealInfo.GetXMLStr());
            sb.Append(signInfo.GetXMLStr());
            sb.Append("</Seal>");

            // The result is base64 of UTF-8 text, matching the form that LoadByXML expects.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>
        /// 0 成功；
        /// 2 ：验证头文件失败
        /// 3 ：验证印章信息失败
        /// 4 ：验证签章信息失败
        /// 9 ：异常错误
        /// </summary>
        /// <param name="sealData"></param>
        /// <returns></returns>
        public int LoadByXML(string sealData, XmlElement wmEle)
        {
            // Uses block flag 0, so the picture is drawn with the alpha color matrix.
            return LoadByXML(sealData, wmEle, 0);
        }

        /// <summary>
        /// 0 成功；
        /// 2 ：验证头文件失败
        /// 3 ：验证印章信息失败
        /// 4 ：验证签章信息失败
        /// 9 ：异常错误
        /// </summary>
        /// <param name="sealData"></param>
        /// <returns></returns>
        public int LoadByXML(string sealData, XmlElement wmEle, int isBlock)
        {
            // Each part catches its own exceptions and returns 1, which arrives here as 2, 3 or 4.
            // The 9 is left for bad base64 or XML that cannot be parsed.
            try
            {
                byte[] dataSrc = Convert.FromBase64String(sealData);
                XmlElement root = null;
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(Encoding.UTF8.GetString(dataSrc));
                root = doc.DocumentElement;

                if (header.LoadByXML(root) > 0)
                {
                    return 2;
                }

                if (sealInfo.LoadByXML(root, wmEle, isBlock) > 0)
                {
                    return 3;
                }
                if (signInfo.LoadByXML(root) > 0)
                {
                    return 4;
                }
                // Set only after all three parts succeed, so a failed load keeps the earlier data
                // even though some parts may already hold new values.
                data = sealData;
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex.Message);
                return 9;
            }
            return 0;
        }
    }
}
