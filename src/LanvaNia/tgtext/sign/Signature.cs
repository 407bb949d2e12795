/*
 * Places a company seal image into a PDF signature and prepares the data needed to sign it.
 * LoadByXML or LoadMergeByXML fills the shared fields. CreateSignStamper then draws the seal in
 * one of three ways: as a single stamp, as the same stamp on several pages, or as slices spread
 * over page edges. It also builds the signature dictionary. GetHashFromMergeInfo hashes the byte
 * range of the stamped file, SignMergeInfo signs that hash into mergeSignResult unless a result is
 * already present, and GetMergeXMLString packs position, certificate and signature into XML. Most
 * failures are logged through tgLog and reported as numeric codes or empty or null results.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;

using TGTextSharp.text;
using TGTextSharp.text.pdf;

using LanvaNia.tgtext.seal;
using LanvaNia.tgtext.util;

using System.Xml;
using System.ComponentModel;
using System.Resources;
using Org.BouncyCastle.X509;
using ThoughtWorks.QRCode.Codec;


/**
 *  企业签名类
 */

namespace LanvaNia.tgtext.sign
{
    /// <summary>
    /// All per-signature state lives in fields that later calls read. signDate and mergeSignResult
    /// are filled only while empty, so running the same instance a second time keeps the first
    /// values.
    /// </summary>
    class Signature  
    {
        #region 静态定义
        // 印章类型：1 单个印章，2 等比文档，3 骑缝章
        protected int signType = 1;


        // 签名ID,常用于PDF页面印章＋摘要算法＋企业ID＋RSA签名
        protected string sid;
        //印章证书（Base64编码）；
        protected string certB64;
        /// <summary>
        /// 印章证书（Base64编码）
        /// </summary>
        public string CertB64
        {
            get { return certB64; }
            set { certB64 = value; }
        }
        // 签名结果域
        protected string signResult;
        /// <summary>
        /// Write-only. The value ends up in the &lt;signResult&gt; element of the XML that
        /// SetSignAppearance stores in sap.Contact.
        /// </summary>
        public string SignResult
        {
            set { signResult = value; }
        }

        //print pages ,for exp. "1-3" for page 1 to page 3 or "2" for only page 2
        protected string posPage;
        /// <summary>
        /// "0" selects every page. For types 2 and 3 it may be a comma list of numbers and a-b
        /// ranges. Type 1 needs one positive integer.
        /// </summary>
        public string PosPage
        {
            get { return posPage; }
            set { posPage = value; }
        }

        //位置X坐标
        protected float posX;

        //位置Y坐标
        protected float posY;
        //仅在signType为2或者3时属性posType有效，指明骑缝章的盖章位置,
        //其中1为分配平均，2为页面上，3为页面下；默认为1。
        protected int posType;
        //印章
        protected SESeal seal;

        // 签名时间
        protected string signDate;
        /// <summary>
        /// Filled from sap.SignDate as yyyy-MM-dd HH:mm:ss the first time SetSignAppearance runs,
        /// unless LoadMergeByXML has already set it.
        /// </summary>
        public string SignDate
        {
            get { return signDate; }
        }
        // 摘要编码
        protected string hashB64;
        /// <summary>
        /// Only written into the &lt;hash&gt; element of the Contact XML. It plays no part in the
        /// byte-range hash.
        /// </summary>
        public string HashB64
        {
            set { hashB64 = value; }
        }
        // AlgType算法,常用sm3WithSm2
        protected string signatureAlgorithm = "SGD_SHA1_RSA";

        //SignatureField’s filed name
        protected string fieldName;
        /// <summary>
        /// Set by CreateSignStamper to sap's field name, with "_SM2" appended under the SM2
        /// algorithm. Per-page widget fields add "_QF_&lt;page&gt;" on top of this.
        /// </summary>
        public string FieldName
        {
            get { return fieldName; }
        }
        // PDF的可签名区域RNG范围
        protected long mergeRange;
        /// <summary>
        /// Given to sap.MergeRangeInfo by GetHashFromMergeInfo. When no positive preset is passed,
        /// it is the reader's file length minus 9.
        /// </summary>
        public long MergeRange
        {
            get { return mergeRange; }
        }
        
        // PDF的可签名区域数据
        protected string mergeContent;
        // PDF的可签名区域摘要
        protected string mergeHashB64;
        /// <summary>
        /// Base64 SHA-1 digest of the merge-range stream. SignMergeInfo uses it as its input.
        /// </summary>
        public string MergeHashB64
        {
            get { return mergeHashB64; }
        }
        // PDF的可签名区域签名
        protected string mergeSignResult;
        /// <summary>
        /// Base64 CMS produced by SignMergeInfo. If it is set beforehand, SignMergeInfo returns
        /// without signing.
        /// </summary>
        public string MergeSignResult
        {
            get { return mergeSignResult; }
            set { mergeSignResult = value; }
        }
        /// <summary>
        /// 是否企业签（云签章）0:非.1:是,默认为0
        /// </summary>
        protected int isCloud;

        #region QF基本定义
        /// <summary>
        /// 一共需要生成的QF数目
        /// </summary>
        protected int qfSealCount = 0;
        /// <summary>
        /// 每张PDF上要盖的QF数目
        /// </summary>
        protected int qfPerSealNum = 0;
        #endregion
        #endregion

        /// <summary>
        /// These defaults give a single stamp on page 1, centred at (100,100), with SHA1-RSA. That
        /// leaves sid, certB64 and sealData as the only values LoadByXML requires.
        /// </summary>
        public Signature()
        {
            signType = 1;
            posPage = "1";
            posX = 100;
            posY = 100;
            signatureAlgorithm = "SGD_SHA1_RSA";
            seal = new SESeal();
            // Only posType 2 changes the anchor in the single-stamp GetSealArea. Every other value
            // centres the seal on (posX, posY).
            posType = 1;        // 默认平均QF
        }

        /// <summary>
        /// 设置印章图片的工程标志
        /// </summary>
        /// <param name="nFlag"></param>
        public void SetProjectFlag(int nFlag)
        {
            this.seal.SealInfo.Picture.ProjectFlag = nFlag;
        }


        #region "Load"
        /// <summary>
        /// 载入印章数据
        /// </summary>
        /// <param name="xmlInfo">XML格式的字符串</param>
        /// <returns></returns>
        public int LoadByXML(string xmlInfo)
        {
            // Returns 0 on success and 1 when sid, certB64 or sealData is missing or empty.
            // Returns 2 when the seal rejects its data and 9 on any exception, such as malformed
            // XML or a non-numeric number. Fields read before a failure keep their new values.
            try
            {
                // 解析XML
                XmlElement root = null;
                XmlDocument xmldoc = new XmlDocument();
                // With no resolver, the parser does not fetch external DTDs or entities referenced
                // by the input.
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(xmlInfo);
                root = xmldoc.DocumentElement;
                string info = null;

                // 印章类型
                info = XmlUtil.GetElementText(root, "signType");
                // Convert.ToInt32 throws on non-numeric text, which the catch turns into code 9.
                if (!string.IsNullOrEmpty(info)) signType = Convert.ToInt32(info);

                // 算法类型
                info = XmlUtil.GetElementText(root, "algType");
                if (!string.IsNullOrEmpty(info))
                {
                    int iAlg = Convert.ToInt32(info);
                    // Only the value 2 switches to SM3/SM2. Any other value leaves the algorithm
                    // as it already was.
                    if (iAlg == 2) signatureAlgorithm = "SGD_SM3_SM2";
                }

                // 签名代码
                info = XmlUtil.GetElementText(root, "sid");
                if (string.IsNullOrEmpty(info)) return 1;
                sid = info;
                // 印章编码（Base64编码）；
                info = XmlUtil.GetElementText(root, "certB64");
                if (string.IsNullOrEmpty(info)) return 1;
                certB64 = info;

                // 印章页面
                info = XmlUtil.GetElementText(root, "posPage");
                if (!string.IsNullOrEmpty(info)) posPage = info;

                // 印章位置X
                info = XmlUtil.GetElementText(root, "posX");
                if (!string.IsNullOrEmpty(info)) posX = Convert.ToSingle(info);

                // 印章位置Y
                info = XmlUtil.GetElementText(root, "posY");
                if (!string.IsNullOrEmpty(info)) posY = Convert.ToSingle(info);

                // 仅在signType为2或者3时属性posType有效，指明骑缝章的盖章位置  
                info = XmlUtil.GetElementText(root, "posType");
                if (!string.IsNullOrEmpty(info)) posType = Convert.ToInt32(info);
                // isBlock defaults to 0 and is passed unchanged to the seal loader.
                int iBlock = 0;
                info = XmlUtil.GetElementText(root, "isBlock");
                if (!string.IsNullOrEmpty(info)) iBlock = Convert.ToInt32(info);
                //印章的数据体
                info = XmlUtil.GetElementText(root, "sealData");
                if (string.IsNullOrEmpty(info)) return 1;
                // waterMark may be absent. GetElement then returns null, and that null is passed
                // on to seal.LoadByXML.
                XmlElement xmlElementWaterMark = XmlUtil.GetElement(root, "waterMark");
                if (seal.LoadByXML(info, xmlElementWaterMark, iBlock) > 0) return 2;

                // 是否企业签
                info = XmlUtil.GetElementText(root, "isCloud");
                // isCloud is read only after the seal has loaded. Any value other than 0 or 1 is
                // forced to 0.
                if (!string.IsNullOrEmpty(info)) isCloud = Convert.ToInt32(info);
                if (isCloud != 1 && isCloud != 0) isCloud = 0;
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return 9;
            }

            return 0;
        }

        #endregion


        #region "Signature Field"
        /// <summary>
        ///根据base64格式的字符串（通常来自数据库）创建一个X509证书类
        /// </summary>
        /// <returns></returns>
        public X509Certificate GetSignCertX509()
        {
            //通过base64编码格式创建X509证书对象
            if (null == certB64 || certB64.Equals("")) return null;

            X509Certificate x509cert = null;
            try
            {
                // The bytes are parsed by the .NET X509Certificate2 type first. Its RawData is
                // then re-parsed by BouncyCastle, whose certificate type is what sap.Certificate
                // takes. Any decode failure is logged and yields null.
                byte[] bsrc = System.Convert.FromBase64String(certB64);
                System.Security.Cryptography.X509Certificates.X509Certificate2 cert2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(bsrc);
                if (null == cert2) return null;
                Org.BouncyCastle.X509.X509CertificateParser xcp = new Org.BouncyCastle.X509.X509CertificateParser();
                x509cert = xcp.ReadCertificate(cert2.RawData);
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return null;
            }

            return x509cert;
        }

        /// <summary>
        /// 计算印章显示在PDF上的实际区域
        /// </summary>
        /// <returns></returns>
        Rectangle GetSealArea()
        { 
            Rectangle area = null;

            // 拉伸图片的大小
            float picWidth = (int)Math.Ceiling(seal.SealInfo.Picture.Width * 0.78f);
            float picHeight = (int)Math.Ceiling(seal.SealInfo.Picture.Height * 0.78f);

            // posType 2 treats (posX, posY) as the top-left corner: a 156x117 area at (100,300)
            // spans x 100..256 and y 183..300. Any other posType centres the area on the point, so
            // posX 100 gives x 22..178.
            if (posType == 2)   // 在页面的底部
            {
                area = new Rectangle(posX, posY - picHeight, posX + picWidth, posY);
            }
            else
            {   // 应该瞄准图片的中心位置，下面的计算就是偏离的图片的1/2高宽
                area = new Rectangle(posX - picWidth / 2, posY - picHeight / 2, posX + picWidth / 2, posY + picHeight / 2);
            }

            return area;
        }

        /// <summary>
        /// 计算QF每一页显示的区域
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="sealNum"></param>
        /// <returns></returns>
        Rectangle GetSealArea(PdfReader reader, int pageNum, int sealNum)
        {
            Rectangle area = null;

            // 拉伸图片的大小
            float picWidth = (seal.SealInfo.Picture.Width * 0.78f) / sealNum;
            float picHeight = (int)Math.Ceiling(seal.SealInfo.Picture.Height * 0.78f);

            // 这种情况仅PDF转正时正确
            Rectangle pageRect = reader.GetCropBox(pageNum);

            // A rotation of 90 or 270 leaves a non-zero remainder mod 180. In that case the crop
            // box's Top serves as the outer edge; otherwise its Right does. The slice sits flush
            // against that edge and is centred vertically on posY.
            if (0 != (reader.GetPageRotation(pageNum) % 180))       // 横向
            {
                area = new Rectangle(pageRect.Top - picWidth,  posY - picHeight / 2, pageRect.Top, posY + picHeight / 2);
            }
            else
            {
                area = new Rectangle(pageRect.Right - picWidth, posY - picHeight / 2, pageRect.Right, posY + picHeight / 2);

            }

            return area;
        }

        /// <summary>
        /// 获取签名的页码
        /// </summary>
        /// <returns></returns>
        int GetPosPage()
        {
            // Parses posPage as one integer. On failure the error is logged and 0 is returned, so
            // "1-3" yields 0.
            int currPage = 0;
            try
            {
                currPage = Convert.ToInt32(posPage);
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
            }
            return currPage;
        }
        /// <summary>
        /// 获取证书持有人的CN
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public string GetCertCN(X509Certificate cert)
        {
            string dn=cert.SubjectDN.ToString();
            string cn = null;
            // The DN is cut to start at the first "CN=", so the name runs to the next comma or to
            // the end. For example, "O=Org,CN=Name,OU=Unit" gives "Name". A subject without "CN="
            // makes IndexOf return -1, and Substring then throws.
            dn = dn.Substring(dn.IndexOf("CN="));
            if(dn.IndexOf(",")>0)
                cn=dn.Substring(dn.IndexOf("CN=")+3, dn.IndexOf(",")-3);
            else
                cn = dn.Substring(dn.IndexOf("CN=") + 3);
            return cn;
        }

        // 获取签名的XML格式,用于检查完整性
        /// <summary>
        /// 获取签名的XML格式,用于检查完整性
        /// </summary>
        /// <returns></returns>
        private string ToXMLString()
        {
            // Builds the XML that SetSignAppearance stores, Base64-encoded, in sap.Contact. The
            // serial number is read from the certificate parsed from certB64, written in hex.
            // signDate is included because SetSignAppearance fills it just before calling this.
            X509Certificate x509cert = GetSignCertX509();
            StringBuilder tempValue = new StringBuilder();

            tempValue.Append("<Signature>");

            // 签名类型
            tempValue.Append("<signType>").Append(this.signType).Append("</signType>");
            // 是否企业签
            tempValue.Append("<isCloud>").Append(this.isCloud).Append("</isCloud>");

            // 签名P7C数据; 签名者相关信息
            tempValue.Append("<sid>").Append(this.sid).Append("</sid>");

            // 印章数据
            tempValue.Append("<seal>").Append(this.seal.GetXMLStr()).Append("</seal>");

            // 签名日期
            tempValue.Append("<signDate>").Append(this.signDate).Append("</signDate>");
            // 待签名原文的摘要值
            tempValue.Append("<hash>").Append(this.hashB64).Append("</hash>");

            // 签名证书信息
            tempValue.Append("<certSN>").Append(x509cert.SerialNumber.ToString(16)).Append("</certSN>");
            tempValue.Append("<certCN>").Append(this.certB64).Append("</certCN>");

            // 签名算法
            tempValue.Append("<signatureAlgorithm>").Append(this.signatureAlgorithm).Append("</signatureAlgorithm>");

            // 待签名原文的签名值
            tempValue.Append("<signResult>").Append(this.signResult).Append("</signResult>");

            tempValue.Append("</Signature>");

            return tempValue.ToString();
        }

        /// <summary>
        /// 主要是解释“1-4,6”这类字符串
        /// </summary>
        /// <param name="totalPageNum"></param>
        /// <returns></returns>
        public int[] GetPageNums(int totalPageNum)
        {
            int[] parseRet = null;

            // "0", with surrounding spaces ignored, selects every page from 1 to totalPageNum in
            // order.
            if (posPage.Trim().CompareTo("0") == 0)
            {
                parseRet = new int[totalPageNum];

                for (int i = 0; i < totalPageNum; i++) parseRet[i] = i + 1;
                return parseRet;
            }

            List<int> list = new List<int>();
            // Each comma part is either one number or a range a-b; the first and last numbers
            // after splitting on '-' bound it, so "3" means 3..3. For example, "5-7,2,3-4" with 6
            // pages gives 2,3,4,5,6: 7 is dropped, duplicates are skipped, and the list is sorted.
            // A reversed range such as "7-5" adds nothing, and non-numeric text makes int.Parse
            // throw.
            foreach (string str in posPage.Split(','))
            {

                string[] range = str.Split('-');

                int first = int.Parse(range[0]);
                int second = int.Parse(range[range.Length - 1]);

                for (int i = first; i <= second; i++)
                {
                    if (!list.Contains(i) && i <= totalPageNum) list.Add(i);
                }
            }

            list.Sort();
            parseRet = list.ToArray();

            return parseRet;
        }

        
        /// <summary>
        /// 创建签章的视图布局
        /// </summary>
        /// <param name="sap"></param>
        /// <param name="cert"></param>
        /// <param name="area"></param>
        /// <param name="sealImage"></param>
        private void SetSignAppearance(PdfSignatureAppearance sap,
                                             int pageStart,
                                             X509Certificate cert,
                                             Rectangle area,
                                             TGTextSharp.text.Image sealImage)
        {
            // The graphic is pinned at the area's bottom-left corner.
            sap.SignatureGraphic = sealImage;
            sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);
            sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
            sap.Certificate = cert;
            sap.Reason = sid;
            // signDate is filled only once, and it must be set before ToXMLString runs so the
            // Contact XML carries it. A date already loaded by LoadMergeByXML is kept.
            if(string.IsNullOrEmpty(signDate))
                signDate = sap.SignDate.ToString("yyyy-MM-dd HH:mm:ss");
            // Contact holds the Base64 of the XML's UTF-8 bytes. CreateSignStamper later copies it
            // into the signature dictionary.
            sap.Contact = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(ToXMLString()));
            sap.Acro6Layers = true;
            // An empty Layer2Text means the description part of GRAPHIC_AND_DESCRIPTION renders no
            // text over the seal.
            sap.Layer2Text = "";
        }

        /// <summary>
        /// 创建签章
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="refSig"></param>
        /// <param name="sap"></param>
        /// <param name="area"></param>
        /// <param name="currentPageNum"></param>
        /// <returns></returns>
        PdfFormField SetSignatureField(PdfWriter writer, PdfIndirectReference refSig, PdfSignatureAppearance sap, Rectangle area, int currentPageNum)
        {
            // Creates one extra widget field for a given page. Every widget created in one call of
            // SetSignAppearanceMulti or SetSignAppearanceQF points its V entry at the same refSig.
            PdfFormField signature = PdfFormField.CreateSignature(writer);
            // The Print and Locked annotation flags make the widget print and keep its properties
            // from being changed.
            signature.Flags = PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED;
            string fieldName = sap.FieldName;
            if (signatureAlgorithm.CompareTo("SGD_SM3_SM2") == 0)
            {
                fieldName += "_SM2";
            }
            // The name is built from the field name plus a page suffix. For example, field "Sig1"
            // under SM2 on page 4 becomes "Sig1_SM2_QF_4". The page suffix keeps the names
            // distinct per page within one call.
            signature.FieldName = fieldName+"_QF_" + currentPageNum;
            signature.Put(PdfName.V, refSig);
            signature.Page = currentPageNum;

            if (!sap.IsInvisible())
                signature.SetWidget(area, null);
            else
                signature.SetWidget(new Rectangle(0, 0), null);

            // The appearance is regenerated from sap's current state. The visible-signature
            // rectangle and graphic set just before this call therefore decide what this page
            // shows.
            signature.SetAppearance(PdfAnnotation.APPEARANCE_NORMAL, sap.GetReAppearance());

            return signature;
        }


        /// <summary>
        /// 多页签名的外观设置
        /// </summary>
        /// <param name="sap"></param>
        /// <param name="stp"></param>
        /// <param name="pageNums"></param>
        /// <param name="area"></param>
        private void SetSignAppearanceMulti(PdfSignatureAppearance sap,
                                            PdfStamper stp,
                                            int[] pageNums,
                                            Rectangle area)
        {
            PdfWriter wr = stp.Writer;
            // The reference is fetched once and shared by every page's field.
            PdfIndirectReference sigRef = wr.PdfIndirectReference;

            //检查旋转标志
            int firstRotation = stp.Reader.GetPageRotation(pageNums[0]);
            bool isDiffRotation = false;
            for (int i = 1; i < pageNums.Length; i++)
            {
                if (firstRotation != stp.Reader.GetPageRotation(pageNums[i]))
                {
                    isDiffRotation = true;
                    break;
                }
            }
            TGTextSharp.text.Image sealImage = this.seal.SealInfo.Picture.GetImage();

            // 为每一个签名页添加签名                                                    
            for (int index = 1; index < pageNums.Length; index++)
            {
                int page = pageNums[index];
                if (isDiffRotation)
                {
                    sap.SetVisibleSignature(area, page, null);
                    sap.SignatureGraphic = sealImage;
                    sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);
                }

                // 创建签章视图
                PdfFormField signature = SetSignatureField(wr, sigRef, sap, area, page);
                stp.AddAnnotation(signature, page);
            }

            if (isDiffRotation)
            {
                // Points the main signature back at the first page with the real field name. The
                // loop left it on the last page with no name.
                sap.SetVisibleSignature(area, pageNums[0], fieldName);
                sap.SignatureGraphic = sealImage;
                sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);
            }
        }


        /// <summary>
        /// 获取QF的数目,计划每页产生一个QF，每页可以容纳的数量
        /// </summary>
        void GetQFSealNum(int pageCount)
        {
            // At most 20 slices make up one seal, and the pages are split over as many seals as
            // needed.
            int nPLimitPerPage = 20;      // 每页的QF数目上线，如果超过，将后续的QF分配到下下页
            // pageCount / 20 is integer division, so groupBase is always a whole number.
            double groupBase = pageCount / nPLimitPerPage;
            int realGroupNum = 0;
            int nQFNumPerPage = 0;

            // Fewer than 20 pages give one seal with one slice per page; for example, 12 pages
            // give 1 seal of 12. Zero pages give qfPerSealNum 0.
            if (groupBase < 1)
            {
                realGroupNum = 1;
                nQFNumPerPage = pageCount;
            }
            else
            {
                int nRemain = pageCount % nPLimitPerPage;
                realGroupNum = (int)groupBase;
                // A remainder adds one seal and spreads the shortfall over all seals, rounding
                // half up. For example, 50 pages give 3 seals with shortfall (20-10)/3 = 3.33,
                // rounded to 3. That makes 17 slices per seal, leaving 16 for the last. 45 pages
                // give 3 seals of 15, and 40 pages give 2 seals of 20.
                if (nRemain > 0)
                {
                    realGroupNum++;
                    int nQFReduceNum = (nPLimitPerPage - nRemain) / realGroupNum;   // 最后余下的部分，平均会少/多几个QF
                    double exactReduceNum = (double)(nPLimitPerPage - nRemain) / realGroupNum;       // 最后余下的部分，会平均会少/多几个QF（计算修正）
                    if (exactReduceNum - nQFReduceNum >= 0.5) nQFReduceNum++;                 // 修正计算结果
                    nQFNumPerPage = nPLimitPerPage - nQFReduceNum;
                }
                else
                {
                    nQFNumPerPage = nPLimitPerPage;
                }
            }

            // CreateSignStamper checks these two results, and SetSignAppearanceQF loops over them.
            qfSealCount = realGroupNum;
            qfPerSealNum = nQFNumPerPage;
        }

        /// <summary>
        /// 骑缝章
        /// </summary>
        /// <param name="sap"></param>
        /// <param name="stp"></param>
        /// <param name="pageNums"></param>
        /// <param name="sealImages"></param>
        /// <returns></returns>
        private int SetSignAppearanceQF(PdfSignatureAppearance sap,
                                            PdfStamper stp,
                                            int[] pageNums,
                                            List<TGTextSharp.text.Image> sealImages)
        {
            PdfReader rd = stp.Reader;
            PdfWriter wr = stp.Writer;
            PdfIndirectReference sigRef = wr.PdfIndirectReference;

            // pageIndex starts at 1, and group 1 starts at piece 1. This is because page
            // pageNums[0] and slice 0 are drawn by CreateSignStamper as the main signature.
            int pageIndex = 1;
            int pageCount = pageNums.Length;
            Rectangle area = null;
            for (int group = 1; group <= qfSealCount; group++)
            {
                int piece = 0;
                int loopNum = qfPerSealNum;

                if (group == 1)
                {
                    // 第一张PDF，从第二页开始
                    piece = 1;
                }

                // The last seal takes whatever pages remain and gets its own slices cut for that
                // count. For example, 50 pages at 17 per seal leave 50 - 34 = 16 slices. With a
                // single seal this group is also group 1, so it starts at piece 1 and covers all
                // pages.
                if (group == qfSealCount)
                {
                    // 最后一张PDF,从倒数end1页为结束开始
                    int last = 0;
                    last = pageCount - qfPerSealNum * (group - 1);
                    sealImages = this.seal.SealInfo.Picture.GetImage(last);
                    loopNum = last;
                }

                for (; piece < loopNum; piece++)
                {
                    // 计算区域位置
                    int page = pageNums[pageIndex++];
                    // Width is divided by loopNum, this seal's slice count, so one seal's slices
                    // together span one scaled picture width. For example, with 45 pages group 1
                    // uses pageNums[1..14], group 2 uses [15..29] and group 3 uses [30..44].
                    area = GetSealArea(rd, page, loopNum);

                    //创建QF
                    sap.SetVisibleSignature(area, page, null);
                    sap.SignatureGraphic = sealImages[piece];
                    sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);

                    //创建签名
                    PdfFormField signature = SetSignatureField(wr, sigRef, sap, area, page);
                    stp.AddAnnotation(signature, page);
                }
            }
            return 0;
        }
        #endregion

        #region public "核心功能" 印章动作
        /// <summary>
        /// Returns 0 on success and 1021 when the SHA1-RSA certificate cannot be parsed. Returns
        /// 1022 when no area results, 1023 when no seal image is available and 1024 for an unusable
        /// page selection. Under SM2 the certificate is not parsed here, and x509cert stays null.
        /// </summary>
        public int CreateSignStamper(PdfSignatureAppearance sap, PdfStamper stp)
        {
            X509Certificate x509cert = null;
            if (signatureAlgorithm.CompareTo("SGD_SHA1_RSA") == 0)
            {
                // 先检查证书的合法性
                x509cert = GetSignCertX509();
                if (null == x509cert)
                    return 1021;
            }

            // The field name is kept for SetSignAppearanceMulti's restore step and for
            // GetMergeXMLString.
            fieldName = sap.FieldName;
            if (signatureAlgorithm.CompareTo("SGD_SM3_SM2") == 0)
            {
                fieldName += "_SM2";
            }

            TGTextSharp.text.Image sealImage = null;
            List<TGTextSharp.text.Image> qfSealImages = null;
            Rectangle area = null;
            int posPage = 0;
            int[] pageNums;

            switch (signType)
            {
                case 1:     // 单章
                    if (null == (sealImage = this.seal.SealInfo.Picture.GetImage()))
                        return 1023;
                    // Type 1 needs posPage to be one positive integer. A value of 0 or less
                    // returns 1024, and a range such as "1-3" makes Convert.ToInt32 throw out of
                    // this method.
                    if (!((posPage = Convert.ToInt32(this.posPage)) > 0))
                        return 1024;    //0 or minus value is not allow.
                    if (null == (area = GetSealArea()))     //出错，退出
                        return 1022;
                    sap.SetVisibleSignature(area, posPage, fieldName);
                    SetSignAppearance(sap, posPage, x509cert, area, sealImage);
                    break;
                case 2:     // 等比文档
                    if (null == (sealImage = this.seal.SealInfo.Picture.GetImage()))
                        return 1023;
                    if (null == (pageNums = GetPageNums(stp.Reader.NumberOfPages)) || pageNums.Length == 0)
                        return 1024;   //nothing is allow
                    // Type 2 signs the lowest selected page and repeats the same area on the other
                    // selected pages.
                    posPage = pageNums[0];
                    if (null == (area = GetSealArea()))     //出错，退出
                        return 1022;
                    sap.SetVisibleSignature(area, posPage, fieldName);
                    SetSignAppearance(sap, posPage, x509cert, area, sealImage);
                    SetSignAppearanceMulti(sap, stp, pageNums, area);
                    break;
                case 3:     //骑缝
                    // An empty selection gives qfSealCount 1 and qfPerSealNum 0, so the next check
                    // returns 1024.
                    if(null== (pageNums = GetPageNums(stp.Reader.NumberOfPages)))
                        return 1024;   //nothing is allow

                    // 计算盖多少个骑缝龙
                    GetQFSealNum(pageNums.Length);
                    if (this.qfSealCount <= 0 || this.qfPerSealNum <= 0)
                        return 1024;      //nothing is allow

                    // 获取每一张QF
                    if (null == (qfSealImages = this.seal.SealInfo.Picture.GetImage(this.qfPerSealNum)))
                        return 1023;
                    posPage = pageNums[0];
                    // The main area is cut for qfPerSealNum slices, and SetSignAppearance receives
                    // slice 0 for the first page.
                    if (null == (area = GetSealArea(stp.Reader, posPage, this.qfPerSealNum)))     //出错，退出
                        return 1022;
                    SetSignAppearance(sap, posPage, x509cert, area, qfSealImages[0]);
                    SetSignAppearanceQF(sap, stp, pageNums, qfSealImages);
                    //签名区域重新赋值（QF循环中不知道赋值了什么区域），然后再画（隐藏）一次骑缝章
                    sap.SetVisibleSignature(area, posPage, fieldName);
                    sap.SignatureGraphic = qfSealImages[0];
                    sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);
                    break;
                // Any other signType draws nothing, but it still gets the signature dictionary and
                // returns 0.
                default:
                    break;
            }
            
            //创建签名文本信息的‘电子签章字典信息’
            PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);
            dic.Date = new PdfDate(sap.SignDate);
            dic.Name = this.seal.SealInfo.Property.Name;
            if (sap.Reason != null)
                dic.Reason = sap.Reason;
            if (sap.Location != null)
                dic.Location = sap.Location;
            if (sap.Contact != null)
                dic.Contact = sap.Contact;
            sap.CryptoDictionary = dic;

            return 0;
        }
        #endregion



        #region 分段印章操作
        public byte[] ComputeHashSHA1(Stream stream)
        {
            // Reads 4096-byte blocks and feeds full blocks to TransformBlock. It finishes with
            // TransformFinalBlock once Position reaches Length, so an 8192-byte stream ends with
            // an empty final block. Because Length and Position are read, the stream must be
            // seekable.
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            int n;
            byte[] buff = new byte[4096];
            do
            {
                n = stream.Read(buff, 0, 4096);
                if (n == 4096)
                {
                    sha1.TransformBlock(buff, 0, n, buff, 0);
                }
                else if (stream.Length == stream.Position)
                {
                    sha1.TransformFinalBlock(buff, 0, n);
                }
                else if (n > 0)
                {
                    byte[] buff2 = new byte[n];
                    System.Buffer.BlockCopy(buff, 0, buff2, 0, n);
                    sha1.TransformBlock(buff2, 0, n, buff2, 0);

                }
            } while (n == 4096);
            return sha1.Hash;
        }

        /// <summary>
        /// Set merge signature info
        /// </summary>
        [Obsolete("该函数已经废弃，请使用 GetHashFromMergeInfo", true)]
        public void SetMergeInfo_(PdfSignatureAppearance sap, PdfStamper stp, long preMergeRange)
        {
            // Marked obsolete with error, so any call fails to compile. It copies the merge-range
            // bytes as Base64 into mergeContent for HashMergeInfo_.
            if (signatureAlgorithm.CompareTo("SGD_SHA1_RSA") != 0)
            {
                return;
            }
            
            if (preMergeRange > 0)
                this.mergeRange = preMergeRange;
            else
                this.mergeRange = stp.Reader.FileLength - 9;
            sap.MergeRangeInfo = this.mergeRange;

            try
            {
                Stream s = sap.GetMergeRangeStream();
                s.Seek(0, SeekOrigin.Begin);

                byte[] buffer = new byte[s.Length];
                int read = s.Read(buffer, 0, 2048);
                while (read < s.Length)
                {
                    buffer[read++] = Convert.ToByte(s.ReadByte());
                }

                mergeContent = Convert.ToBase64String(buffer);
                s.Close();
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
            }

            return;
        }

        public string GetHashFromMergeInfo(PdfSignatureAppearance sap, PdfStamper stp, long preMergeRange)
        {
            // The byte range is hashed only for SHA1-RSA. Any other algorithm gets an empty
            // string, and mergeRange is left untouched.
            if (signatureAlgorithm.CompareTo("SGD_SHA1_RSA") != 0)
            {
                return "";
            }

            // A positive preMergeRange is reused; otherwise the range is the reader's file length
            // minus 9. Either way the value is stored and handed to sap before the range stream is
            // requested.
            if (preMergeRange > 0)
                this.mergeRange = preMergeRange;
            else
                this.mergeRange = stp.Reader.FileLength - 9;
            sap.MergeRangeInfo = this.mergeRange;

            try
            {
                Stream s = sap.GetMergeRangeStream();
                s.Seek(0, SeekOrigin.Begin);

                // The hash is stored for SignMergeInfo and also returned. Any exception is logged,
                // returns an empty string and leaves the previous mergeHashB64 in place.
                this.mergeHashB64 = Convert.ToBase64String(this.ComputeHashSHA1(s));

                s.Close();
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return "";
            }

            return mergeHashB64;
        }

        [Obsolete("该函数已经废弃，请使用 GetHashFromMergeInfo", true)]
        public bool HashMergeInfo_()
        {
            // Also obsolete. Hashes the Base64-decoded mergeContent and returns false when the
            // content is empty or decoding fails.
            if (string.IsNullOrEmpty(mergeContent))
                return false;

            try
            {
                byte[] buffer = Convert.FromBase64String(mergeContent);

                // 获取内存流的hash
                HashAlgorithm hasher = new SHA1CryptoServiceProvider();
                hasher.TransformBlock(buffer, 0, buffer.Length, buffer, 0);
                hasher.TransformFinalBlock(buffer, 0, 0);


                this.mergeHashB64 = Convert.ToBase64String(hasher.Hash);
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return false;
            }
            return true;
        }

        public void SignMergeInfo()
        {
            // An existing mergeSignResult, whether set through the property or by LoadMergeByXML,
            // is kept, and nothing is signed.
            if (!string.IsNullOrEmpty(mergeSignResult))
            {
                return;
            }

            try
            {
                //获得mergeHash
                byte[] bsrc = Convert.FromBase64String(mergeHashB64);

                //获得签名证书
                byte[] certbyte = Convert.FromBase64String(certB64);
                System.Security.Cryptography.X509Certificates.X509Certificate2 signerCert
                    = new System.Security.Cryptography.X509Certificates.X509Certificate2(certbyte);

                // 创建数据
                System.Security.Cryptography.Pkcs.ContentInfo content = new System.Security.Cryptography.Pkcs.ContentInfo(bsrc);
                System.Security.Cryptography.Pkcs.SignedCms signedCms = new System.Security.Cryptography.Pkcs.SignedCms(content, false);

                // 获取签名证书
                System.Security.Cryptography.Pkcs.CmsSigner cmsSigner = null;
                System.Security.Cryptography.X509Certificates.X509Store store
                    = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My,
                                                                System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                // The private key comes from the current user's personal store, matched by serial
                // number against the certificate in certB64. If nothing matches, cmsSigner stays
                // null and the IncludeOption assignment throws. The error is only logged, and
                // mergeSignResult stays unset.
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 cert in store.Certificates)
                {
                    if (cert.SerialNumber == signerCert.SerialNumber)
                    {
                        cmsSigner = new System.Security.Cryptography.Pkcs.CmsSigner(cert);
                        break;
                    }
                }
                store.Close();

                //如果设置为.EndCertOnly（只有签名的人的证书），则在签名数据中
                //不包含根CA的证书，如果设置为.ExcludeRoot，则包含CA的证书和
                //用户的证书．如果设置为IncludeWholeChain，则包含CA的证书，中间
                //的证书，和用户的证书
                cmsSigner.IncludeOption
                    = System.Security.Cryptography.X509Certificates.X509IncludeOption.EndCertOnly;

                //进行签名运算
                signedCms.ComputeSignature(cmsSigner, false);

                // 将签名分割后进行编码打包
                byte[] resultSRC = signedCms.Encode();
                // The encoded CMS is kept as Base64. The false passed to ComputeSignature allows a
                // key-access prompt if one is needed.
                mergeSignResult = Convert.ToBase64String(resultSRC);
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return;
            }

        }

        public string GetMergeXMLString()
        {

            // Tag names match those LoadMergeByXML reads, so the output can be loaded back. Width
            // and height are the picture's own size, not the 0.78-scaled area. fieldName and
            // signContent stay empty until CreateSignStamper or LoadMergeByXML, and SignMergeInfo,
            // have set them.
            StringBuilder tempValue = new StringBuilder();
            tempValue.Append("<signature>");

            // 签名类型
            tempValue.Append("<signType>").Append(this.signType).Append("</signType>");

            //印章证书（Base64编码）
            tempValue.Append("<signCert>").Append(this.certB64).Append("</signCert>");

            //印章的范围位置（坐标/PDF）
            tempValue.Append("<rect>");
            tempValue.Append("<x>").Append(this.posX).Append("</x>");
            tempValue.Append("<y>").Append(this.posY).Append("</y>");
            tempValue.Append("<width>").Append(this.seal.SealInfo.Picture.Width).Append("</width>");
            tempValue.Append("<height>").Append(this.seal.SealInfo.Picture.Height).Append("</height>");
            tempValue.Append("</rect>");

            //固定前缀
            tempValue.Append("<pageNo>").Append(this.posPage).Append("</pageNo>");

            //印章的字段名
            tempValue.Append("<fieldName>").Append(this.fieldName).Append("</fieldName>");

            //印章签章时间
            tempValue.Append("<dateTime>").Append(this.signDate).Append("</dateTime>");

            //签名相关信息
            tempValue.Append("<signId>").Append(this.sid).Append("</signId>");

            //merge range
            tempValue.Append("<mergeRange>").Append(this.mergeRange).Append("</mergeRange>");

            //印章图片内容（Base64编码，PNG）
            tempValue.Append("<imageContent>").Append(this.seal.SealInfo.Picture.Data).Append("</imageContent>");

            //水印图片（Base64编码，PNG）
            if(this.seal.SealInfo.Picture.WaterMark!=null && !string.IsNullOrEmpty(this.seal.SealInfo.Picture.WaterMark.GetWaterMarkInfo()))
                tempValue.Append("<waterMark>").Append(this.seal.SealInfo.Picture.WaterMark.GetWaterMarkInfo()).Append("</waterMark>");

            //签名值（Base64编码）
            tempValue.Append("<signContent>").Append(this.mergeSignResult).Append("</signContent>");

            // 是否企业签
            tempValue.Append("<isCloud>").Append(this.isCloud).Append("</isCloud>");

            tempValue.Append("</signature>");

            return tempValue.ToString();

        }

        public int LoadMergeByXML(XmlElement merge)
        {
            // Each element is optional, and a missing one leaves its field unchanged. A missing
            // rect element makes the x lookup throw, so 9 is returned with signCert already
            // applied. Non-numeric values, or a mergeRange outside the int range, also return 9.
            try
            {
                string info = null;

                // 印章编码（Base64编码）
                info = XmlUtil.GetElementText(merge, "signCert");
                if (!string.IsNullOrEmpty(info)) this.certB64 = info;

                //印章的范围位置（坐标/PDF）
                XmlElement rect = XmlUtil.GetElement(merge, "rect");

                //印章位置X
                info = XmlUtil.GetElementText(rect, "x");
                if (!string.IsNullOrEmpty(info)) this.posX = Convert.ToSingle(info);

                //印章位置Y
                info = XmlUtil.GetElementText(rect, "y");
                if (!string.IsNullOrEmpty(info)) this.posY = Convert.ToSingle(info);

                //印章位置宽度
                info = XmlUtil.GetElementText(rect, "width");
                if (!string.IsNullOrEmpty(info)) this.seal.SealInfo.Picture.Width = Convert.ToSingle(info);

                //印章位置高度
                info = XmlUtil.GetElementText(rect, "height");
                if (!string.IsNullOrEmpty(info)) this.seal.SealInfo.Picture.Height = Convert.ToSingle(info);

                //固定前缀
                info = XmlUtil.GetElementText(merge, "pageNo");
                if (!string.IsNullOrEmpty(info)) this.posPage = info;

                //印章的字段名
                info = XmlUtil.GetElementText(merge, "fieldName");
                if (!string.IsNullOrEmpty(info)) this.fieldName = info;

                //印章签章时间
                info = XmlUtil.GetElementText(merge, "dateTime");
                if (!string.IsNullOrEmpty(info)) this.signDate = info;

                //签名相关信息
                info = XmlUtil.GetElementText(merge, "signId");
                if (!string.IsNullOrEmpty(info)) this.sid = info;

                //merge range
                info = XmlUtil.GetElementText(merge, "mergeRange");
                if (!string.IsNullOrEmpty(info)) this.mergeRange = Convert.ToInt32(info);

                //印章图片内容（Base64编码，PNG）
                info = XmlUtil.GetElementText(merge, "imageContent");
                if (!string.IsNullOrEmpty(info)) this.seal.SealInfo.Picture.Data = info;

                //水印图片（Base64编码，PNG）
                XmlElement xmlWaterMark = XmlUtil.GetElement(merge, "waterMark");
                if (null != xmlWaterMark)
                {
                    // A watermark object is created on demand before the XML is loaded into it.
                    if (null == this.seal.SealInfo.Picture.WaterMark) this.seal.SealInfo.Picture.WaterMark = new SES_WaterMark();
                    this.seal.SealInfo.Picture.WaterMark.LoadByXML(xmlWaterMark);
                }

                //签名值（Base64编码）
                info = XmlUtil.GetElementText(merge, "signContent");
                if (!string.IsNullOrEmpty(info)) this.mergeSignResult = info;

                // 签名类型
                info = XmlUtil.GetElementText(merge, "signType");
                if (!string.IsNullOrEmpty(info)) this.signType = Convert.ToInt32(info);
                // 是否企业签
                info = XmlUtil.GetElementText(merge, "isCloud");
                if (!string.IsNullOrEmpty(info)) this.isCloud = Convert.ToInt32(info);

                // Reached only on success. After this, GetHashFromMergeInfo treats the instance as
                // SHA1-RSA and hashes.
                this.signatureAlgorithm = "SGD_SHA1_RSA";
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return 9;
            }

            return 0;
        }

        #endregion
    }
}
