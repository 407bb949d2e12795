/*
 * Signs PDFs with a signature value computed outside this class, and offers related PDF utilities
 * built on the TGTextSharp PDF library. The signing path keeps its state in instance fields and
 * needs this call order. SetReader or SetReaderByte opens the source into m_reader, and
 * SetSignatureInfo loads the settings into m_signInfo. CreateSignStamper then builds a stamper
 * that writes to a temporary file and reserves the signature slot, GetFileContent or
 * GetFileContentHash hand out the bytes to be signed, and AddSignData writes the returned PKCS#7.
 * SetOutputToPdf or GetOutputB64 copy the result out before iTextRelease deletes the temporary
 * file. Signatures that yield a merge hash collect in m_mergeSignInfo, which GetMergeInfo and
 * mergePdf replay, while the other public methods each open their own reader with the shared
 * m_pdfPassword to list, check, delete or count signature fields, add QR codes, fingerprints,
 * watermarks, images or comments, or convert Word, image and TIFF files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml;
using System.IO;

using TGTextSharp.text;
using TGTextSharp.text.pdf;
using TGTextSharp.text.pdf.security;
using LanvaNia.tgtext.sign;

using ThoughtWorks.QRCode.Codec;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using MSWORD = Microsoft.Office.Interop.Word;

using LanvaNia.tgtext.util;
using LanvaNia.tgtext.seal;
using TGTextSharp.text.pdf.parser;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.X509;

using Font = System.Drawing.Font;
using Rectangle = TGTextSharp.text.Rectangle;
using Image = TGTextSharp.text.Image;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace LanvaNia
{
    /**
     * 平台对pdf操作的实现
     */
    [ComSourceInterfaces(typeof(PDFSignEvent))]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("E45BAECC-EED2-4c2f-89AF-ED25409424EE")]
    public class PDFSignImpl : PDFSignInterface
    {
 #region private variable
        /// <summary>
        /// Number of bytes reserved for a signature value. Each PreClose here reserves
        /// SIGN_RANGE_SIZE * 2 + 2 characters for /Contents, because the value is written as hex,
        /// two digits per byte, between '&lt;' and '&gt;': 4000 bytes give 8000 digits plus 2
        /// delimiters, so 8002. AddSignData pads every signature to exactly this many bytes, so a
        /// PKCS#7 larger than 4000 bytes cannot be placed.
        /// </summary>
        private static int SIGN_RANGE_SIZE = (4000);
  		/// <summary>
  		/// The progress counters are static, so every instance in the process shares them.
  		/// GetAllSignature, GetAllSignatureField, IsQRCode and GetSignImage write them while they
  		/// walk the form fields, and GetSignatureProgress reads them.
  		/// </summary>
  		private static int m_totalProgress = 0;
        private static int m_currentProgress = 0;
        /// <summary>
        /// Static counter that getCreateSignatureTmpFile bumps on each call, so names handed out in
        /// the same tick still differ.
        /// </summary>
        private static int m_tmpFileCount = 0;
        /// <summary>
        /// Static project flag set by SetProjectFlag. SetSignatureInfo passes it to each new
        /// Signature before loading its XML, so a change only affects settings loaded afterwards.
        /// </summary>
        private static int m_ProjectFlag = 0;

        /// <summary>
        /// The PDF that the signing and merging path works on. SetReader, SetReaderByte and
        /// MakeOutputB64AndLoad2Reader replace it; CreateSignStamper and mergePdf read from it.
        /// </summary>
        private PdfReader m_reader = null;
        /// <summary>
        /// The current signature settings. SetSignatureInfo and each round of mergePdf replace
        /// them, and GetFileContentHashEx creates an empty one when none exists so that it can use
        /// its hashing.
        /// </summary>
        private Signature m_signInfo = null;
        /// <summary>
        /// Appearance of the most recent stamper. After PreClose it supplies the byte range for
        /// GetFileContent and GetFileContentHash, and AddSignData closes it with the signature.
        /// </summary>
        private PdfSignatureAppearance m_signatureAppearance = null;
        /// <summary>
        /// Always a FileStream over a temporary file made by CreateBufferedStream.
        /// StreamOutputRelease depends on that cast to find and delete the file.
        /// </summary>
        private Stream m_streamOutput = null;

        /// <summary>
        /// Signatures that produced a non-empty merge hash in AddSignData, in signing order.
        /// GetMergeInfo serialises them; the delete methods drop the entry whose FieldName matches
        /// the removed field.
        /// </summary>
        private List<Signature> m_mergeSignInfo = new List<Signature>();
        /// <summary>
        /// Stamper from CreateSignStamper or the latest mergePdf round. It writes into
        /// m_streamOutput, so it must be closed before that stream is released.
        /// </summary>
        private PdfStamper m_stamp = null;
        /// <summary>
        /// Password bytes passed to every PdfReader this class opens, including the read-only
        /// queries on other paths. Null opens files without a password. Only SetReader, when given
        /// a non-empty password, and SetPdfPassword, when its check passes, change it.
        /// </summary>
        private byte[] m_pdfPassword = null;
        /// <summary>
        /// Document and writer kept open across ConvertPicToPdfEx calls so that images added in
        /// separate calls land in one PDF; ConvertDocClose ends both.
        /// </summary>
        private Document m_Doc = null;
        private PdfWriter m_PdfWriter = null;
 #endregion

        //  图片转换需要 TGImageTools.dll 
        [DllImport("TGImageTools.dll", EntryPoint = "TGImageTrans", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int TGImageTrans(String imgFile, Int32 lTransFlag);

        /// <summary>
        /// Closes the signed-output stream and deletes its temporary file. The field is cleared
        /// afterwards, so a second call does nothing.
        /// </summary>
        private void StreamOutputRelease()
        {
            if (null != m_streamOutput)
            {
                // The path has to be read before Close, since a closed stream cannot be asked for
                // it and File.Delete needs it.
                String filePath = ((FileStream)m_streamOutput).Name;
                m_streamOutput.Close();
                m_streamOutput.Dispose();
                // Deleting the file discards the signed output. Anything that needs the result
                // must copy it out first through SetOutputToPdf, GetOutputB64 or
                // MakeOutputB64AndLoad2Reader.
                File.Delete(filePath);
                m_streamOutput = null;
                
            }
        }
        /// <summary>
        /// Releases everything the signing path holds: the temporary output first, then the reader,
        /// then the stamper. Each field is nulled, so the method can run repeatedly, from Dispose,
        /// SetReader, SetOutputToPdf or the finalizer.
        /// </summary>
        private void iTextRelease()
        {
            StreamOutputRelease();

            if (null != m_reader)
            {
                m_reader.Close();
                m_reader.Dispose();
                m_reader = null;
            }

            if (m_stamp != null)
            {
                m_stamp.Close();
                m_stamp.Dispose();
                m_stamp = null;
            }
            GC.Collect();
        }
        /// <summary>
        /// The finalizer runs the same release, so the temporary output file is deleted even when
        /// Dispose is never called.
        /// </summary>
        ~PDFSignImpl()
        {
            iTextRelease();
        }

        #region PDF 签章处理

        /**
         * 释放iText占用资源
         */
        public void Dispose()
        {
            // Frees the reader, the stamper and the temporary output. Any signed output not yet
            // copied out is lost.
            iTextRelease();
        }

        /**
         * 设置待签章的pdf文件，并创建PdfReader
         * @srcFilePath 待签章的pdf文件路径
         * @return 0：成功； 非0：失败
         */
        public int SetReader(String srcFile, String srcPwd)
        {
            // Return codes: 1001 for an empty path, 1003 for an encrypted file opened without a
            // password, 1002 when opening throws, 0 on success. Earlier readers, stampers and
            // temporary output are released first, so SetReader starts a fresh signing run.
            try
            {
                iTextRelease();
                if (String.IsNullOrEmpty(srcFile)) return 1001;
                // An empty srcPwd leaves m_pdfPassword as it was, so a password set earlier with
                // SetPdfPassword or a previous SetReader is still used for this file.
                if (!String.IsNullOrEmpty(srcPwd))
                {
                    m_pdfPassword = Encoding.UTF8.GetBytes(srcPwd);
                }
                // The same password bytes stay in m_pdfPassword, so every later per-file method of
                // this instance opens its files with them.
                m_reader = new PdfReader(srcFile, m_pdfPassword);

                //  密码为空、加密的pdf无操作权
                if (m_reader.IsEncrypted() && (null == m_pdfPassword || 0 == m_pdfPassword.Length))
                {
                    m_reader.Dispose();
                    return 1003;
                }

            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return 1002;
            }
            return 0;
        }

        /// <summary>
        /// Loads the document from Base64 text instead of a path, using the stored password.
        /// mergePdf relies on this to carry each round's output into the next. Returns 1001 for
        /// null or empty input and 1002 when decoding or parsing throws.
        /// </summary>
        public int SetReaderByte(string srcByteB64)
        {
            try
            {
                // Unlike SetReader, this method leaves the stamper and the temporary output alone.
                // Only the reader is replaced.
                if (srcByteB64 == null || srcByteB64.Equals("")) return 1001;
                if (null != m_reader)
                {
                    m_reader.Close();
                    m_reader.Dispose();
                    m_reader = null;
                }
                // Invalid Base64 makes Convert.FromBase64String throw, which lands in the 1002
                // path.
                m_reader = new PdfReader(Convert.FromBase64String(srcByteB64), m_pdfPassword);
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return 1002;
            }
            return 0;
        }

        /**
         * 设置签章信息
         * @xmlInfo 签章信息
         *
         *  <Signature >
         *     <basicInfo>
         *         <signDate></signDate>     必填
         *         <reason></reason>        
         *         <location></location>
         *         <bTimestamp></bTimestamp>
         *    </basicInfo>
         *     <verifyInfo>
         *         <fieldName></fieldName>    必填
         *         <certB64></certB64>       必填
         *         <bIsSM2>True、False</bIsSM2>
         *         <bIsSM23>True、False</bIsSM23>
         *     </verifyInfo>
         *     <visibleFlag>
         *        <bVisibleFlag>True、False</bVisibleFlag>
         *        <posPage></posPage>
         *        <PosX></PosX>
         *        <PosY></PosY>
         *        <Width></Width>
         *        <Height></Height>
         *     </visibleFlag>
         *      <watermark>
         *        <watermark>True、False</watermark>
         *        <watermarkData></watermarkData>
         *     </watermark>
         *     <forbidden></forbidden>
         *     <hashInfo>
         *         <hashAlgorithmID></hashAlgorithmID>   必填
         *         <HashB64></HashB64>                  必填
         *     </hashInfo >
         */
        public int SetSignatureInfo(String xmlInfo)
        {
            // Returns 1009 both for empty XML and when Signature.LoadByXML reports a positive
            // error, and 0 otherwise. A failed load still replaces m_signInfo with the partly
            // loaded object.
            if(xmlInfo == null || xmlInfo.Equals(""))return 1009;
            m_signInfo = new Signature();
            // The project flag has to be applied before LoadByXML, so that loading can depend on
            // it.
            m_signInfo.SetProjectFlag(m_ProjectFlag);
            if (m_signInfo.LoadByXML(xmlInfo) > 0) return 1009;
            return 0;
        }

        /**
        * 新建缓存文件流
        */
        private Stream CreateBufferedStream(){

            // FileShare.Delete allows the file to be deleted while this handle is open.
            // FileMode.Create truncates any file that happens to have the same name.
            FileStream fileStream = new FileStream(getCreateSignatureTmpFile(), FileMode.Create, FileAccess.ReadWrite, FileShare.Delete);
            return fileStream;
        }

        /**
         * 创建签章盖章所需的参数
         * @return 0：成功， 非0：失败
         */
        public int CreateSignStamper() {
            // Returns 1010 when SetSignatureInfo has not run. Otherwise it releases any earlier
            // stamper and output, opens a new temporary output, creates a signing stamper over
            // m_reader, lets m_signInfo configure the appearance, and reserves the /Contents slot
            // with PreClose. Any failure yields 1020 with m_stamp cleared.
            if (null == m_signInfo) return 1010;

            tgLog.logWrite("-----------------------------------CreateSignStamper 1");
            try {
                // Closing the old stamper first flushes whatever it still has pending into the old
                // output stream, which StreamOutputRelease then deletes.
                if (m_stamp != null)
                {
                    m_stamp.Close();
                    m_stamp.Dispose();
                }
                GC.Collect();

                StreamOutputRelease();
                // Each run gets a new temporary file, so output from an earlier run never mixes
                // with this one.
                m_streamOutput = CreateBufferedStream();
                              
                // Append mode keeps the original bytes and adds an incremental update, so earlier
                // signatures stay valid. It is used unless the reader had to rebuild the
                // cross-reference table, in which case the whole document is written out again.
                bool append = (!m_reader.IsRebuilt() );
                // getCreateSignatureTmpFile runs a second time here and gives the stamper a
                // working-file name different from the output file.
                m_stamp = PdfStamper.CreateSignature(m_reader, m_streamOutput, '\0', getCreateSignatureTmpFile(), append);

                m_signatureAppearance = m_stamp.SignatureAppearance;
                // m_signInfo fills in the field name, position, appearance and signature
                // dictionary. Throwing on a non-zero result routes every failure through the
                // single 1020 exit.
                if (0 != m_signInfo.CreateSignStamper(m_signatureAppearance, m_stamp))
                        throw new Exception("CreateSignStamper failed!");

                // set signature area size
                Dictionary<PdfName, int> sizeDic = new Dictionary<PdfName, int>();
                // Reserves 8002 characters for /Contents, which is 4000 signature bytes as hex
                // plus the two delimiters. The byte range that GetFileContent exposes is
                // everything outside this hole.
                sizeDic.Add(PdfName.CONTENTS, (SIGN_RANGE_SIZE * 2 + 2));
                // PreClose runs with Acro6Layers turned off, and the flag is set back to true
                // afterwards, so the later Close sees the layered setting again.
                m_signatureAppearance.Acro6Layers = false;
                m_signatureAppearance.PreClose(sizeDic);
                m_signatureAppearance.Acro6Layers = true;
           }
            catch (Exception e) {
                // The stamper reference is dropped on failure, so a later AddSignData or
                // GetFileContent does not use a half-built stamper.
                m_stamp = null;
                tgLog.logWrite(e.Message);
                return 1020;
            }
            return 0;
        }

        /**
         * 获取带签章信息的pdf content
         * @return 编码后的byte数据
         */
        public string GetFileContent()
        {
            // Returns, as Base64, the exact bytes that the external signer must sign: the whole
            // pending output except the reserved /Contents hole. It needs CreateSignStamper to
            // have run and returns "" when there is no appearance or when reading fails.
            tgLog.logWrite("-----------------------------------GetFileContent 1");
            // Before CreateSignStamper, or after a failed one, no appearance exists and the result
            // is an empty string.
            if (null == m_signatureAppearance) return ""; 

            string fileContent = "";
            try
            {
                // The range stream concatenates the byte ranges computed by PreClose. Its Length
                // is the number of bytes covered by the signature.
                Stream rangeStream = m_signatureAppearance.GetRangeStream();

                // 写数据流过程会改变流位置
                rangeStream.Seek(0, SeekOrigin.Begin);
                // The whole range is buffered in memory, so large documents need a matching amount
                // of RAM.
                byte[] b = new byte[rangeStream.Length];

                // The first Read pulls up to 2048 bytes, and the loop then fills the rest one byte
                // at a time, continuing from however many the first Read returned. For a 1500-byte
                // range the first Read returns 1500 and the loop never runs.
                int readed = rangeStream.Read(b, 0, 2048);
                while (readed < rangeStream.Length)
                {
                    b[readed++] = Convert.ToByte(rangeStream.ReadByte());
                }

                // The Base64 text is what the caller passes to the external signer. The signature
                // that comes back goes to AddSignData.
                fileContent = Convert.ToBase64String(b);
                rangeStream.Close();
 
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return "";
            }
            return fileContent;
        }

        /**
         * 获取带签章信息的pdf content
         * @return 编码后的byte数据
         */
        public string GetFileContentEx(System.String filePath, int xrefId)
        {
            // Same output as GetFileContent, but for a signature already in a file, located by the
            // object number of its field. It rebuilds the signed byte range from that signature's
            // /ByteRange, so the caller can recheck or re-sign exactly what was covered.
            tgLog.logWrite("-----------------------------------GetFileContent 1");
            string fileContent = "";
            PdfReader pdfReader = null;
            FileStream fs = null;
            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm)
                    return "";
                AcroFields af = pdfReader.AcroFields;

                String signName = null;

                // 通过编号获取签章名称
                signName = GetSignName(pdfReader, xrefId);
                // An unknown object number, or one whose field is not a signature, ends the method
                // with an empty string.
                if (String.IsNullOrEmpty(signName)) return "";

                PdfDictionary v = af.GetSignatureDictionary(signName);
                PdfArray ba = v.GetAsArray(PdfName.BYTERANGE);
                // /ByteRange holds offset and length pairs. For example [0 1000 9002 500] means
                // bytes 0 to 999 and 9002 to 9501, which skips the 8002-character /Contents slot
                // between them.
                long[] gaps = ba.AsLongArray();

                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                TGTextSharp.text.io.RandomAccessSourceFactory rasf = new TGTextSharp.text.io.RandomAccessSourceFactory();
                // The ranged source joins those pairs into one continuous stream over the opened
                // file, without copying the file first.
                TGTextSharp.text.io.IRandomAccessSource rg = rasf.CreateRanged(rasf.CreateSource(fs), gaps);
                Stream rangeStream = new TGTextSharp.text.io.RASInputStream(rg);

                // 写数据流过程会改变流位置
                rangeStream.Seek(0, SeekOrigin.Begin);
                byte[] b = new byte[rangeStream.Length];

                // Same read pattern as GetFileContent: one block of up to 2048 bytes, then single
                // bytes until the range length is reached.
                int readed = rangeStream.Read(b, 0, 2048);
                while (readed < rangeStream.Length)
                {
                    b[readed++] = Convert.ToByte(rangeStream.ReadByte());
                }

                fileContent = Convert.ToBase64String(b);
                rangeStream.Close();
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return "";
            }
            finally
            {
                if (null != pdfReader) pdfReader.Close();
                if (null != fs) fs.Close();
            }
            return fileContent;
         }

        /**
          * 将外部签章完成的数据写入pdf流
          * @return 0：成功， 非0：失败
          */
        public int AddSignData(String signResultB64, String hashB64)
        {
            // Public entry for a normal signing run. The false flag makes the signature also get
            // recorded for later merging.
            return AddSignData(signResultB64, hashB64, false);
        }

        /// <summary>
        /// Writes a finished PKCS#7 into the slot reserved by PreClose and completes the output.
        /// The signature bytes are copied into a zero-filled buffer of SIGN_RANGE_SIZE bytes, so a
        /// 3000-byte signature is written as 3000 bytes followed by 1000 zero bytes, which is 8000
        /// hex digits and exactly fills the slot. A signature longer than 4000 bytes makes
        /// Array.Copy throw, and the method returns 1030.
        /// </summary>
        private int AddSignData(String signResultB64, String hashB64, bool mergePDF)
        {
            try
            {
                byte[] sigPkcs7 = Convert.FromBase64String(signResultB64);
                byte[] contents = new byte[SIGN_RANGE_SIZE];
                System.Array.Copy(sigPkcs7, 0, contents, 0, sigPkcs7.Length);
                PdfString contentsPdfString = new PdfString(contents);
                // Hex writing is required because the reserved slot was sized for hex digits.
                // Written as a literal string, the value would not match the reserved length.
                contentsPdfString = contentsPdfString.SetHexWriting(true);

                PdfDictionary secondCv = new PdfDictionary();
                secondCv.Put(PdfName.CONTENTS, contentsPdfString);
                // During mergePdf the flag is true, so replayed signatures do not add themselves
                // to m_mergeSignInfo a second time.
                if (!mergePDF)
                {
                    m_signInfo.SignResult = signResultB64;
                    m_signInfo.HashB64 = hashB64;

                    string mergeHashB64;
                    // The first recorded signature's MergeRange is passed to every later
                    // signature, so all of them compute their merge hash over the same range. With
                    // nothing recorded yet, 0 is passed.
                    if (m_mergeSignInfo.Count > 0)
                        mergeHashB64 = m_signInfo.GetHashFromMergeInfo(m_signatureAppearance, m_stamp, m_mergeSignInfo[0].MergeRange);
                    else
                        mergeHashB64 = m_signInfo.GetHashFromMergeInfo(m_signatureAppearance, m_stamp, 0);
                    // Only a signature that produced a merge hash is kept for GetMergeInfo.
                    if (mergeHashB64.Length > 0) m_mergeSignInfo.Add(m_signInfo);
                }

                // Close writes /Contents into the hole and finishes m_streamOutput. After this the
                // stamper cannot take another signature, and a new CreateSignStamper is needed for
                // the next one.
                m_signatureAppearance.Close(secondCv);
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return 1030;
            }
            finally
            {
                // The reader is disposed whether or not the signature was written. Signing again
                // therefore needs a new reader, for example from MakeOutputB64AndLoad2Reader.
                if (null != m_reader) m_reader.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// Reopens the just-signed output as m_reader, so the next CreateSignStamper appends to the
        /// signed file. Returns false and logs when there is no output or reading fails.
        /// </summary>
        public bool MakeOutputB64AndLoad2Reader()
        {
            try{
            // The output is read in a single Read call of its full length, which covers outputs up
            // to int.MaxValue bytes.
            byte[] b = new byte[m_streamOutput.Length];
            m_streamOutput.Seek(0, SeekOrigin.Begin);
            m_streamOutput.Read(b, 0, (int)m_streamOutput.Length);

            if (null != m_reader)
            {
                m_reader.Close();
                m_reader.Dispose();
                m_reader = null;
            }
            // The new reader parses a byte copy, so it does not depend on the temporary file that
            // StreamOutputRelease later deletes.
            m_reader = new PdfReader(b, m_pdfPassword);

            return true;
           
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return false;
            }

        }


        /**
        * 获取pdf 签章文档编码
        * 建议使用新接口函数 FlushPdfFile
        * 
         * @return 编码后的byte数据
         */
        [Obsolete("请使用新函数 FlushPdfFile")]
        public string GetOutputB64()
        {
            // Returns the whole signed output as Base64. It returns "" when no output exists or
            // reading throws, and it leaves the stream and its temporary file in place.
            if (null == m_streamOutput) return "";

            string resultB64 = "";
            try 
            {
                // Same full read as MakeOutputB64AndLoad2Reader, with the stream position moved
                // back to 0 first.
                byte[] b = new byte[m_streamOutput.Length];
                m_streamOutput.Seek(0, SeekOrigin.Begin);
                m_streamOutput.Read(b, 0, (int)m_streamOutput.Length);

                resultB64 = Convert.ToBase64String(b);      
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return "";
            }
            return resultB64;
        }
        /// <summary>
        ///保存文件到指定路径
        /// </summary>
        /// <param name="pdfpath">要另存为的文件路径</param>
        /// <returns></returns>
        public int SetOutputToPdf(string pdfpath)
        {
            // Copies the signed output to pdfpath and then releases all signing state, which
            // deletes the temporary file. Returns -1 when there is no output or the copy fails,
            // and 0 on success.
            if (null == m_streamOutput) return -1;

            try 
            {
                FileStream fs = new FileStream(pdfpath, FileMode.Create);

                // Chunks are 4096 * 128 = 524288 bytes, so a 1 MB output takes two full reads and
                // a final read that returns 0.
                int BufferSize = 4096 * 128;

                byte[] bBuffer = new byte[BufferSize];
                BufferedStream bs = new BufferedStream(fs);
                m_streamOutput.Seek(0, SeekOrigin.Begin);
                int readBytes = m_streamOutput.Read(bBuffer, 0, BufferSize); // 把streamOutput的数据放到bBuffer中
                while (readBytes > 0)
                {
                    bs.Write(bBuffer, 0, readBytes);
                    readBytes = m_streamOutput.Read(bBuffer, 0, BufferSize);
                }

                bs.Flush();
                bs.Close();
                fs.Close();

                // The release happens only after a successful copy. On failure the temporary
                // output stays, so the call can be retried.
                iTextRelease();
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex.Message);
                return -1;
            }
            return 0;
        }

        /**
         * 获取签章时间
         * @return 时间格式字符串
         */
        public string GetSignDate()
        {
            // Returns "" before SetSignatureInfo has run.
            if(null != m_signInfo) return m_signInfo.SignDate;
            return "";
        }

        /// <summary>
        /// Searches every page for keyword and joins each page's non-empty location text with '|'.
        /// Returns "" for empty arguments or on any failure; pages without a match add nothing.
        /// </summary>
        public string SearchKeyword(string fileName, string keyword)
        {
            if (String.IsNullOrEmpty(fileName) || String.IsNullOrEmpty(keyword)) return "";

            PdfReader pdfReader = null;
            StringBuilder retStr = new StringBuilder();

            try
            {
                pdfReader = new PdfReader(fileName, m_pdfPassword);

                PdfReaderContentParser parser = new PdfReaderContentParser(pdfReader);

                LocationTextExtractionStrategy strategy = null;
                string keywordLocation = null;

                // Page numbers run from 1 to NumberOfPages inclusive, matching how PdfReader
                // counts pages.
                for (int page = 1; page <= pdfReader.NumberOfPages; page++)
                {
                    // A new strategy per page keeps text from one page out of the next page's
                    // search.
                    strategy = new LocationTextExtractionStrategy();
                    parser.ProcessContent(page, strategy);

                    keywordLocation = strategy.GetKeywordLocation(page, keyword);
                    if (String.IsNullOrEmpty(keywordLocation))
                    {
                        continue;
                    }
                    // The separator goes in only between results, so two hits give "loc1|loc2" and
                    // a single hit carries no separator.
                    if (retStr.Length > 0) retStr.Append("|");
                    retStr.Append(keywordLocation);
                }
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return "";
            }
            finally
            {
                if (null != pdfReader) pdfReader.Close();
            }
            return retStr.ToString();
        }

        /// <summary>
        /// True only when str is exactly one character in the CJK ideograph range U+4E00 to U+9FA5.
        /// Longer strings never match because of the ^ and $ anchors.
        /// </summary>
        private bool IsChinese(String str)
        {
            // The regex is rebuilt on every call. GenerateImage calls this once per character,
            // twice when sizing.
            Regex regex = new Regex("^[\u4E00-\u9FA5]$");
            return regex.IsMatch(str);
        }

        /// <summary>
        /// Counts CJK ideographs as two units and every other character as one, so "ab中" gives 4.
        /// GenerateImage uses the units to share out the measured text width.
        /// </summary>
        private int GetTextSize(String textContent)
        {
            int size = 0;
            for (int i = 0; i < textContent.Length; i++)
            {
                string text = textContent.Substring(i, 1);
                if (IsChinese(text))
                {
                    size += 2;
                }
                else
                {
                    size++;
                }
            }
            return size;
        }

        /// <summary>
        /// Renders text as a PNG with a transparent background and returns it as Base64. With
        /// imgWidth 0 the text stays on its own lines; otherwise line breaks are inserted so that
        /// no line exceeds imgWidth. Returns "" for empty text or on a drawing error.
        /// </summary>
        public string GenerateImage(String textContent, int fontType, float fontSize, String color, float imgWidth, float imgHeight)
        {
            string base64Content = "";
            if (String.IsNullOrEmpty(textContent)) return "";

            // The colour is "r,g,b" with exactly three parts; anything else leaves black.
            // "255,0,0" gives red, while "255,0" or "1,2,3,4" stay black.
            int[] rgbInt = new int[3] { 0, 0, 0 };
            if (!String.IsNullOrEmpty(color))
            {
                String[] rgbStrs = color.Split(',');
                if (rgbStrs.Length > 2 && rgbStrs.Length <= 3)
                {
                    rgbInt[0] = Convert.ToInt32(rgbStrs[0]);
                    rgbInt[1] = Convert.ToInt32(rgbStrs[1]);
                    rgbInt[2] = Convert.ToInt32(rgbStrs[2]);
                }
            }

            Font newFont;
            // fontType 0 and 1 select two specific fonts, and any other value falls back to a
            // third.
            switch (fontType)
            {
                case 0:
                    newFont = new Font("仿宋", fontSize, FontStyle.Regular);
                    break;
                case 1:
                    newFont = new Font("黑体", fontSize, FontStyle.Regular);
                    break;
                default:
                    newFont = new Font("宋体", fontSize, FontStyle.Regular);
                    break;
            }

            SizeF textBox = new SizeF();
            int charIndex = 0;
            int w = 0;
            int lineCount = 1;
            // Wrapping works from an average width per unit. The full text is measured once,
            // divided by GetTextSize, and characters are then charged one or two of these units.
            if (imgWidth != 0)
            {
                // 获取 真实image的width 和 height
                Bitmap img = new Bitmap(100, 100, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                Graphics g = Graphics.FromImage(img);
                textBox = g.MeasureString(textContent, newFont);
                int textSize = GetTextSize(textContent);
                // For example, a measured width of 120 for "ab中" (4 units) gives 30 per unit, so
                // 'a' and 'b' count 30 each and '中' counts 60. Integer flooring can make the
                // estimate a little narrower than the real text.
                int oneTextWidth = (int)Math.Floor((textBox.Width / textSize));
                g.Dispose();
                img.Dispose();

                string srcText = textContent;
                for (int i = 0; i < srcText.Length; i++)
                {
                    string a = srcText.Substring(i, 1);
                    if (IsChinese(a))
                    {
                        w = w + (oneTextWidth * 2);
                    }
                    else
                    {
                        w = w + oneTextWidth;
                    }
                    // A newline goes in before the character that pushed w to imgWidth or beyond.
                    // With imgWidth 50 and 30 per unit, "ab中" becomes "a\nb\n中" with lineCount 3.
                    // The check on the previous character stops a second newline when one
                    // character alone is wider than the image.
                    if (w >= imgWidth && charIndex > 0 && textContent[charIndex - 1] != '\n')
                    {
                        textContent = textContent.Insert(charIndex, "\n");
                        w = 0;
                        lineCount++;
                        // Decrementing i makes the same source character be charged again on the
                        // new line with w reset to 0. charIndex still advances past the inserted
                        // newline, because charIndex indexes the growing textContent while i
                        // indexes the untouched srcText.
                        i--;
                    }
                    charIndex++;
                }
            }

            Bitmap imgText = null;
            if (imgWidth == 0)
            {
                // Without a width the bitmap is sized from the character count alone: 4 characters
                // at font size 12 give ceil(4 * 27) = 108 by 4 * 12 = 48 pixels.
                imgText = new Bitmap((int)Math.Ceiling((textContent.Length * (fontSize + 15))), textContent.Length * (int)fontSize, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            }
            else
            {
                float height = textBox.Height * lineCount + 1;
                height = height < 55 ? 55 : height;
                // The width is the measured single-line width when it already fits, otherwise
                // imgWidth. A wrapped image is therefore always exactly imgWidth wide.
                if (textBox.Width < imgWidth)
                {
                    imgText = new Bitmap((int)Math.Ceiling(textBox.Width), (int)Math.Ceiling(height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                }
                else
                {
                    imgText = new Bitmap((int)Math.Ceiling(imgWidth), (int)Math.Ceiling(height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                }
            }
            Graphics gText = Graphics.FromImage(imgText);
            try
            {
                //明确数值改变颜色
                gText.Clear(Color.White);

                // Both gradient colours are the same, so the brush paints one solid colour.
                LinearGradientBrush sBrush = new LinearGradientBrush(new System.Drawing.Rectangle(0, 0, imgText.Width, imgText.Height), Color.FromArgb(rgbInt[0], rgbInt[1], rgbInt[2]), Color.FromArgb(rgbInt[0], rgbInt[1], rgbInt[2]), 1.2f, true);

                gText.SmoothingMode = SmoothingMode.AntiAlias;
                gText.CompositingQuality = CompositingQuality.HighQuality;
                gText.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                gText.DrawString(textContent, newFont, sBrush, 0, 0);

                // The white background from Clear becomes transparent, and so does any drawn pixel
                // that is pure white.
                imgText.MakeTransparent(Color.White);

                using (MemoryStream ms = new MemoryStream())
                {
                    imgText.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    Byte[] bytes = ms.ToArray();
                    base64Content = Convert.ToBase64String(bytes);
                }
                gText.Dispose();
                imgText.Dispose();

            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return "";
            }
            return base64Content;
        }

        #endregion

        #region PDF文档读取相关

        /*
         * 获取pdf文档中所有有关数字签章的信息。（只限平台签章）
         * @filePath pdf文件
         * @return 数字签章数据, 以下为数据结构约定（xml）：
         * <signatures>
            <signInfo>
             <xrefId></xrefId>
             <name></name>
             <verify></verify>
             <certcn></certcn>
             <certsn></certsn>
             <pageno></pageno>
             <posx></posx>
             <posy></posy>
             <posw></posw>
             <posh></posh>
             <signDate></signDate>
             <sealType></sealType>
             <sealName></sealName>
             <picData></picData>
            </signInfo>
           </signatures>
        */
        public string GetAllSignature(String filePath)
        {
            // Lists the document's signatures as <signatures> XML, skipping non-signature fields
            // and the extra _QF_ and _QRCode fields. Each entry comes from GetSignInfo, or from
            // GetSignInfoOld when the platform XML is absent. Returns "" for an empty path or a
            // file without a form; a document with no fields also gives "".
            if (String.IsNullOrEmpty(filePath)) return "";

            PdfReader pdfReader = null;
            StringBuilder info = new StringBuilder();

            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm) return "";

                AcroFields af = pdfReader.AcroFields;
                List<string> signatureNames = af.GetSignatureNames();
                List<PRAcroForm.FieldInformation> fieldList = pdfReader.AcroForm.Fields; 

                PRAcroForm.FieldInformation field = null;
                String name = null;
                int xrefId = 0;
                String signInfoStr = null;
              
                // The total is the number of all form fields, not only signatures, so progress
                // reaches 100 after the last field whether or not it was a signature.
                m_totalProgress = fieldList.Count;
                if (0 != m_totalProgress)
                {
                    info.Append("<signatures>");
                    for (int i = 0; i < fieldList.Count; ++i)
                    {
                        m_currentProgress = i + 1;
                        field = fieldList[i];
                        xrefId = field.Ref.Number;
                        name = field.Name;
                        // Only names that GetSignatureNames reports are signatures. _QF_ parts and
                        // _QRCode fields are dropped so that each seal appears once and QR stamps
                        // are not listed.
                        if (!signatureNames.Contains(name)) continue;
                        if (name.Contains("_QF_")) continue;
                        if (name.Contains("_QRCode")) continue;
                        // GetSignInfo returns "" both for signatures without the platform XML and
                        // when parsing fails, and either way the older PKCS#7-based reader is
                        // tried next.
                        signInfoStr = GetSignInfo(af, name, xrefId);
                        if (string.IsNullOrEmpty(signInfoStr))
                            signInfoStr = GetSignInfoOld(af, name, xrefId);
                        info.Append(signInfoStr);
                    }
                    info.Append("</signatures>");
                }
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
            }
            finally
            {
                if (null != pdfReader)
                    pdfReader.Close();
            }

            // The total is reset after the scan, so GetSignatureProgress reports 100 until the
            // next scan starts.
            m_totalProgress = 0;

            return info.ToString();
        }


        /*
         * 获取pdf文档中所有有关数字签章的信息。（只限平台签章）
         * @filePath pdf文件
         * @return 数字签章数据, 以下为数据结构约定（xml）：
         * <signatures>
            <signInfo>
             <xrefId></xrefId>
             <name></name>
             <verify></verify>
             <certcn></certcn>
             <certsn></certsn>
             <pageno></pageno>
             <posx></posx>
             <posy></posy>
             <posw></posw>
             <posh></posh>
             <signDate></signDate>
             <sealType></sealType>
             <sealName></sealName>
             <picData></picData>
            </signInfo>
           </signatures>
        */
        public string GetAllSignatureField(String filePath)
        {
            // Same XML as GetAllSignature, but every form field goes through GetSignInfo, with
            // GetSignInfoOld as fallback. A _QF_ part field therefore produces an entry for its
            // base seal, with the page taken from the part's suffix.
            if (String.IsNullOrEmpty(filePath)) return "";

            PdfReader pdfReader = null;
            StringBuilder info = new StringBuilder();

            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm) return "";

                AcroFields af = pdfReader.AcroFields;
                List<PRAcroForm.FieldInformation> fieldList = pdfReader.AcroForm.Fields;

                PRAcroForm.FieldInformation field = null;
                String name = null;
                int xrefId = 0;

                info.Append("<signatures>");
                string signInfoStr = null;
                m_totalProgress = fieldList.Count;
                // Here the progress counter is updated after each field has been processed, not
                // before.
                for (int i = 0; i < fieldList.Count; ++i)
                {
                    field = fieldList[i];
                    xrefId = field.Ref.Number;
                    name = field.Name;

                    signInfoStr = GetSignInfo(af, name, xrefId);
                    if (string.IsNullOrEmpty(signInfoStr))
                        signInfoStr = GetSignInfoOld(af, name, xrefId);
                    info.Append(signInfoStr);

                    m_currentProgress = i + 1;
                }
                info.Append("</signatures>");

            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
            }
            finally
            {
                // This method also disposes the reader and forces a collection, unlike most of the
                // other per-file readers.
                if (null != pdfReader)
                {
                    pdfReader.Close();
                    pdfReader.Dispose();
                    GC.Collect();
               
                }
               
            }

            m_totalProgress = 0;

            return info.ToString();
        }

        /// <summary>
        /// Two-argument form without the page and type filters.
        /// </summary>
        private string GetSignInfoOld(AcroFields af, string name, int number)
        {
            return GetSignInfoOld(af, name, number, null, null);
        }

        /// <summary>
        /// Builds one &lt;signInfo&gt; entry from the signature's PKCS#7 alone, for signatures
        /// without the platform XML in /ContactInfo. The certificate CN and serial come from the
        /// signing certificate, signDate from the PKCS#7, signId from its reason, and isCloud is
        /// always "0" with an empty sealName.
        /// </summary>
        private string GetSignInfoOld(AcroFields af, string name, int number, Int32[] pages, string type)
        {
            StringBuilder info = new StringBuilder();
            string certCN = null;
            string signDate = null;
            string reason = null;
            bool unverifiedFlag = false;
            string certSN = null;
            string sealType = null;
            string isCloud = "0";

            // 验交签章时，没有个document 信息
            // check whether the signature shows up in the last revision, 
            // check the coverage of the signature 
            // and verify the signature.
            IList<AcroFields.FieldPosition> position = af.GetFieldPositions(name);
           
            if (null != pages)
            {
                // Only the first widget's page is checked. With pages {1,3}, a signature whose
                // first widget sits on page 2 is left out.
                if (!ArrayUtil.ContainsInt(pages, position[0].page)) return "";
            }

            PdfDictionary contentsDic = af.GetSignatureDictionary(name);

            // 取到现场出示签章信息 
            PdfString ps = contentsDic.GetAsString(PdfName.CONTACTINFO);
            if (null != ps)
            {
                string signInfo = ps.ToUnicodeString();
                sealType = signInfo;

                // When /ContactInfo exists, its text is the seal type, and a type filter other
                // than empty or "0" must equal it exactly. Without /ContactInfo the type filter is
                // not applied.
                if (!String.IsNullOrEmpty(type) && type.CompareTo("0") != 0 && type.CompareTo(sealType) != 0) return "";
            }

            // A signature that does not cover the whole document is marked unverified without
            // running the PKCS#7 check; VerifySignature still runs, for the certificate details.
            if (!af.SignatureCoversWholeDocument(name)) unverifiedFlag = true;

            PdfPKCS7 pkcs7 = af.VerifySignature(name);

            // verifyResult:  verify that the document was not changed after signing 
            if (!unverifiedFlag)
                unverifiedFlag = !pkcs7.Verify();

            // 通过证书进行验证，防止“伪造缩略信息”
            Signature sigTemp = new Signature();
            X509Certificate cert = pkcs7.SigningCertificate;
            certCN = sigTemp.GetCertCN(cert);
            // The serial number is written as lowercase hex, without leading zeros, by
            // BigInteger.ToString(16). DeleteSignature later compares serials ignoring case.
            certSN = cert.SerialNumber.ToString(16);
            reason = pkcs7.Reason;
            signDate = pkcs7.SignDate.ToString();
            info.Append("<signInfo>");
            info.Append("<xrefId>").Append(number).Append("</xrefId>");
            info.Append("<name>").Append(name).Append("</name>");
            // "1" means the signature covers the whole file and its PKCS#7 digest check passed;
            // "0" means either check failed.
            info.Append("<verify>").Append(unverifiedFlag ? "0" : "1").Append("</verify>");
            info.Append("<certcn>").Append(certCN).Append("</certcn>");
            info.Append("<certsn>").Append(certSN).Append("</certsn>");

            // Position fields are in PDF user units from the page's lower-left corner. posw and
            // posh are derived from the rectangle, so a box from (100,200) to (250,260) gives 150
            // by 60.
            info.Append("<pageno>").Append(position[0].page).Append("</pageno>");
            info.Append("<posx>").Append(position[0].position.Left).Append("</posx>");
            info.Append("<posy>").Append(position[0].position.Bottom).Append("</posy>");
            info.Append("<posw>").Append(position[0].position.Right - position[0].position.Left).Append("</posw>");
            info.Append("<posh>").Append(position[0].position.Top - position[0].position.Bottom).Append("</posh>");
            info.Append("<signDate>").Append(signDate).Append("</signDate>");
            // The signId element is filled from the PKCS#7 reason in this older format.
            info.Append("<signId>").Append(reason).Append("</signId>");
            info.Append("<sealType>").Append(sealType).Append("</sealType>");
            info.Append("<isCloud>").Append(isCloud).Append("</isCloud>");
            info.Append("<sealName>").Append("").Append("</sealName>");
            info.Append("</signInfo>");
            return info.ToString();
        }
        #endregion

        #region 获取签章信息
        /**
        * 获取签章信息
        
        * < signInfo>
        *   < xrefId ></xrefId>
        *   < name ></name>
        *   < verify ></verify>
        *   < certcn ></certcn>
        *   < certsn ></certsn>
        *   < pageno ></pageno>
        *   < posx ></posx>
        *   < posy ></posy>
        *   < posw ></posw>
        *   < posh ></posh>
        *   < signDate ></signDate>
        *   < signId >< / signId>
        *   <sealType>平台</sealType>
        *   <isCloud>0</isCloud>
        *   <sealName></sealName>
        *   <picData>验证码</picData>
        * </signInfo>
        */
        private string GetSignInfo(AcroFields af, string name, int number)
        {
            // Two-argument form without the page and type filters.
            return GetSignInfo(af, name, number, null, null);
        }

        /// <summary>
        /// Builds one &lt;signInfo&gt; entry from the platform XML stored as Base64 GB2312 text in
        /// /ContactInfo. Seal name, type, pictures, date, id, certificate serial and cloud flag
        /// come from that XML, and integrity comes from coverage plus, for non-SM2 names, a PKCS#7
        /// check. Returns "" when the name is not a signature, a filter rejects it, /ContactInfo is
        /// missing, or parsing throws, so callers then try GetSignInfoOld.
        /// </summary>
        private string GetSignInfo(AcroFields af,string name, int number, Int32[] pages,string type)
        {
            StringBuilder info = new StringBuilder();
            string certCN = null;
            string signDate = null;
            string signId = null;
            bool unverifiedFlag = false;
            string certSN = null;
            string sealType = null;
            string isCloud = "0";
            string sealName = null;
            Int32 page = 0;
            Int32 picId = 0;

            try 
            {
                // 因为iText.dll会把一个印章签章域，切割成3这样的格式存在：印章名称_QF_1，同时也存在：印章名称
                // 时间的存储也是分割成2个，5个不一样
                // 印章的原始文档页，却是签章文档页 
                // 这里的判断是为了验交时，不会把数据输入到签筒外了。同时印章还是回到了原始文档页。
                // 主要通过_QF_找到原始印章名称和页码
                // 通过判断原始印章名称是否存在，取得签章处的原始页码。
                // 实际的签章的页码是写在签名域在原始文档页的信息内的。

                List<string> signatureNames = af.GetSignatureNames();

                // For "Seal_QF_3" the suffix 3 gives picId 2, the zero-based picture index, and
                // page 3. The name is cut back to "Seal", so the entry describes the base seal
                // placed on page 3. A non-numeric suffix makes Int32.Parse throw, and the result
                // is "".
                string token = "_QF_";
	            if(name.Contains(token))
	            {
		            int pos = name.IndexOf(token);
		            picId = Int32.Parse(name.Substring( pos + token.Length,name.Length-pos-token.Length))-1;
		            page = Int32.Parse(name.Substring(name.IndexOf(token)).Substring(token.Length));
		            name = name.Substring(0,pos);
	            }
	            //if has “_QRCode”,return
	            if(!signatureNames.Contains(name) || name.Contains("_QRCode"))
	            {
		            // After the suffix is stripped the base name must itself be a signature. QR
		            // code fields are never described here.
		            return "";
	            }

                // 验交签章时，没有个document 信息
                // check whether the signature shows up in the last revision, 
                // check the coverage of the signature 
                // and verify the signature.
                IList<AcroFields.FieldPosition> position = af.GetFieldPositions(name);
		
	            // A page taken from a _QF_ suffix replaces the widget's own page, both for the
	            // page filter and for <pageno>.
	            if(page > 0)position[0].page = page; 

                if (null != pages)
                {
                    // The page filter sees the page after the _QF_ override.
                    if (!ArrayUtil.ContainsInt(pages, position[0].page)) return "";
                }

                PdfDictionary contentsDic = af.GetSignatureDictionary(name);

                // 取到现场出示签章信息 
                PdfString ps = contentsDic.GetAsString(PdfName.CONTACTINFO);
                // A signature without /ContactInfo gives "", which makes callers use
                // GetSignInfoOld.
                if (null == ps) return "";
                string signInfo = ps.ToUnicodeString();
		        // Fingerprint fields store Base64 text of the contact string rather than seal XML,
		        // and it is returned unchanged. GetAllSignature then appends it as-is between the
		        // other entries.
		        if(name.Contains("_Finger")) return signInfo;

		        byte[] signInfoBytes = Convert.FromBase64String(signInfo);
                // The stored text is Base64 of GB2312 bytes. Decoding with another code page would
                // garble the CJK text in the XML.
                signInfo = System.Text.Encoding.GetEncoding("gb2312").GetString(signInfoBytes);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(signInfo);
                // The /Signature/seal node holds the seal in SESeal's own XML form; type, name,
                // gray flag and pictures are all read from it.
                string seal = XmlUtil.GetSingleNodeText(doc, @"/Signature/seal");

                SESeal sealTemp = new SESeal();
                sealTemp.LoadByXML(seal, null);
                sealType = sealTemp.SealInfo.Property.Type;
                // A type filter other than empty or "0" must match the seal's type exactly, or the
                // signature is skipped.
                if (!String.IsNullOrEmpty(type) && type.CompareTo("0") != 0 && type.CompareTo(sealType) != 0) return "";

                // 2018-01-29 修改为读取seal节点上的印章名称
                sealName = sealTemp.SealInfo.Property.Name;

                // certcn starts as the seal name and is replaced by the certificate CN only when
                // the PKCS#7 check below runs.
                certCN = sealTemp.SealInfo.Property.Name;
                signDate = XmlUtil.GetSingleNodeText(doc, @"/Signature/signDate");
                signId = XmlUtil.GetSingleNodeText(doc, @"/Signature/sid");

                // verifyResult:  verify that the document was not changed after signing 
                if (!af.SignatureCoversWholeDocument(name)) unverifiedFlag = true;
                // Names containing "_SM2" skip the PKCS#7 verification entirely. For them <verify>
                // depends only on coverage, and certcn stays the seal name.
                if (!unverifiedFlag && !name.Contains("_SM2"))
                {
                    PdfPKCS7 pkcs7 = af.VerifySignature(name);
                    unverifiedFlag = !pkcs7.Verify();

                    // 通过证书进行验证，防止“伪造缩略信息”
                    Signature sigTemp = new Signature();
                    X509Certificate cert = pkcs7.SigningCertificate;
                    // The CN is taken from the certificate embedded in the signature rather than
                    // from the XML, so the reported signer comes from the signed data itself.
                    certCN = sigTemp.GetCertCN(cert);
                }       

                certSN = XmlUtil.GetSingleNodeText(doc, @"/Signature/certSN");
                isCloud = XmlUtil.GetSingleNodeText(doc, @"/Signature/isCloud");

                string[] picData = sealTemp.SealInfo.Picture.PicDataB64List();
                // A picture index past the end of the list falls back to the first picture. A seal
                // with no pictures makes the indexing below throw, and the method returns "".
                if (picData.Length <= picId) picId = 0;

                info.Append("<signInfo>");
                info.Append("<xrefId>").Append(number).Append("</xrefId>");
                info.Append("<name>").Append(name).Append("</name>");
                info.Append("<verify>").Append(unverifiedFlag ? "0" : "1").Append("</verify>");
                info.Append("<certcn>").Append(certCN).Append("</certcn>");
                info.Append("<certsn>").Append(certSN).Append("</certsn>");

                info.Append("<pageno>").Append(position[0].page).Append("</pageno>");
                info.Append("<posx>").Append(position[0].position.Left).Append("</posx>");
                info.Append("<posy>").Append(position[0].position.Bottom).Append("</posy>");
                info.Append("<posw>").Append(position[0].position.Right - position[0].position.Left).Append("</posw>");
                info.Append("<posh>").Append(position[0].position.Top - position[0].position.Bottom).Append("</posh>");
                info.Append("<signDate>").Append(signDate).Append("</signDate>");
                info.Append("<signId>").Append(signId).Append("</signId>");
                info.Append("<sealType>").Append(sealType).Append("</sealType>");
                info.Append("<isCloud>").Append(isCloud).Append("</isCloud>");
                // Only the seal name is XML-escaped; the other values are appended as they are.
                info.Append("<sealName>").Append(System.Security.SecurityElement.Escape(sealName)).Append("</sealName>");
                info.Append("<picData>").Append(picData[picId]).Append("</picData>");
                info.Append("<isSealToGray>").Append(sealTemp.SealInfo.Property.IsSealToGray).Append("</isSealToGray>");
                info.Append("</signInfo>");
            }
            catch(Exception e){
                tgLog.logWrite(e.Message);
                return "";
            }

            return info.ToString();
        }

        #endregion

        #region 获取签章证书
        /**
         * 获取pdf签章证书
         */
        private string GetSignCertOld(AcroFields af, string name)
        {
            // Returns the Base64 DER of the signing certificate in the PKCS#7, or "" after logging
            // when the signature cannot be parsed.
            string certB64 = "";
            try
            {
                PdfPKCS7 pkcs7 = af.VerifySignature(name);
                X509Certificate cert = pkcs7.SigningCertificate;
                certB64 = Convert.ToBase64String(cert.GetEncoded());
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
            }
            return certB64;
        }

        /// <summary>
        /// Reads the platform XML from /ContactInfo the same way as GetSignInfo and returns the
        /// text of its /Signature/certCN element. Returns "" when /ContactInfo is missing or
        /// parsing fails, which leads the public GetSignCert to fall back to the PKCS#7
        /// certificate.
        /// </summary>
        private string GetSignCert(AcroFields af,string name)
        {
            string certB64 = "";

            try
            {
                PdfDictionary contentsDic = af.GetSignatureDictionary(name);

                // 取到现场出示签章信息 
                PdfString ps = contentsDic.GetAsString(PdfName.CONTACTINFO);
                if (null == ps) return "";
                string signInfo = ps.ToUnicodeString();

                byte[] signInfoBytes = Convert.FromBase64String(signInfo);
                signInfo = System.Text.Encoding.GetEncoding("gb2312").GetString(signInfoBytes);
                
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(signInfo);
                certB64 = XmlUtil.GetSingleNodeText(doc, @"/Signature/certCN");
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
            }
            return certB64;
        }
        #endregion

        #region 获取签章信息
        /**
         * 获取单个签章信息
         * @filePath pdf文件
         * @xrefId 签章编号
         * @return 数字签章数据, 以下为数据结构约定（xml）：
         * <signInfo>
         *  <name></name>
         *  <verify></verify>
         *  <certcn></certcn>
         *  <certsn></certsn>
         *  <pageno></pageno>
         *  <posx></posx>
         *  <posy></posy>
         *  <posw></posw>
         *  <posh></posh>
         *  <signDate></signDate>
         *  <signId></signId>
         *  <sealType></sealType>
         *  <sealName></sealName>
         *  <picData></picData>
         */
        public string GetSignatureInfo(String filePath, int xrefId)
        {
            // Returns one <signInfo> entry for the signature field whose object number is xrefId.
            // A _QF_ part number resolves to its base seal name, but GetSignInfo then receives
            // that base name, so the page from the suffix is not applied. Returns "" when the file
            // has no form, the number matches no signature, or reading fails.
            PdfReader pdfReader = null;
            string retStr = "";
            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm)
                    return "";

                AcroFields af = pdfReader.AcroFields;
              
                String signName = null;

                // 通过编号获取签章名称
                signName = GetSignName(pdfReader, xrefId);
                if (String.IsNullOrEmpty(signName)) return "";
                // The platform XML format is tried first and the PKCS#7-only format second, the
                // same order as in GetAllSignature.
                retStr = GetSignInfo(af, signName, xrefId);
                if (string.IsNullOrEmpty(retStr))
                    retStr = GetSignInfoOld(af, signName, xrefId);

            }
            catch(Exception e){
                tgLog.logWrite(e.Message);
            }
            finally{
                if (null != pdfReader)
                    pdfReader.Close();
            }

            return retStr;
        }
        #endregion

        #region 获取签章证书
        /**
         * 获取pdf签章证书
         * @filePath pdf文件
         * @xrefId 签章编号
         * @return 签章证书base64字串
         */
        public string GetSignCert(String filePath, int xrefId)
        {
            // Returns the certificate for the signature whose field has object number xrefId: the
            // XML's certCN text when present, otherwise the Base64 DER from the PKCS#7. Returns ""
            // when the file or the signature cannot be found.
            PdfReader pdfReader = null;
            string retStr = "";
            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm)
                    return "";

                AcroFields af = pdfReader.AcroFields;
              
                String signName = null;

                signName = GetSignName(pdfReader, xrefId);
                if (String.IsNullOrEmpty(signName)) return "";

                retStr = GetSignCert(af, signName);
                if (String.IsNullOrEmpty(retStr))
                    retStr = GetSignCertOld(af, signName);

            }
            catch(Exception e){
                tgLog.logWrite(e.Message);
            }
            finally{
                if (null != pdfReader)
                    pdfReader.Close();
            }
            return retStr;
        }
        #endregion
       
        #region 判读是否为印章
        /**
        * 获取印章类型
        * @param filePath pdf文件路径
        * @param xrefId 印章编号
        * @return 0：是签章 1：文档不存在或为空文档 2：非印章 -3：特殊印章 5：手写板签章 其他：操作失败
        */
        public int IsSignature(String filePath, int xrefId)
        {
            // Classifies the field with object number xrefId. It returns 1 for a file without a
            // form, 2 when the number is not a signature, -3 for a QR code field, 5 for a
            // fingerprint field, 0 for any other signature, and 4 when reading throws.
            PdfReader pdfReader = null;
            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm)
                    return 1;

                String signName = GetSignName(pdfReader, xrefId);
                // GetSignName maps a _QF_ part to its base seal, so a part's number also
                // classifies as 0.
                if (String.IsNullOrEmpty(signName)) return 2;
                if (signName.Contains("_QRCode")) return -3;
                if (signName.Contains("_Finger")) return 5;

                return 0;
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return 4;
             }
            finally
            {
                if (null != pdfReader)
                    pdfReader.Close();
            }
        }
        #endregion

        #region 删除印章
        /**
         * 删除印章
         * @param filePath pdf文件路径
         * @param xrefId 印章编号
         * @param certB64 操作用户证书，可为null
         * @return 1：文件操作失败，  2：印章不存在， 3：不允许删除， 9：其他错误， 5：不是最后一张印章
         */
        public int DeleteSignature(String filePath, int xrefId, String certB64)
        {
            // Removes the signature with object number xrefId by overwriting filePath with the
            // bytes that ExtractLastRevision returns for that field. It returns 1 for file
            // problems, 2 for an unknown number, 5 when the signature is not the last, 3 when the
            // signer check fails, 9 on an exception and 0 on success. Only the most recent
            // signature can be removed, which keeps the earlier incremental revisions intact.
            PdfReader pdfReader = null;
            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm)
                    return 1;

                AcroFields af = pdfReader.AcroFields;
                List<string> signatureNames = af.GetSignatureNames();
                List<PRAcroForm.FieldInformation> fieldList = pdfReader.AcroForm.Fields;

                String signName = null;

                signName = GetSignName(pdfReader, xrefId);
                if (String.IsNullOrEmpty(signName)) return 2;

                // 不是最后一次签章，不允许删除
                if (!af.IsLastSignature(signName)) return 5;
                // 判断签名人
                if (!signName.Contains("_SM2"))
                {
                    // Non-SM2 signatures need a signer check. Without a certificate the current
                    // user must own the signing certificate with its private key; with one, its
                    // serial must equal the stored serial. SM2 signatures skip this check.
                    if (null == certB64 || certB64.Equals(""))
                    {
                        // VerifySignatureRSA succeeds only if the signing certificate is in the
                        // current user's personal store and can sign, so a user without that key
                        // gets 3.
                        if (!VerifySignatureRSA(af, signName)) return 3;
                    }
                    else
                    {
                        // The entry comes from GetSignInfo or GetSignInfoOld, whichever produced
                        // XML. Its <certsn> is the value compared below.
                        string signerInfo = GetSignInfo(af, signName, xrefId);
                        if (string.IsNullOrEmpty(signerInfo))
                            signerInfo = GetSignInfoOld(af, signName, xrefId);

                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(signerInfo);
                        // For platform-XML signatures this serial comes from the stored XML, and
                        // for the older format from the PKCS#7 certificate.
                        String certSNInfo = XmlUtil.GetSingleNodeText(doc, @"/signInfo/certsn");

                        Signature sig = new Signature();
                        sig.CertB64 = certB64;

                        // The caller's Base64 certificate is parsed by Signature. Unparseable
                        // input gives null and the method returns 3.
                        X509Certificate certtmp = sig.GetSignCertX509();
                        if (null == certtmp) return 3;
                        String certSN = certtmp.SerialNumber.ToString(16);
                        // Serials compare case-insensitively, so "1a2b" in the file matches a
                        // supplied certificate whose hex serial is "1A2B".
                        if (certSN.ToUpper().CompareTo(certSNInfo.ToUpper()) != 0)
                        {
                            return 3;
                        }
                    }
                }

                // The stream holds the bytes that will replace the file, taken from the last
                // signed revision of that field.
                Stream outputStream = af.ExtractLastRevision(signName);

                // 读取缓存中的数据
                if (null == outputStream) return 1;
                // Same read pattern as elsewhere: one block of up to 2048 bytes, then single bytes
                // until the stream length.
                byte[] b = new byte[outputStream.Length];
                outputStream.Seek(0, SeekOrigin.Begin);
                int readed = outputStream.Read(b, 0, 2048);
                while (readed < outputStream.Length)
                {
                    b[readed++] = Convert.ToByte(outputStream.ReadByte());
                }

                // 关闭当前文档
                pdfReader.Close();

                // 写入原始文件
                FileStream fsoutput = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                // The reader was closed just before, because it still held filePath open and
                // FileMode.Create could not replace the file otherwise.
                fsoutput.Write(b, 0, b.Length);
                fsoutput.Flush();
                fsoutput.Close();

                // 2016 -1-6 解决外部触发删除印章时的合并pdf错误（复制的印章pdf上的markComment）
                if (m_mergeSignInfo.Count > 0)
                {
                    // Only the first merge entry with the same field name is removed, so
                    // GetMergeInfo no longer offers the deleted signature.
                    for (int count = 0; count < m_mergeSignInfo.Count; count++)
                    {
                        Signature signInfo = m_mergeSignInfo[count];
                        if (signInfo.FieldName == signName.ToString())
                        {
                            m_mergeSignInfo.RemoveAt(count);
                            break;
                        }
                    }
                }

            }
            catch(Exception e){
                tgLog.logWrite(e.Message);
                return 9;
           }
            finally{
                if (null != pdfReader)
                    pdfReader.Close();
            }
            return 0;
        }
        #endregion

        #region 判断签章证书一致性

        /// <summary>
        /// Checks that the current user owns the signature's certificate. It looks the certificate
        /// up in the CurrentUser personal store, then signs a fixed short byte string with it
        /// through CMS; finding the certificate and producing a signature means the private key is
        /// usable. Returns false when the certificate is absent or signing throws.
        /// </summary>
        private bool VerifySignatureRSA(AcroFields af, string name)
        {
            try{
                // 框架pdf验签
                X509CertificateParser cp = new X509CertificateParser();
                X509Certificate2 certPdf2 = null;
                PdfPKCS7 pkcs7 = af.VerifySignature(name);

                // 称证书上下文比对
                X509Certificate cert = pkcs7.SigningCertificate;

                // Only the current user's personal store is searched, opened read-only. Machine
                // stores and other users' certificates are never considered.
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                
                foreach (X509Certificate2 cert2 in store.Certificates)
                {
                    X509Certificate storeCert = cp.ReadCertificate(cert2.RawData);
                    // Each store certificate is re-parsed with BouncyCastle so that it can be
                    // compared with the PKCS#7 certificate, which is a BouncyCastle type.
                    if (storeCert.Equals(cert))
                    {
                        certPdf2 = cert2;
                        break;
                    }
                }
                store.Close();

                if (null == certPdf2)
                {
                    return false;
                }

                // 单位证书的必定会有私钥，可以计算签名值，并验证
                byte[] data = System.Text.Encoding.Default.GetBytes("123456");
                // The signed data is a fixed short string encoded with the system default code
                // page. Its content does not matter; only whether signing with the key succeeds.
                System.Security.Cryptography.Pkcs.ContentInfo content = new System.Security.Cryptography.Pkcs.ContentInfo(data);
                System.Security.Cryptography.Pkcs.SignedCms signedCms = new System.Security.Cryptography.Pkcs.SignedCms(content, false);
                System.Security.Cryptography.Pkcs.CmsSigner signer = new System.Security.Cryptography.Pkcs.CmsSigner(certPdf2);
                signer.IncludeOption = X509IncludeOption.EndCertOnly;
                // ComputeSignature throws when the private key is missing or cannot be used, which
                // the catch turns into false.
                signedCms.ComputeSignature(signer, false);
                byte[] result = signedCms.Encode();
                if (null == result) return false;
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return false;
            }
            return true;
        }

        #endregion

        #region 获取本地临时目录下签章缓存文件
        /**
         * 获取本地临时目录下签章缓存文件
         */
        private string getCreateSignatureTmpFile()
        {
            // Builds a unique-enough path in the user's temp folder from the counter and
            // Environment.TickCount. Counter 3 at tick 123456 gives "CreateSignature.tmp3123456"
            // in that folder. Nothing here creates the file; callers do.
            m_tmpFileCount++;
            String tmpName = System.IO.Path.GetTempPath() + "CreateSignature.tmp" + m_tmpFileCount + Environment.TickCount;
            return tmpName;
        }
        #endregion

        #region 生成QRCode并写入pdf
        /*
         * 判断PDF文件是否有二维码签章
         * @filePath： pdf文件路径
         * @return：true 有  false 没有
        */
        public bool IsQRCode(string filePath)
        {
            // True when any form field name contains "_QRCode". Returns false for an empty path, a
            // file without a form, no match, or a read error. Progress counters advance while it
            // scans.
            if (string.IsNullOrEmpty(filePath)) return false;

            PdfReader pdfReader = null;
            StringBuilder info = new StringBuilder();

            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm) return false;

                AcroFields af = pdfReader.AcroFields;
                List<string> signatureNames = af.GetSignatureNames();
                List<PRAcroForm.FieldInformation> fieldList = pdfReader.AcroForm.Fields;

                PRAcroForm.FieldInformation field = null;
                String name = null;
                int xrefId = 0;

                info.Append("<signatures>");
                m_totalProgress = fieldList.Count;
                for (int i = 0; i < fieldList.Count; ++i)
                {
                    m_currentProgress = i + 1;
                    field = fieldList[i];
                    xrefId = field.Ref.Number;
                    name = field.Name;

                    if (name.Contains("_QRCode"))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
            }
            finally
            {
                if (null != pdfReader)
                    pdfReader.Close();
            }
            return false;
        }

        /*
         * 将二维码写入PDF
         * @filePath： pdf文件路径
         * @text：二维码钟内容
         * @page：页码
         * @x：中心X
         * @y：中心Y
         * @xrefId：替换二维码xref
         * @return：base64
         */
        public String AddQRCode(String filePath, String text, int page, float x, float y, int xrefId)
        {
            // Adds a QR code as a visible signature field centred on (x, y) of the given page,
            // then closes it with a fixed short string in /Contents instead of a cryptographic
            // signature. Returns the whole resulting PDF as Base64, or null after logging when
            // anything fails. With xrefId above 0 the new field name is based on that signature's
            // name.
            PdfReader pdfReader = null;
            PdfStamper pdfStamper = null;
            PdfSignatureAppearance signatureApp = null;
            MemoryStream outputStream = null;

            string strB64 = null;
            string signName = null;

            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                AcroFields af = pdfReader.AcroFields;
                List<string> signatureNames = af.GetSignatureNames();
                if (null == pdfReader) return "";

                if (xrefId > 0)
                {
                    // An xrefId that matches no signature leaves signName null, and the stamper's
                    // generated field name is used instead.
                    signName = GetSignName(pdfReader, xrefId);
                }

                // The default scale of 3 is used, so each QR module is 3 pixels and the bitmap
                // width sets the field size in PDF units.
                Bitmap bitMap = CreateQRCodeImage(text);

                // set cneter x,y
                x -= bitMap.Width / 2;
                // x moves left and y moves up by half the width, turning the centre into the
                // top-left corner. Integer division applies, so a width of 101 shifts by 50.
                y += bitMap.Width / 2;

                // With centre (200,300) and width 100, the rectangle runs from (150,250) to
                // (250,350), a square centred on the requested point.
                Rectangle rect = new Rectangle(x, y - bitMap.Width, x + bitMap.Width, y);

                outputStream = new MemoryStream();

                // Append mode keeps existing signatures valid. The output goes to memory, and the
                // temporary name only serves as the stamper's working file.
                pdfStamper = PdfStamper.CreateSignature(pdfReader, outputStream, '\0', getCreateSignatureTmpFile(), true);
                signatureApp = pdfStamper.SignatureAppearance;

                string signNameNew = null;
                if (!string.IsNullOrEmpty(signName))
                {
                    // The QR field is named after the related signature, so "Seal1" becomes
                    // "Seal1_QRCode".
                    signNameNew = signName + "_QRCode";
                }
                else
                {
                    signNameNew = signatureApp.FieldName + "_QRCode";
                }

                int sameId = 1;
                // Counters are appended cumulatively: "X_QRCode" becomes "X_QRCode1" if taken,
                // then "X_QRCode12", until the name is free.
                while (signatureNames.Contains(signNameNew))
                {
                    signNameNew += sameId;
                    sameId++;
                }
                signatureApp.SetVisibleSignature(rect, page, signNameNew);
                // The bitmap goes through JPEG encoding on its way into the PDF.
                signatureApp.SignatureGraphic = Image.GetInstance(bitMap, System.Drawing.Imaging.ImageFormat.Jpeg);
                signatureApp.SignatureGraphic.SetAbsolutePosition(rect.Left, rect.Bottom);
                signatureApp.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
                signatureApp.Acro6Layers = true;
                signatureApp.Layer2Text = "";

                // The dictionary declares a PKCS#7 SHA-1 filter, although the content written
                // later is not a real signature.
                PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);
                signatureApp.CryptoDictionary = dic;


                Dictionary<PdfName, int> sizeDic = new Dictionary<PdfName, int>();
                sizeDic.Add(PdfName.CONTENTS, SIGN_RANGE_SIZE * 2 + 2);
                // The same 8002-character slot as in real signing is reserved, even though only a
                // short value is written into it.
                signatureApp.PreClose(sizeDic);

                // 需要做隐式签章
#region sign
                // 取缓存文件
                PdfDictionary dic2 = new PdfDictionary();
                // Close needs a /Contents value to finish the field; the hex of this fixed string
                // fills the start of the reserved slot.
                dic2.Put(PdfName.CONTENTS, new PdfString("123456").SetHexWriting(true));
                signatureApp.Close(dic2);

                byte[] b = new byte[outputStream.Length];
                outputStream.Seek(0, SeekOrigin.Begin);
                int readed = outputStream.Read(b, 0, 2048);
                while (readed < outputStream.Length)
                {
                    b[readed++] = Convert.ToByte(outputStream.ReadByte());
                }

                // The result is returned as Base64 and the source file is left unchanged; the
                // caller decides where to save it.
                strB64 = Convert.ToBase64String(b);
 #endregion
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
            }
            finally
            {
                if (null != pdfReader)
                    pdfReader.Close();
            }

            // strB64 starts as null, so failures return null rather than an empty string.
            return strB64;
        }

        public String AddQRCodeSG(String filePath, String text, int page, float x, float y, int xrefId, float alpha, float fZoom, int rotate)
        {
            // Variant of AddQRCode that adds transparency, a QR module scale of fZoom and
            // rotation. Here (x, y) is the lower-left corner of the field, not its centre. Returns
            // the resulting PDF as Base64, or null after logging on failure.
            PdfReader pdfReader = null;
            PdfStamper pdfStamper = null;
            PdfSignatureAppearance signatureApp = null;
            MemoryStream outputStream = null;

            string strB64 = null;
            string signName = null;

            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                AcroFields af = pdfReader.AcroFields;
                List<string> signatureNames = af.GetSignatureNames();
                if (null == pdfReader) return "";

                if (xrefId > 0)
                {
                    signName = GetSignName(pdfReader, xrefId);
                }


                // fZoom is truncated to an integer scale inside CreateQRCodeImage, so 2.7 gives
                // 2-pixel modules and 0.5 gives 0.
                Bitmap bitMap = CreateQRCodeImage(text, fZoom);

                //设置二维码透明度
                SES_ESPictrueInfo picInfo = new SES_ESPictrueInfo();
                // The whole bitmap gets the requested alpha before it is embedded as PNG, which
                // keeps the transparency.
                bitMap = picInfo.opacityImgalpha(bitMap, bitMap.Width, bitMap.Height, 0, 0, alpha);

                //当背景色为白色，透明度为1时出现一个点问题，所以增加判断防止此问题的出现
                System.Drawing.Color pixel = bitMap.GetPixel(0, 0);
                // When the top-left pixel is grey, it is nudged one step off grey: black becomes
                // (0,0,1) and any other grey drops blue by one. The three-argument FromArgb also
                // makes this pixel fully opaque.
                if (pixel.R == pixel.G && pixel.R == pixel.B)
                {
                    if (pixel.B == 0)
                    {
                        bitMap.SetPixel(0, 0, System.Drawing.Color.FromArgb(0, 0, 1));
                    }
                    else
                    {
                        bitMap.SetPixel(0, 0, System.Drawing.Color.FromArgb(pixel.R, pixel.G, pixel.B - 1));
                    }
                }
                // PNG is used here, unlike the JPEG in AddQRCode, so the alpha set above survives.
                Image img = Image.GetInstance(bitMap, System.Drawing.Imaging.ImageFormat.Png);

                float spaceWidth = bitMap.Width;
                // 二维码旋转后占用的位置将发生改变
                if (rotate != 0)
                {
                    double sinRotate = Math.Sin((Math.PI * (Math.Abs(rotate)) / 180));
                    double cosRotate = Math.Cos((Math.PI * (Math.Abs(rotate)) / 180));

                    // The field must hold the rotated square's bounding box, so its side is (|sin|
                    // + |cos|) times the width. At 45 degrees a 100-pixel code needs about 141.4,
                    // truncated to 141; at 90 degrees it stays 100.
                    spaceWidth = (float)Math.Abs(sinRotate) * bitMap.Width + (float)Math.Abs(cosRotate) * bitMap.Width;

                }

                // The field is square and grows up and to the right from (x, y).
                Rectangle rect = new Rectangle(x, y, x + (int)spaceWidth, y + (int)spaceWidth);

                outputStream = new MemoryStream();

                pdfStamper = PdfStamper.CreateSignature(pdfReader, outputStream, '\0', getCreateSignatureTmpFile(), true);
                signatureApp = pdfStamper.SignatureAppearance;

                string signNameNew = null;
                if (!string.IsNullOrEmpty(signName))
                {
                    signNameNew = signName + "_QRCode";
                }
                else
                {
                    signNameNew = signatureApp.FieldName + "_QRCode";
                }

                int sameId = 1;
                while (signatureNames.Contains(signNameNew))
                {
                    signNameNew += sameId;
                    sameId++;
                }
                signatureApp.SetVisibleSignature(rect, page, signNameNew);
                signatureApp.SignatureGraphic = img;
                // The image is rotated inside the enlarged field; positive and negative angles
                // give the same field size, since the sizing uses the absolute angle.
                signatureApp.SignatureGraphic.RotationDegrees = rotate;
                signatureApp.SignatureGraphic.SetAbsolutePosition(rect.Left, rect.Bottom);
                signatureApp.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
                signatureApp.Acro6Layers = true;
                signatureApp.Layer2Text = "";

                PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);
                signatureApp.CryptoDictionary = dic;


                Dictionary<PdfName, int> sizeDic = new Dictionary<PdfName, int>();
                sizeDic.Add(PdfName.CONTENTS, SIGN_RANGE_SIZE * 2 + 2);
                signatureApp.PreClose(sizeDic);

                PdfDictionary dic2 = new PdfDictionary();
                dic2.Put(PdfName.CONTENTS, new PdfString("123456").SetHexWriting(true));
                // As in AddQRCode, /Contents gets a fixed short hex value instead of a signature.
                signatureApp.Close(dic2);

                byte[] b = new byte[outputStream.Length];
                outputStream.Seek(0, SeekOrigin.Begin);
                int readed = outputStream.Read(b, 0, 2048);
                while (readed < outputStream.Length)
                {
                    b[readed++] = Convert.ToByte(outputStream.ReadByte());
                }

                strB64 = Convert.ToBase64String(b);

            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
            }
            finally
            {
                if (null != pdfReader)
                    pdfReader.Close();
            }

            return strB64;
        }


        //生成二维码原图
        private Bitmap CreateQRCodeImage(String text, float zoomIn = 3)
        {
            // Encodes text as a QR bitmap in byte mode with error correction level M. zoomIn
            // becomes the module size in pixels after truncation to int, 3 by default.
            Bitmap bitMap = null;

            QRCodeEncoder encoder = new QRCodeEncoder();
            encoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;
            encoder.QRCodeScale = (int)zoomIn;
            encoder.QRCodeVersion = 0;
            encoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.M;
            bitMap = encoder.Encode(text);
            return bitMap;
        }

        private string GetSignName(PdfReader pdfReader, int xrefId)
        {
            // Maps a field object number to its signature name. The first field with that number
            // decides: a "_QF_" suffix is cut off ("Seal_QF_2" becomes "Seal"), and the result is
            // returned only if it is a signature name. Otherwise, or when nothing matches, "" is
            // returned.
            string signName = "";
            AcroFields af = pdfReader.AcroFields;
            if (null == af) return "";

            List<string> signatureNames = af.GetSignatureNames();
            List<PRAcroForm.FieldInformation> fieldList = pdfReader.AcroForm.Fields;

            PRAcroForm.FieldInformation field = null;
            int xref = 0;
            string name = null;
            String token = "_QF_";

            for (int i = 0; i < fieldList.Count; ++i)
            {
                field = fieldList[i];
                xref = field.Ref.Number;
                name = field.Name;

                // Field object numbers come from each field's indirect reference, the same numbers
                // reported as <xrefId> in the signature lists.
                if (xref != xrefId) continue;
                if (name.Contains(token))
                {
                    int pos = name.IndexOf(token);
                    name = name.Substring(0, pos);
                }
                if (signatureNames.Contains(name))
                {
                    signName = name;
                }
                // The loop stops at the first matching number even when that field is not a
                // signature, so later fields are never checked.
                break;
            }
            return signName;
        }

        #endregion
       
        #region Office转换功能
        /**
        * 需要office支持
        * @srcFilePath office file
        * @dstFilePath ountput PDF file
        */
        public int ConvertWordToPdf(String srcFilePath, String dstFilePath)
        {
            // Wraps ConvertWordToPdfByPlugin. An exception it does not catch itself, such as
            // failing to start Word, becomes 2.
            int answer = 0;
            try
            {
                answer = ConvertWordToPdfByPlugin(srcFilePath, dstFilePath);
            }
            catch (Exception ex)
            {
                // Code 2 here mostly means the Word application object could not be created,
                // because errors after that are handled inside the plugin method.
                answer = 2;
                tgLog.logWrite(ex.Message);
            }
            return answer;
        }

        public int ConvertWordToPdfByPlugin(String sourceFilePath, String destFilePath)
        {
            // Create a new Microsoft Word application object
            int answer = 0;
            // Converts a document to PDF through Word automation. It opens the source, exports all
            // content optimised for print with Word bookmarks, and closes the document and quits
            // Word in every case. Returns 0 on success, 1 when opening fails, and 2 when the
            // export fails.
            Object oMissing = System.Reflection.Missing.Value;
            // A new Word instance is started on every call, and the finally block quits it, so no
            // instance outlives the call.
            MSWORD.Application appWord = new MSWORD.ApplicationClass();
            MSWORD.Document wordDoc = null;
            try
            {
                // C#otherType other missing类型的参数需声明为Type.Missing而不是null

                object objDocPath = sourceFilePath;
                MSWORD.WdExportFormat paramExportFormat = MSWORD.WdExportFormat.wdExportFormatPDF;
                // Every optional Open argument is passed as Missing.Value, which lets Word use its
                // defaults; COM optional parameters need that value rather than null.
                wordDoc = appWord.Documents.Open(ref objDocPath, ref oMissing, ref oMissing,
                ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                ref oMissing, ref oMissing, ref oMissing);

                if (null != wordDoc)
                {
                    MSWORD.WdExportOptimizeFor paramExportOptimizeFor = MSWORD.WdExportOptimizeFor.wdExportOptimizeForPrint;
                    MSWORD.WdExportRange paramExportRange = MSWORD.WdExportRange.wdExportAllDocument;
                    MSWORD.WdExportItem paramExportItem = MSWORD.WdExportItem.wdExportDocumentContent;
                    MSWORD.WdExportCreateBookmarks paramCreateBookmarks = MSWORD.WdExportCreateBookmarks.wdExportCreateWordBookmarks;
                    // answer is 1 while the export runs, so an exception during export becomes 2
                    // after the catch adds one, whereas an exception while opening stays at 0 + 1
                    // = 1.
                    answer = 1;
                    wordDoc.ExportAsFixedFormat(destFilePath, paramExportFormat, false, paramExportOptimizeFor,
                   paramExportRange, 0, 0,
                   paramExportItem, true, true,
                   paramCreateBookmarks, true, true, false, ref oMissing);
                    answer = 0;

                }
            }
            catch (Exception ex)
            {
                answer++;
                tgLog.logWrite(ex.Message);
            }
            finally
            {
                // The document is closed before Word quits; quitting with a document still open
                // could leave the process waiting.
                if (null != wordDoc)
                {
                    ((MSWORD._Document)wordDoc).Close(ref oMissing, ref oMissing, ref oMissing);
                    wordDoc = null;
                }
                if (null != appWord)
                {
                    appWord.Quit(ref oMissing, ref oMissing, ref oMissing);
                    appWord = null;
                }
            }
            return answer;
        }

        /**
         * 按模式生成缩略图
         * @mode HW：指定宽高  W：指定宽，高按比例  H：指定高，宽按比例  Cut：裁剪
         */
        private System.Drawing.Image MakeThumbnail(System.Drawing.Image originalImage, int width, int height, string mode)
        {
            // Draws originalImage into a new bitmap of the target size. "HW" uses width and height
            // as given, "W" keeps the aspect ratio from the width, "H" keeps it from the height,
            // and "Cut" crops the centre to the target ratio before scaling. Unknown modes act
            // like "HW". The caller owns the returned bitmap.
            int towidth = width;
            int toheight = height;
            int x = 0;
            int y = 0;
            int ow = originalImage.Width;
            int oh = originalImage.Height;

            switch (mode)
            {
                case "HW":
                    break;
                case "W":
                    // For 400x200 with width 100, the height becomes 200 * 100 / 400 = 50. Integer
                    // arithmetic truncates.
                    toheight = originalImage.Height * width / originalImage.Width;
                    break;
                case "H":
                    // For 400x200 with height 100, the width becomes 400 * 100 / 200 = 200.
                    towidth = originalImage.Width * height / originalImage.Height;
                    break;
                case "Cut":
                    // When the source is relatively wider than the target, its height is kept and
                    // its width trimmed evenly on both sides; otherwise its width is kept and its
                    // height trimmed.
                    if ((double)originalImage.Width / originalImage.Height > (double)towidth / toheight)
                    {
                        oh = originalImage.Height;
                        // For 400x200 into 100x100, the crop is 200x200 starting at x = (400 -
                        // 200) / 2 = 100, so the middle square is used.
                        ow = originalImage.Height * towidth / toheight;
                        y = 0;
                        x = (originalImage.Width - ow) / 2;
                    }
                    else
                    {
                        ow = originalImage.Width;
                        oh = originalImage.Width * height / towidth;
                        x = 0;
                        y = (originalImage.Height - oh) / 2;
                    }
                    break;
                default:
                    break;
            }

            // The new bitmap is cleared to transparent, so any area that DrawImage does not cover
            // stays see-through.
            System.Drawing.Image bitmap = new Bitmap(towidth, toheight);
            Graphics g = Graphics.FromImage(bitmap);
            g.InterpolationMode = InterpolationMode.High;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.Clear(Color.Transparent);
            g.DrawImage(originalImage, new System.Drawing.Rectangle(0, 0, towidth, toheight), new System.Drawing.Rectangle(x, y, ow, oh), GraphicsUnit.Pixel);
            g.Dispose();
            return bitmap;
        }

        /**
         * 将多页tif转换成pdf
         * @sourceFilePath tif文件
         * @destFilePath 目标pdf文件
         * @return 0：成功， 1：失败
         */
        public int ConvertTifToPdf(String sourceFilePath, String destFilePath)
        {
            // Turns each frame of a multi-page TIFF into PDF content. The page size comes from the
            // first frame plus a 10-point margin on each side, and every frame is added as a PNG
            // image. Returns 0 on success and 1 on failure, after logging.
            int answer = 0;
            string tifPath = sourceFilePath;
            Document doc = null;
            PdfWriter writer = null;
            System.Drawing.Image frameImage = null;
            System.Drawing.Image tifImage = null;
            try
            {
                tifImage = System.Drawing.Image.FromFile(tifPath);
                // The first frame dimension, normally pages for TIFF, decides both the frame count
                // and which frames SelectActiveFrame steps through.
                System.Guid frameGuid = (System.Guid)tifImage.FrameDimensionsList.GetValue(0);
                System.Drawing.Imaging.FrameDimension dimension = new System.Drawing.Imaging.FrameDimension(frameGuid);
                int frameCount = tifImage.GetFrameCount(dimension);
                for (int i = 0; i < frameCount; i++)
                {
                    tifImage.SelectActiveFrame(dimension, i);
                    // "HW" at the frame's own size copies the active frame into a separate bitmap,
                    // so it survives the next SelectActiveFrame call.
                    frameImage = MakeThumbnail(tifImage, tifImage.Width, tifImage.Height, "HW");
                    if (null == frameImage) return 1;

                    if (doc == null)
                    {
                        float margin = 10f;
                        Image firstImage = Image.GetInstance(frameImage, System.Drawing.Imaging.ImageFormat.Png);
                        // A 600x800 first frame gives a 620x820 page with 10-point margins. Later
                        // frames use the same page size, whatever their own size.
                        doc = new Document(new Rectangle(firstImage.Width + 2 * margin, firstImage.Height + 2 * margin), margin, margin, margin, margin);
                        writer = PdfWriter.GetInstance(doc, new FileStream(destFilePath, FileMode.Create, FileAccess.Write));
                        doc.Open();
                    }
                    Image pageImage = Image.GetInstance(frameImage, System.Drawing.Imaging.ImageFormat.Png);
                    // Frames are added in order, and the document places each one below the
                    // previous or on a new page as space runs out.
                    doc.Add(pageImage);
                    frameImage.Dispose();
                }
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                answer = 1;
            }
            // Cleanup runs after the try block, so the output is closed on the normal path and
            // after a logged exception.
            if (null != tifImage) tifImage.Dispose();
            if (doc != null && doc.IsOpen())
            {
                doc.Close();
            }
            if (null != writer)
            {
                writer.Close();
            }
            return answer;
        }

        /**
         * 将单张图片转换成pdf
         * @sourceFilePath 图片文件
         * @destFilePath 目标pdf文件
         * @return 0：成功， 1：失败
         */
        public int ConvertPicToPdf(String sourceFilePath, String destFilePath)
        {
            // Writes a single image into a new PDF whose one page is the image size plus a
            // 10-point margin on each side, so a 300x200 image gives a 320x220 page. Returns 0 on
            // success and 1 on failure.
            int answer = 0;
            Document doc = null;
            PdfWriter writer = null;
            try
            {
                float margin = 10f;
                Image img = Image.GetInstance(sourceFilePath);
                // The page is sized from the image's own width and height, so the image fits
                // without scaling.
                doc = new Document(new Rectangle(img.Width + 2 * margin, img.Height + 2 * margin), margin, margin, margin, margin);
                writer = PdfWriter.GetInstance(doc, new FileStream(destFilePath, FileMode.Create, FileAccess.Write));
                doc.Open();
                doc.NewPage();
                doc.Add(img);
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                answer = 1;
            }
            finally
            {
                if (doc != null && doc.IsOpen())
                {
                    doc.Close();
                }
                if (null != writer)
                {
                    writer.Close();
                }
            }
            return answer;
        }

        /**
         * 需要WPS支持
         * @sourceFilePath wps文件
         * @destFilePath 目标pdf文件
         * @return 0：成功， 1：失败
         */
        public int ConvertWPSToPdf(String sourceFilePath, String destFilePath)
        {
            // Converts a document to PDF by late-bound COM automation of the application
            // registered under the ProgID below. It opens the file, calls its ExportPdf method,
            // and then kills matching processes of that application. Returns 0 on success and 1
            // when any COM step throws.
            int answer = 0;
            try
            {
                object[] args = new object[1];
                string progId = "Wps.Application";
                // Looking the type up by ProgID keeps a compile-time reference out of this
                // assembly. If the ProgID is not registered, wpsType is null, CreateInstance
                // throws, and the method returns 1.
                Type wpsType = Type.GetTypeFromProgID(progId);
                object wpsApp = Activator.CreateInstance(wpsType);
                args[0] = true;
                // The application is made visible before any document is opened.
                wpsType.InvokeMember("Visible", System.Reflection.BindingFlags.SetProperty, null, wpsApp, args);
                object documents = wpsType.InvokeMember("Documents", System.Reflection.BindingFlags.GetProperty, null, wpsApp, null);

                // Open takes 15 positional arguments. Only the path and index 11 are set, and the
                // rest are passed as null.
                args = new object[15];
                args[0] = sourceFilePath;
                args[11] = true;
                object document = wpsType.InvokeMember("Open", System.Reflection.BindingFlags.InvokeMethod, null, documents, args);

                args = new object[3];
                args[0] = destFilePath;
                // ExportPdf takes three arguments, and only the destination path is set.
                wpsType.InvokeMember("ExportPdf", System.Reflection.BindingFlags.InvokeMethod, null, document, args);
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                answer = 1;
            }

            // 关闭打开该文档的wps进程
            Process[] processes = Process.GetProcesses();
            // Processes are checked whether or not the export succeeded, so a hung instance is
            // also ended.
            foreach (Process process in processes)
            {
                if ("wps" == process.ProcessName)
                {
                    string title = process.MainWindowTitle;
                    // The file name is the text after the last backslash. If the path has no
                    // backslash after its first character, fileName stays "" and every process
                    // with that name matches the title test.
                    int pos = sourceFilePath.LastIndexOf("\\");
                    string fileName = "";
                    if (pos > 0)
                    {
                        fileName = sourceFilePath.Substring(pos + 1, sourceFilePath.Length - pos - 1);
                    }
                    // A process is killed when its main window title contains the file name, so
                    // other windows showing the same name are killed as well.
                    if (title.Contains(fileName))
                    {
                        process.Kill();
                    }
                }
            }
            return answer;
        }
        #endregion

        #region 获取签章hash值
        /**
         * 获取pdf文件签章区域hash值， 主要用于文档摘要签章
         * @return 文档摘要hash
         */
        public string GetFileContentHash()
        {
            // Returns the Base64 SHA-1 of the pending signature's byte range, as computed by
            // m_signInfo. It is the digest to sign when the signer works on a hash instead of the
            // content. It needs CreateSignStamper to have run; otherwise the call fails and
            // returns "".
            string hashB64 = "";
            try
            {
                // The same byte range as GetFileContent, hashed in a stream instead of being
                // buffered.
                Stream rangeStream = m_signatureAppearance.GetRangeStream();

                // 写数据流过程会改变流位置
                rangeStream.Seek(0, SeekOrigin.Begin);

                // The hash runs on the stream directly, so the document is never held in memory as
                // a whole.
                byte[] hashBytes = m_signInfo.ComputeHashSHA1(rangeStream);
                hashB64 = Convert.ToBase64String(hashBytes);
                rangeStream.Close();
 
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return "";
            }
            return hashB64;
        }

        /**
         * 获取pdf文件签章区域hash值
         * @filePath  pdf文件
         * @xrefId 签章编号
         * @return 文档摘要hash
         */
        public string GetFileContentHashEx(System.String filePath, int xrefId)
        {
            // Returns the Base64 SHA-1 over the byte range of a signature already in filePath,
            // found by field object number. Returns "" when the file has no form, the number is
            // not a signature, or reading fails.
            string hashB64 = "";
            PdfReader pdfReader = null;
            FileStream fs = null;
            try
            {
                // Only the hashing routine of Signature is needed, so an empty instance is created
                // when none is loaded and kept in m_signInfo afterwards.
                if (m_signInfo == null) m_signInfo = new Signature();

                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm) return "";

                AcroFields af = pdfReader.AcroFields;
                String signName = null;

                // 通过编号获取签章名称
                signName = GetSignName(pdfReader, xrefId);
                if (String.IsNullOrEmpty(signName)) return "";

                PdfDictionary v = af.GetSignatureDictionary(signName);
                // The ranges come from the signature's /ByteRange, as in GetFileContentEx, so the
                // hash covers exactly the bytes that the signature protects.
                PdfArray ba = v.GetAsArray(PdfName.BYTERANGE);
                long[] gaps = ba.AsLongArray();

                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                TGTextSharp.text.io.RandomAccessSourceFactory rasf = new TGTextSharp.text.io.RandomAccessSourceFactory();
                TGTextSharp.text.io.IRandomAccessSource rg = rasf.CreateRanged(rasf.CreateSource(fs), gaps);
                Stream rangeStream = new TGTextSharp.text.io.RASInputStream(rg);

                // 写数据流过程会改变流位置
                rangeStream.Seek(0, SeekOrigin.Begin);

                byte[] hashBytes = m_signInfo.ComputeHashSHA1(rangeStream);
                hashB64 = Convert.ToBase64String(hashBytes);
                rangeStream.Close();

            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return "";
            }
            finally
            {
                if (null != pdfReader) pdfReader.Close();
                if (null != fs) fs.Close();
            }
            return hashB64;
        }

        #endregion

        #region 添加水印
        /**
         * 取到手写板签章信息
         * @filePath  pdf文件
         * @page 起始页
         * @type 签章类型
         * @return 签章信息
         */
        public string GetSignatureByFilter(String filePath, String page, String type)
        {
            // Lists signatures as <signatures> XML, filtered by pages and seal type. The page text
            // is expanded by Signature.GetPageNums against the page count, with empty or "0"
            // meaning all pages, and type is matched as in GetSignInfo and GetSignInfoOld, with
            // empty or "0" meaning any type. Returns "" for an empty path, a file without a form,
            // or an error.
            if (string.IsNullOrEmpty(filePath)) return "";

            PdfReader pdfReader = null;
            StringBuilder info = new StringBuilder();
            Int32[] pages = null;
            Signature sig = null;
            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm) return "";

                // A null or empty page becomes "0", which leaves pages null, so both signature
                // readers skip the page check.
                if (string.IsNullOrEmpty(page)) page = "0";
                if (page.CompareTo("0") != 0)
                {
                    sig = new Signature();
                    sig.PosPage = page;
                    // Signature's page parser turns the PosPage text into concrete page numbers,
                    // bounded by the document's page count.
                    pages = sig.GetPageNums(pdfReader.NumberOfPages);
                }

                AcroFields af = pdfReader.AcroFields;
                List<string> signatureNames = af.GetSignatureNames();
                List<PRAcroForm.FieldInformation> fieldList = pdfReader.AcroForm.Fields;

                PRAcroForm.FieldInformation field = null;
                String name = null;
                int xrefId = 0;

                info.Append("<signatures>");
                string signInfoStr = null;
                for (int i = 0; i < fieldList.Count; ++i)
                {
                    field = fieldList[i];
                    xrefId = field.Ref.Number;
                    name = field.Name;
                    if (!signatureNames.Contains(name)) continue;
                    if (name.Contains("_QF_")) continue;
                    if (name.Contains("_QRCode")) continue;

                    // Filters are applied inside the readers, so a rejected signature contributes
                    // an empty string and nothing is appended.
                    signInfoStr = GetSignInfo(af, name, xrefId, pages, type);
                    if (string.IsNullOrEmpty(signInfoStr))
                        signInfoStr = GetSignInfoOld(af, name, xrefId, pages, type);
                    info.Append(signInfoStr);
                }
                info.Append("</signatures>");

            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return "";
            }
            finally
            {
                if (null != pdfReader)
                    pdfReader.Close();
            }

            return info.ToString();
        }

        public int AddWaterMark(String fileName, String outPath, String imgB64, int x, int y)
        {

            // Stamps one semi-transparent image, rotated 45 degrees, at (x, y) on every page, and
            // writes the result to outPath. The image arrives as Base64 and is redrawn, then given
            // an alpha of 0.4. Returns 0 on success, 1 when no image can be built, and 9 on an
            // exception.
            PdfReader pdfReader = null;
            PdfStamper pdfStamper = null;
            FileStream outStream = null;

            int answer = 0;

            try
            {
                pdfReader = new PdfReader(fileName, m_pdfPassword);

                if (null == pdfReader) return 2;
                float pageRight = pdfReader.GetPageSize(1).Right;
                float hight = pdfReader.GetPageSize(1).Top;


                byte[] arr = Convert.FromBase64String(imgB64);
                MemoryStream ms = new MemoryStream(arr, 0, arr.Length);
                System.Drawing.Image img = System.Drawing.Image.FromStream(ms);
                
                // Redrawing at the same size in "HW" mode gives a fresh bitmap to apply the alpha
                // to.
                img = MakeThumbnail(img, img.Width, img.Height, "HW");

                // 对图片的透明度进行加工，这样可以防止把页面背景的黑色也看作是透明的
                SES_ESPictrueInfo picInfo = new SES_ESPictrueInfo();
                // The alpha is applied to every pixel of the redrawn bitmap, so the page content
                // shows through the watermark.
                img = picInfo.opacityImgalpha(img, img.Width, img.Height, 0, 0, 0.4f);

                Image image = Image.GetInstance(img, System.Drawing.Imaging.ImageFormat.Png);

                if (null == image) return 1;

                // Rotation turns the image about its placement, and (x, y) is the lower-left point
                // in page units.
                image.RotationDegrees = 45;
                image.SetAbsolutePosition(x, y);

                outStream = new FileStream(outPath, FileMode.Create);
                pdfStamper = new PdfStamper(pdfReader, outStream);

                PdfContentByte over;
                // The same image object is added to each page's over-content, so the watermark
                // sits above the existing page content.
                for (int i = 1; i <= pdfReader.NumberOfPages; i++)
                {
                     over = pdfStamper.GetOverContent(i);
                     over.AddImage(image);
                }

            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                answer = 9;
            }
            finally
            {
                // Closing the stamper writes the output file. It is closed before the reader and
                // the file stream that it depends on.
                if(null != pdfStamper)
                    pdfStamper.Close();
              
                if (null != pdfReader)
                    pdfReader.Close();

                if (null != outStream)
                    outStream.Close();
            } 
            return answer;
        }

        //2019-01-04 扩展按页添加图片水印
        public int AddWaterMarkByPage(String fileName, String outPath, String imgB64, int x, int y, int page, float alpha, int rotate)
        {
            // Like AddWaterMark, but for one page, with the caller's alpha and rotation. Returns 0
            // on success, 1 when no image can be built, 4 when page exceeds the page count, and 9
            // on an exception.
            PdfReader pdfReader = null;
            PdfStamper pdfStamper = null;
            FileStream outStream = null;

            int answer = 0;

            try
            {
                pdfReader = new PdfReader(fileName, m_pdfPassword);

                if (null == pdfReader) return 2;
                float pageRight = pdfReader.GetPageSize(1).Right;
                float hight = pdfReader.GetPageSize(1).Top;


                byte[] arr = Convert.FromBase64String(imgB64);
                MemoryStream ms = new MemoryStream(arr, 0, arr.Length);
                System.Drawing.Image img = System.Drawing.Image.FromStream(ms);

                img = MakeThumbnail(img, img.Width, img.Height, "HW");

                // 对图片的透明度进行加工，这样可以防止把页面背景的黑色也看作是透明的
                SES_ESPictrueInfo picInfo = new SES_ESPictrueInfo();
                // alpha is passed straight to opacityImgalpha, replacing the fixed 0.4 that
                // AddWaterMark uses.
                img = picInfo.opacityImgalpha(img, img.Width, img.Height, 0, 0, alpha);

                Image image = Image.GetInstance(img, System.Drawing.Imaging.ImageFormat.Png);

                if (null == image) return 1;

                image.RotationDegrees = rotate;
                image.SetAbsolutePosition(x, y);

                outStream = new FileStream(outPath, FileMode.Create);
                pdfStamper = new PdfStamper(pdfReader, outStream);

                // When page is out of range the method returns 4, but outPath has already been
                // opened. The finally block still closes the stamper, so outPath receives a copy
                // without the image.
                if (page <= pdfReader.NumberOfPages)
                {
                    PdfContentByte over = pdfStamper.GetOverContent(page);
                    over.AddImage(image);
                }
                else
                    return 4;

            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                answer = 9;
            }
            finally
            {
                if (null != pdfStamper)
                    pdfStamper.Close();

                if (null != pdfReader)
                    pdfReader.Close();

                if (null != outStream)
                    outStream.Close();
            }
            return answer;
        }
        #endregion

        #region 合并pdf
        /**
         * 获取merge信息，多个签字的情况需要合并签名文件
         */
        public String GetMergeInfo()
        {
            // Serialises the recorded signatures as <SignaturePdf> XML for mergePdf. Each entry
            // gets its merge result from Signature.SignMergeInfo. A later entry with the same
            // certificate Base64 as an earlier one reuses that entry's MergeSignResult instead of
            // signing again. Returns "" when nothing is recorded.
            if (null == m_mergeSignInfo || m_mergeSignInfo.Count <= 0) return "";

            StringBuilder info = new StringBuilder();
            Signature sigTemp = null;
            Signature sigTemp2 = null;
            info.Append("<SignaturePdf>");
            for (int i = 0; i < m_mergeSignInfo.Count; i++)
            {
                sigTemp = m_mergeSignInfo[i];

                // The first entry always computes its merge signature, because there is no earlier
                // entry to copy from.
                if (i == 0)
                {
                    sigTemp.SignMergeInfo();
                }
                else
                {
                    bool isSame = false;

                    for (int j = 0; j < i; j++)
                    {
                        sigTemp2 = m_mergeSignInfo[j];
                        // Certificates are compared as exact Base64 strings, so the same
                        // certificate in a different encoding is treated as a different signer.
                        if (sigTemp.CertB64.CompareTo(sigTemp2.CertB64) == 0)
                        {
                            sigTemp.MergeSignResult = sigTemp2.MergeSignResult;
                            isSame = true;
                            break;
                        }
                    }

                    if (!isSame)
                    {
                        // Only a first-seen certificate triggers SignMergeInfo. Three signatures
                        // by two certificates run it twice.
                        sigTemp.SignMergeInfo();
                    }
                }

                // The XML is appended in recording order, the order in which mergePdf replays the
                // signatures.
                info.Append(sigTemp.GetMergeXMLString());
            }
            info.Append("</SignaturePdf>");

            return info.ToString();
        }

        /**
         * 清除merge信息
         */
        public int ClearMergeInfo()
        {
            // Empties the merge list; the next AddSignData starts a new merge set with range 0.
            m_mergeSignInfo.Clear();
            return 0;
        }


        /**
          *使用此参考： http://itextpdf.com/sites/default/files/downloads/itext_in_action_2nd_edition_sample_chapter_8_pdf_signatures.pdf
          */
        public int mergePdf(String fileName, String password, String mergeInfo, String resultFilePath)
        {
            // Replays the signatures described in mergeInfo onto fileName, one incremental
            // signature per <signature> element, and writes the final PDF to resultFilePath. Each
            // round reopens the previous round's output, stamps with the stored merge range, and
            // inserts the stored merge signature. It returns SetReader's code if the source cannot
            // be opened, a positive code from a failing round, 1035 on an exception, and 0 on
            // success.
            int answer = 0;
            // 2016-07-13 判断文件是否异常（防止坏损文件）
            if (0 != (answer = SetReader(fileName, password))) return answer;

            FileStream outStream = null;
            try
            {
                // set merge data
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(mergeInfo);
                // Only direct <signature> children of the <SignaturePdf> root are replayed, in
                // document order.
                XmlNodeList nodeList = doc.SelectNodes("/SignaturePdf/signature");
                String needMergeHash = null;
                for (int i = 0; i < nodeList.Count; i++)
                {
                    m_signInfo = new Signature();
                    // An element that fails to load is skipped. needMergeHash is then not updated,
                    // so from the second element on, the next round starts from the last
                    // successful output.
                    if (m_signInfo.LoadMergeByXML((XmlElement)nodeList[i]) > 0) continue;
		    
                    // 外部文件时，需上级回写签章结果
                    if (i > 0 && 0 != SetReaderByte(needMergeHash)) continue;

                    // From the second element on, SetReaderByte reloads the Base64 output of the
                    // previous round before this stamper is created. If the first element failed,
                    // needMergeHash is still null, and every later round is skipped as well.
                    if (m_stamp != null)
                    {
                        m_stamp.Close();
                        m_stamp.Dispose();
                    }
                    StreamOutputRelease();
                    m_streamOutput = CreateBufferedStream();

                    // Append mode keeps each earlier round's signature intact as its own revision.
                    m_stamp = PdfStamper.CreateSignature(m_reader, m_streamOutput, '\0', getCreateSignatureTmpFile(), true);
                    m_signatureAppearance = m_stamp.SignatureAppearance;

                    int ret = 0;
                    if ((ret = m_signInfo.CreateSignStamper(m_signatureAppearance, m_stamp)) > 0)
                        return ret;

                    // set signature area size
                    Dictionary<PdfName, int> sizeDic = new Dictionary<PdfName, int>();
                    sizeDic.Add(PdfName.CONTENTS, (SIGN_RANGE_SIZE * 2 + 2));
                    // The PreClose overload with the merge range places the byte range as
                    // recorded, so the stored merge signature matches the bytes produced here.
                    m_signatureAppearance.PreClose(sizeDic, true, m_signInfo.MergeRange);

                    // The true flag keeps replayed signatures out of m_mergeSignInfo, so merging
                    // does not grow the list it came from.
                    if ((ret = AddSignData(m_signInfo.MergeSignResult, m_signInfo.MergeHashB64, true)) > 0)
                        return ret;

                    // The Base64 output carries the signed file into the next round and, after the
                    // last round, into the result file.
                    needMergeHash = GetOutputB64();

                }

                // 写文件
                outStream = new FileStream(resultFilePath, FileMode.Create, FileAccess.Write);
                // If no round succeeded, needMergeHash is null, Convert.FromBase64String throws,
                // and the method returns 1035 without writing anything to the result file.
                byte[] bStream = Convert.FromBase64String(needMergeHash);
                outStream.Write(bStream, 0, bStream.Length);
                outStream.Flush();
            }
            catch (Exception e)
            {
                // The stamper reference is cleared on failure, like in CreateSignStamper.
                m_stamp = null;
                tgLog.logWrite(e.Message);
                return 1035;
            }
            finally
            {
                if (null != outStream) outStream.Close();
                
            }
            return 0;
        }

        /**
         * 合并两个pdf文件
         * @srcFile1 第一个pdf文件
         * @srcFile2 第二个pdf文件
         * @dstFile 合并后的pdf文件
         * @return 0：成功， 非0：失败
         */
        public int MergePdfFile(String srcFile1, String srcFile2, String dstFile)
        {
            // Copies all pages of srcFile1 and then srcFile2 into a new dstFile; a null or empty
            // source is skipped. Returns 1036 when copying fails and 0 otherwise.
            PdfReader pdfReader = null;
            // The output file is created before the try block, so dstFile is truncated even when
            // the sources turn out to be unreadable.
            FileStream outStream = new FileStream(dstFile, FileMode.Create, FileAccess.Write);
            Document document = new Document(PageSize.A4);
            PdfCopy pdfCopy = new PdfCopy(document, outStream);
            document.Open();
            PdfCopy.PageStamp pageStamp = null;
            PdfImportedPage importedPage = null;
            try
            {
                List<string> fileList = new List<string>();
                fileList.Add(srcFile1);
                fileList.Add(srcFile2);
                foreach (string file in fileList)
                {
                    if (string.IsNullOrEmpty(file)) continue;

                    // Only one reader is open at a time; the previous file's reader is closed
                    // before the next one opens.
                    if (null != pdfReader) pdfReader.Close();
                    pdfReader = new PdfReader(file, m_pdfPassword);
                    for (int page = 1; page <= pdfReader.NumberOfPages; page++)
                    {
                        importedPage = pdfCopy.GetImportedPage(pdfReader, page);
                        pageStamp = pdfCopy.CreatePageStamp(importedPage);
                        // The page stamp is created and altered without adding content, and the
                        // imported page is then added in its original size.
                        pageStamp.AlterContents();
                        pdfCopy.AddPage(importedPage);
                    }
                }
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return 1036;
            }
            finally
            {
                if (document.IsOpen()) document.Close();
                if (null != pdfReader) pdfReader.Close();
                if (null != outStream) outStream.Close();
            }
            return 0;
        }

        //使用RFC3161时间戳服务器添加时间戳
        public string AddTimestamp(string signRes, string tsURL)
        {
            // Adds an RFC 3161 timestamp to a PKCS#7. The timestamp authority at tsURL is asked
            // for a token over the SHA-1 of the first signer's signature value, and the token
            // becomes an unsigned attribute of that signer. Returns the new PKCS#7 as Base64, or
            // "" for empty input, no token, or any error.
            string p7b64 = "";
            if (string.IsNullOrEmpty(signRes) || string.IsNullOrEmpty(tsURL)) return p7b64;

            try
            {
                byte[] signedBytes = Convert.FromBase64String(signRes);
                CmsSignedData s = new CmsSignedData(signedBytes);
                //Add Timestamp
                SignerInformationStore signers = s.GetSignerInfos();

                byte[] signatureP7S = null;
                SignerInformation information = null;
                // Only the first signer is taken. A PKCS#7 without signers leaves information null
                // and ends in the catch with "".
                foreach (SignerInformation info in signers.GetSigners())
                {
                    information = info;
                    break;

                }
                // The timestamp covers the signature value itself, not the signed content, as
                // signature timestamps in CMS require.
                signatureP7S = information.GetSignature();

                // A null vector means the timestamp request failed, and the method returns ""
                // without changing anything.
                Asn1EncodableVector timestampAttributeVector = GetTimestamp(signatureP7S, tsURL);
                if (null == timestampAttributeVector)
                {
                    return "";
                }

                // ReplaceUnsignedAttributes sets the signer's whole unsigned attribute table to
                // the single timestamp attribute, so any earlier unsigned attributes are dropped.
                AttributeTable unsignedAttributeTable = new AttributeTable(timestampAttributeVector);
                information = SignerInformation.ReplaceUnsignedAttributes(information, unsignedAttributeTable);
                List<SignerInformation> infoList = new List<SignerInformation>();
                infoList.Add(information);

                // The rebuilt signer store holds just this one signer, so the re-encoded PKCS#7
                // carries only the first signer.
                s = CmsSignedData.ReplaceSigners(s, new SignerInformationStore(infoList));
                p7b64 = Convert.ToBase64String(s.GetEncoded());
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return "";
            }

            return p7b64;
        }

        /**
         * 获取时间戳
         * @signature P7签名
         * @timestampUrl 时间戳服务器地址
         */
        private Asn1EncodableVector GetTimestamp(byte[] signature, String timestampUrl)
        {
            // Requests a timestamp token for signature and wraps it as a CMS attribute: a SEQUENCE
            // of the signature timestamp OID and a SET holding the token. Returns a vector with
            // that one attribute, or null after logging when hashing, the request, or parsing
            // fails.
            try
            {
                // The imprint sent to the authority is the SHA-1 of the signature bytes, so the
                // authority must accept SHA-1 imprints.
                HashAlgorithm sha1 = new SHA1CryptoServiceProvider();
                sha1.TransformBlock(signature, 0, signature.Length, signature, 0);
                sha1.TransformFinalBlock(signature, 0, 0);

                byte[] signatureHash = sha1.Hash;
                tgLog.logWrite(System.BitConverter.ToString(signatureHash));

                // The client is created without a user name or password, so the authority has to
                // allow anonymous requests.
                ITSAClient tsaClient = new TSAClientBouncyCastle(timestampUrl, null, null);

                Asn1InputStream stream = new Asn1InputStream(new MemoryStream(tsaClient.GetTimeStampToken(signatureHash)));
                Asn1EncodableVector timestampAttributeVector = new Asn1EncodableVector();
                Asn1EncodableVector timestampBuilder = new Asn1EncodableVector();

                // Attribute layout: the OID first, then a SET with the token's ASN.1 sequence,
                // wrapped in a DER SEQUENCE as CMS attributes require.
                timestampBuilder.Add(PkcsObjectIdentifiers.IdAASignatureTimeStampToken);
                Asn1Sequence timestampToken = (Asn1Sequence)stream.ReadObject();
                timestampBuilder.Add(new DerSet(timestampToken));
                timestampAttributeVector.Add(new DerSequence(timestampBuilder));

                return timestampAttributeVector;
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return null;
            }
        }

        /**
         * 获取合并后的签章Hash
         */
        public String GetMergeHash()
        {
            // Returns the current m_signInfo's merge hash, or "" when none is loaded.
            if (null != m_signInfo) return m_signInfo.MergeHashB64;
            return "";
        }

        /**
         * 添加合并后的签章数据
         * @param signResult 签章数据
         */
        public int AddMergeSignData(String signResult)
        {
            // Stores an externally computed merge signature on the current m_signInfo. Without one
            // it does nothing and still returns 0.
            if (null != m_signInfo) m_signInfo.MergeSignResult = signResult;
            return 0;
        }

        /**
         * 获取pdf文档页数
         * @filePath pdf文件
         * @return 页数
         */
        public int GetPageNum(string filePath)
        {
            // Returns the page count, or 0 when the file cannot be opened with the stored
            // password.
            PdfReader pdfReader = null;
            int pageNum = 0;
            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                pageNum = pdfReader.NumberOfPages;
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
            }
            finally
            {
                if (null != pdfReader)
                    pdfReader.Close();
            }
            return pageNum;
        }
        
        #endregion

        #region 过时接口

        /**
       * 获取pdf文档中所有有关数字签章的信息。（只限平台签章）
         * @filePath  pdf文件
         * @return 签章用户信息，格式：CN=xxx,serialNum=xxx;
        */
        public string GetAllSignatureOld(String filePath)
        {
            // Returns one "CN=name,serialNum=hex;" segment per listed signature, so two signers
            // give "CN=A,serialNum=1f;CN=B,serialNum=2a;". Fields are filtered as in
            // GetAllSignature. Returns "" when nothing is found or the file cannot be read.
            if (String.IsNullOrEmpty(filePath)) return "";

            PdfReader pdfReader = null;
            string accountInfo = "";

            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm) return "";

                AcroFields af = pdfReader.AcroFields;
                List<string> signatureNames = af.GetSignatureNames();
                List<PRAcroForm.FieldInformation> fieldList = pdfReader.AcroForm.Fields;

                PRAcroForm.FieldInformation field = null;
                String name = null;
                int xrefId = 0;
                String signInfoStr = null;
                for (int i = 0; i < fieldList.Count; ++i)
                {
                    field = fieldList[i];
                    xrefId = field.Ref.Number;
                    name = field.Name;
                    if (!signatureNames.Contains(name)) continue;
                    if (name.Contains("_QF_")) continue;
                    if (name.Contains("_QRCode")) continue;

                    signInfoStr = GetSignInfo(af, name, xrefId);
                    if (string.IsNullOrEmpty(signInfoStr))
                        signInfoStr = GetSignInfoOld(af, name, xrefId);
                    if (!string.IsNullOrEmpty(signInfoStr))
                    {
                        // 取依赖用户信息
                        XmlDocument doc = new XmlDocument();
                        // Each entry is parsed back from the XML that the signature readers
                        // produced. A fingerprint field's plain contact text would not parse, and
                        // the catch would end the scan.
                        doc.LoadXml(signInfoStr);
                        string certcn = XmlUtil.GetSingleNodeText(doc, @"signInfo/certcn");
                        string certsn = XmlUtil.GetSingleNodeText(doc, @"signInfo/certsn");

                        // Both branches append the same segment; the first one simply starts from
                        // an empty string.
                        if (accountInfo == "")
                            accountInfo = "CN=" + certcn + ",serialNum=" + certsn + ";";
                        else
                            accountInfo = accountInfo + "CN=" + certcn + ",serialNum=" + certsn + ";";
                    }
                }
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
            }
            finally
            {
                if (null != pdfReader)
                    pdfReader.Close();
            }

            return accountInfo;

        }


        #endregion

        #region 获取签署状态

        public int GetSignatureProgress()
        {
            // Gives the scan progress as a percentage. When the total is 0 or 1, which includes no
            // scan running because the scans reset the total to 0, it reports 100.
            Int32 progress = 100;
            if (m_totalProgress > 1)
            {
                // Integer arithmetic truncates: field 2 of 3 gives 100 * 2 / 3 = 66.
                progress = 100 * m_currentProgress / m_totalProgress;
            }
            return progress;
        }
        #endregion

        #region 删除所有印章

        public int DeleteAllSignature(String filePath, String xrefIds)
        {
            // Removes each signature listed in xrefIds, separated by ';', by overwriting filePath
            // with that field's extracted revision, and then clears the merge list. Unlike
            // DeleteSignature it checks neither the signer nor whether the signature is the last
            // one. Returns 9 on an exception, with deletions already written kept, and 0
            // otherwise.
            PdfReader pdfReader = null;
            try
            {
                // "12;15" removes the field with object number 12 and then 15. A trailing ';'
                // gives an empty entry, int.Parse throws, and the method returns 9.
                String[] xrefList = xrefIds.Split(';');
                int idCount = xrefList.Length;
                for (int i = 0; i < idCount; i++)
                {
                    if (null != pdfReader) pdfReader.Close();
                    // The file is reopened for every id, because the previous deletion rewrote it.
                    pdfReader = new PdfReader(filePath, m_pdfPassword);
                    if (null == pdfReader) return 1;
                    // A file without a form stops the loop, and the method still returns 0.
                    if (null == pdfReader.AcroForm) //此pdf文件不存在或是空文件
                    {
                        break;
                    }

                    AcroFields af = pdfReader.AcroFields;
                    List<string> signatureNames = af.GetSignatureNames();
                    List<PRAcroForm.FieldInformation> fieldList = pdfReader.AcroForm.Fields;

                    String signName = null;

                    // An id that is not a signature, or no longer exists after an earlier
                    // deletion, is skipped.
                    signName = GetSignName(pdfReader, int.Parse(xrefList[i]));
                    if (String.IsNullOrEmpty(signName)) continue;

                    // 不需要判断签名算法，直接删除

                    Stream outputStream = af.ExtractLastRevision(signName);

                    // 读取缓存中的数据
                    if (null == outputStream) continue;
                    byte[] b = new byte[outputStream.Length];
                    outputStream.Seek(0, SeekOrigin.Begin);
                    int readed = outputStream.Read(b, 0, 2048);
                    while (readed < outputStream.Length)
                    {
                        b[readed++] = Convert.ToByte(outputStream.ReadByte());
                    }

                    // 关闭当前文档
                    pdfReader.Close();

                    // 写入原始文件
                    FileStream fsoutput = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                    // The reader was closed just before, so FileMode.Create can replace filePath.
                    fsoutput.Write(b, 0, b.Length);
                    fsoutput.Flush();
                    fsoutput.Close();
                }
                // The merge list is cleared whole rather than entry by entry, since any recorded
                // signature may have been removed.
                if (null != pdfReader)
                    pdfReader.Close();

                // 2016 -1-6 解决外部触发删除印章时的合并pdf错误（复制的印章pdf上的markComment）
                m_mergeSignInfo.Clear();

            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                if (null != pdfReader) pdfReader.Close();
                return 9;
            }
            return 0;
        }

        #endregion

        #region 插入图片
        public int AddSignImage(String sourceFilePath, String despeFilePath, String infos)
        {

            // Stamps images into the page boxes listed in infos, writing the result to
            // despeFilePath. Each ';'-separated entry is "page,x,y,width,height,imagePath", the
            // image is scaled to fit, and the image file is deleted once placed. Returns 0 on
            // success and 9 on an exception.
            PdfReader pdfReader = null;
            PdfStamper pdfStamper = null;
            FileStream outStream = null;

            int answer = 0;

            try
            {
                pdfReader = new PdfReader(sourceFilePath, m_pdfPassword);

                if (null == pdfReader) return 2;

                outStream = new FileStream(despeFilePath, FileMode.Create);
                pdfStamper = new PdfStamper(pdfReader, outStream);

                String[] infoList = infos.Split(';');
                int infoCount = infoList.Length;
                for (int i = 0; i < infoCount; i++)
                {
                    string info = infoList[i];
                    string[] infoparams = info.Split(',');
                    // Entries without exactly six parts are skipped, including ones whose image
                    // path contains a comma.
                    if (infoparams.Length != 6) continue;
                    int pageno = int.Parse(infoparams[0]);
                    // The box is inset a little: "1,100,200,50,40,path" puts the image at
                    // (101.5,199.5) and fits it into 47 by 38, keeping its aspect ratio.
                    float posx = float.Parse(infoparams[1]) + 1.5f;
                    float posy = float.Parse(infoparams[2]) - 0.5f;
                    float width = float.Parse(infoparams[3]) - 3f;
                    float hight = float.Parse(infoparams[4]) - 2f;
                    string filePath = infoparams[5];

                    float pageRight = pdfReader.GetPageSize(pageno).Right;
                    float pageTop = pdfReader.GetPageSize(pageno).Top;

                    Image image = Image.GetInstance(filePath);

                    if (null == image) return 1;

                    // ScaleToFit keeps the aspect ratio, so the image may fill only one dimension
                    // of the box.
                    image.ScaleToFit(width, hight);
                    image.SetAbsolutePosition(posx, posy);
                    PdfContentByte over;

                    over = pdfStamper.GetOverContent(pageno);
                    over.AddImage(image);

                    // The source image file is deleted right after it is placed, so a failure on a
                    // later entry leaves earlier images already removed.
                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                answer = 9;
            }
            finally
            {
                if (null != pdfStamper)
                    pdfStamper.Close();

                if (null != pdfReader)
                    pdfReader.Close();

                if (null != outStream)
                    outStream.Close();
            }
            return answer;
        }

        public int GetSignImage(String filePath)
        {
            // Runs the same filtered scan as GetAllSignature and updates the progress counters
            // while doing so. Returns -1 for an empty path or a file without a form, and 0
            // otherwise, including after a logged read error.
            if (string.IsNullOrEmpty(filePath)) return -1;

            FileStream outStream = null;
            PdfReader pdfReader = null;
            StringBuilder info = new StringBuilder();

            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm) return -1;

                AcroFields af = pdfReader.AcroFields;
                List<string> signatureNames = af.GetSignatureNames();
                List<PRAcroForm.FieldInformation> fieldList = pdfReader.AcroForm.Fields;

                PRAcroForm.FieldInformation field = null;
                String name = null;
                int xrefId = 0;
                String signInfoStr = null;

                // The scan starts only when the form has at least one field.
                m_totalProgress = fieldList.Count;
                if (m_totalProgress > 0)
                {
                    info.Append("<signatures>");

                    for (int i = 0; i < fieldList.Count; ++i)
                    {
                        m_currentProgress = i + 1;
                        field = fieldList[i];
                        xrefId = field.Ref.Number;
                        name = field.Name;
                        if (!signatureNames.Contains(name)) continue;
                        if (name.Contains("_QF_")) continue;
                        if (name.Contains("_QRCode")) continue;
                        signInfoStr = GetSignInfo(af, name, xrefId);
                        if (string.IsNullOrEmpty(signInfoStr))
                            signInfoStr = GetSignInfoOld(af, name, xrefId);
                        info.Append(signInfoStr);
                    }
                    info.Append("</signatures>");
                }
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
            }
            finally
            {
                if (null != pdfReader)
                    pdfReader.Close();
            }
            m_totalProgress = 0;
            return 0;
        }
        #endregion

        #region 生成手指印的
        public int SetFingerSign(String sourceFilePath, String despeFilePath, String picPath, string contact, int pageNo, int posX, int posY, int width, int height)
        {
            // Adds a fingerprint image as a visible signature field centred on (posX, posY), with
            // the caller's contact text stored Base64-encoded. The field is closed with an empty
            // /Contents and no cryptographic signature, and the whole output is written to
            // despeFilePath. Returns 0 on success and 1 on failure.
            PdfReader pdfReader = null;
            PdfStamper pdfStamper = null;
            PdfSignatureAppearance pdfSignatureApp = null;

            MemoryStream ms = null;
            try
            {
                pdfReader = new PdfReader(sourceFilePath, m_pdfPassword);
                AcroFields af = pdfReader.AcroFields;
                List<string> names = af.GetSignatureNames();


                ms = new MemoryStream();
                pdfStamper = PdfStamper.CreateSignature(pdfReader, ms, '\0', getCreateSignatureTmpFile(), true);
                pdfSignatureApp = pdfStamper.SignatureAppearance;

                // Field names end in "_Finger", which GetSignInfo and IsSignature use to recognise
                // fingerprint fields. Collisions get counters appended cumulatively, for example
                // "_Finger1" and then "_Finger12".
                string signName = pdfSignatureApp.FieldName + "_Finger";

                int sameId = 1;
                while (names.Contains(signName))
                {
                    signName += sameId;
                    sameId++;
                }

                Rectangle pageSize = pdfReader.GetPageSize(pageNo);
                // Integer halves are used: centre (300,400) with a 101 by 60 size gives a box from
                // (250,370) to (350,430).
                Rectangle rectangle = new Rectangle(posX - width / 2, posY - height / 2, posX + width / 2, posY + height / 2);

                // 设置签章的可见范围
                pdfSignatureApp.SetVisibleSignature(rectangle, pageNo, signName);
                // 插入图片
                pdfSignatureApp.SignatureGraphic = Image.GetInstance(picPath);
                // 设置图片的摆放位置
                pdfSignatureApp.SignatureGraphic.SetAbsolutePosition(rectangle.Left, rectangle.Bottom);
                //设置签章位置摆放， 传新增签章图片，需设置RenderingMode
                pdfSignatureApp.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;

                // The contact text is encoded with the system default code page and then Base64,
                // so GetSignInfo and GetFingerTemplate return exactly this Base64 string for the
                // field.
                pdfSignatureApp.Contact = Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(contact));  // 防乱码
                pdfSignatureApp.Acro6Layers = true;
                pdfSignatureApp.Layer2Text = "";


                PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS,
                        PdfName.ADBE_PKCS7_SHA1);
                // The dictionary copies the appearance's sign date, and its reason, location and
                // contact when they are set, with an empty name.
                dic.Date = new PdfDate(pdfSignatureApp.SignDate);
                dic.Name = "";
                if (null != pdfSignatureApp.Reason)
                    dic.Reason = pdfSignatureApp.Reason;
                if (null != pdfSignatureApp.Location)
                    dic.Location = pdfSignatureApp.Location;
                if (null != pdfSignatureApp.Contact)
                    dic.Contact = pdfSignatureApp.Contact;


                pdfSignatureApp.CryptoDictionary = dic;

                Dictionary<PdfName, int> sizeDic = new Dictionary<PdfName, int>();
                sizeDic.Add(PdfName.CONTENTS, SIGN_RANGE_SIZE * 2 + 2);
                // The usual 8002-character slot is reserved even though /Contents is then left
                // empty.
                pdfSignatureApp.PreClose(sizeDic);


                PdfDictionary dic2 = new PdfDictionary();
                // An empty hex string completes the field; the reserved slot stays zero-filled.
                dic2.Put(PdfName.CONTENTS, new PdfString("").SetHexWriting(true));
                pdfSignatureApp.Close(dic2);

                byte[] b = new byte[ms.Length];
                ms.Seek(0, SeekOrigin.Begin);
                int readed = ms.Read(b, 0, 2048);
                while (readed < ms.Length)
                {
                    b[readed++] = Convert.ToByte(ms.ReadByte());
                }

                // The whole output is buffered in memory and written in one call, replacing any
                // existing destination file.
                File.WriteAllBytes(despeFilePath, b);
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return 1;
            }
            finally
            {
                if (null != pdfReader)
                    pdfReader.Close();
            }
            return 0;
        }
        #endregion

        #region 获取手指印的
        /**
         * 获取单个签章信息
         * @filePath pdf文件
         * @xrefId 签章编号
         * @return 数字签章数据, 以下为数据结构约定（xml）：
         * <signInfo>
         *  <name></name>
         *  <verify></verify>
         *  <certcn></certcn>
         *  <certsn></certsn>
         *  <pageno></pageno>
         *  <posx></posx>
         *  <posy></posy>
         *  <posw></posw>
         *  <posh></posh>
         *  <signDate></signDate>
         *  <signId></signId>
         *  <sealType></sealType>
         *  <sealName></sealName>
         *  <picData></picData>
         */
        public string GetFingerTemplate(String filePath, int xrefId)
        {
            // Returns the stored contact text of the field with object number xrefId. For a
            // fingerprint field this is the Base64 string written by SetFingerSign; for a seal it
            // is the <signInfo> XML from GetSignInfo. There is no fallback to the older
            // PKCS#7-only format, and "" is returned when nothing is found.
            PdfReader pdfReader = null;
            string retStr = "";
            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm)
                    return "";

                AcroFields af = pdfReader.AcroFields;
                String signName = null;

                // 通过编号获取签章名称
                signName = GetSignName(pdfReader, xrefId);
                if (String.IsNullOrEmpty(signName)) return "";
                // Only GetSignInfo is used, so a signature without /ContactInfo gives "".
                retStr = GetSignInfo(af, signName, xrefId);
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
            }
            finally
            {
                if (null != pdfReader)
                    pdfReader.Close();
            }

            return retStr;
        }
        #endregion

        #region 删除手指印章
        /**
         * 删除印章
         * @param filePath pdf文件路径
         * @param xrefId 印章编号
         * @return 1：文件操作失败，  2：印章不存在， 9：其他错误， 5：不是最后一张印章
         */
        public int DeleteFingerSign(String filePath, int xrefId)
        {
            // Like DeleteSignature but without a signer check. It still refuses with 5 when the
            // field is not the last signature, and returns 1 for file problems, 2 for an unknown
            // number, 9 on an exception and 0 on success.
            PdfReader pdfReader = null;
            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm)
                    return 1;

                AcroFields af = pdfReader.AcroFields;
                List<string> signatureNames = af.GetSignatureNames();
                List<PRAcroForm.FieldInformation> fieldList = pdfReader.AcroForm.Fields;

                String signName = null;

                signName = GetSignName(pdfReader, xrefId);
                if (String.IsNullOrEmpty(signName)) return 2;

                // 不是最后一次签章，不允许删除
                if (!af.IsLastSignature(signName)) return 5;

                // The extracted bytes replace filePath after the reader is closed, the same way as
                // in DeleteSignature.
                Stream outputStream = af.ExtractLastRevision(signName);

                // 读取缓存中的数据
                if (null == outputStream) return 1;
                byte[] b = new byte[outputStream.Length];
                outputStream.Seek(0, SeekOrigin.Begin);
                int readed = outputStream.Read(b, 0, 2048);
                while (readed < outputStream.Length)
                {
                    b[readed++] = Convert.ToByte(outputStream.ReadByte());
                }

                // 关闭当前文档
                pdfReader.Close();

                // 写入原始文件
                FileStream fsoutput = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                fsoutput.Write(b, 0, b.Length);
                fsoutput.Flush();
                fsoutput.Close();
                // 2016 -1-6 解决外部触发删除印章时的合并pdf错误（复制的印章pdf上的markComment）
                if (m_mergeSignInfo.Count > 0)
                {
                    // The first merge entry with the same field name is dropped, so a later
                    // GetMergeInfo does not offer the removed field.
                    for (int count = 0; count < m_mergeSignInfo.Count; count++)
                    {
                        Signature signInfo = m_mergeSignInfo[count];
                        if (signInfo.FieldName == signName.ToString())
                        {
                            m_mergeSignInfo.RemoveAt(count);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return 9;
            }
            finally
            {
                if (null != pdfReader)
                    pdfReader.Close();
            }
            return 0;
        }
        #endregion

        #region 新增印章数量
        public int GetSignNum(string filePath)
        {
            // Counts every name that GetSignatureNames reports, so QR code and fingerprint fields
            // count too. Returns 0 for an empty path, a file without a form, or an error.
            int signNum = 0;

            if (string.IsNullOrEmpty(filePath)) return signNum;

            PdfReader pdfReader = null;

            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm)
                    return signNum;

                AcroFields af = pdfReader.AcroFields;

                List<string> signatureNames = af.GetSignatureNames();

                // The count is taken from the signature list directly; no per-signature
                // verification runs.
                signNum = signatureNames.Count;
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
            }
            finally
            {
                if (null != pdfReader)
                {
                    pdfReader.Close();
                    pdfReader.Dispose();
                    GC.Collect();
                }

            }
            return signNum;
        }

        #endregion

        #region Pdf密码保护

        /*
        * 设置pdf文档的打开密码
        * @param password 打开文档密码
        * return 0：设置成功， 非0：失败
        */
        public int SetPdfPassword(string password, string filepath)
        {
            // Sets the password used by every later PdfReader of this instance. With a path, it
            // first opens the file with the password: 1003 when the file is encrypted and not
            // opened with full permissions, 1002 when opening throws. The password is stored only
            // when the result is 0; without a path it is stored unchecked.
            int ret = 0;
            // The password is encoded as UTF-8, the same as in SetReader and ChangePdfPassword.
            Byte[] bt = Encoding.UTF8.GetBytes(password);

            if (!String.IsNullOrEmpty(filepath))
            {
                try
                {
                    PdfReader reader = new PdfReader(filepath, bt);
                    // Requiring full permissions means a user password that only opens the file is
                    // rejected with 1003; the owner password passes.
                    if (reader.IsEncrypted() && !reader.IsOpenedWithFullPermissions)
                    {
                        ret = 1003;
                    }
                    reader.Close();
                }
                catch
                {
                    ret = 1002;
                }
            }

            // On any failure the previous password stays in effect.
            if (0 == ret)
            {
                m_pdfPassword = bt;
            }

            return ret;
        }

        /*
        * 修改pdf文档的打开密码和权限
        * @param srcfilepath 待修改文档
        * @param srcpwd 原打开文档密码
        * @param desfilepath 目标文档
        * @param despwd 新打开文档密码
        * @param desownerpwd 权限密码
        * @param permissions 权限： -1：都可以操作，1：打印，2：拷贝  4： 编辑
        * return 0：成功， 非0：失败
        */
        public int ChangePdfPassword(String sourcepath, String sourcepsw, String desppath, String desppsw, String despownerpsw, Int32 permissions)
        {
            // Writes a copy of sourcepath to desppath, encrypted with a new user password, owner
            // password and permission bits. Returns 0 on success, 2 on an exception, and 1 if the
            // objects are unexpectedly null.
            int ret = 1;
            PdfReader srcpdf = null;
            Stream destStream = null;
            try
            {
                // The source password is UTF-8 encoded; a null sourcepsw makes GetBytes throw,
                // which gives 2.
                srcpdf = new PdfReader(sourcepath, Encoding.UTF8.GetBytes(sourcepsw));
                destStream = new FileStream(desppath, FileMode.Create);
                if (null != srcpdf && null != destStream)
                {
                    // An empty owner password becomes the user password, so both passwords are
                    // then the same.
                    if (despownerpsw == null || despownerpsw.Length == 0) despownerpsw = desppsw;
                    // The true argument selects 128-bit encryption; permissions is passed through
                    // unchanged as the permission bit mask.
                    PdfEncryptor.Encrypt(srcpdf, destStream, true, desppsw, despownerpsw, permissions);
                    ret = 0;
                }
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                ret = 2;
            }
            // Cleanup runs after the catch on both paths, so the source and destination are
            // released even after a failure.
            if (null != srcpdf) { srcpdf.Close(); srcpdf.Dispose(); }
            if (null != destStream) { destStream.Close(); destStream.Dispose(); }

            return ret;
        }
        #endregion
    
        #region 获取签章结果

        /**
         * 获取单个签章结果
         * @filePath pdf文件
         * @xrefId 签章编号
         * @return 签章结果base64字串
         */
        public string GetSignResult(string filePath, int xrefId)
        {
            // Returns the raw /Contents bytes of the signature with object number xrefId as
            // Base64. For signatures written by AddSignData this is the 4000-byte padded buffer,
            // with the PKCS#7 followed by zero bytes. Returns "" when nothing is found or reading
            // fails.
            PdfReader pdfReader = null;
            string signResult = "";
            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm)
                    return "";

                AcroFields af = pdfReader.AcroFields;
                String name;

                // 通过编号获取签章名称
                name = GetSignName(pdfReader, xrefId);
                if (String.IsNullOrEmpty(name)) return "";

                PdfDictionary contentsDic = af.GetSignatureDictionary(name);

                PdfString ps = contentsDic.GetAsString(PdfName.CONTENTS);
                if (null == ps) return "";

                // GetOriginalBytes gives the decoded bytes, not the hex text, so the result is
                // binary signature data.
                byte[] signResultByte = ps.GetOriginalBytes();

                signResult = Convert.ToBase64String(signResultByte);
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
            }
            finally
            {
                if (null != pdfReader)
                    pdfReader.Close();
            }
            return signResult;
        }

        #endregion

        #region  设置项目标识
        /**
         * 设置项目标识
         * @nFlag 项目标识号
         *
         * @return 0：成功， 非0：失败
         */
        public int SetProjectFlag(int nFlag)
        {
            // The flag is static, so it applies to every instance and to Signature objects created
            // by later SetSignatureInfo calls.
            m_ProjectFlag = nFlag;
            return 0;
        }

        /**
        * 获取项目标识
        * @return 项目标识号 
        */
        public int GetProjectFlag()
        {
            // Returns the process-wide flag, which may have been set through another instance.
            return m_ProjectFlag;
        }
        #endregion

        #region 获取筛选条件的签章个数
        /**
         * 获取符合条件的签章个数
         * @filePath pdf文件
         * @page 页编号
         * @type 类型
         * @return 符合条件印章个数
         */
        public int GetSealNumByFilter(string filePath, string page, string type)
        {
            // Counts form fields, QR code fields excluded, for which GetSignInfo produces an entry
            // under the page and type filters. Only platform-XML signatures count, because there
            // is no fallback to GetSignInfoOld. A _QF_ part resolves to its base seal with the
            // page from its suffix, so each passing part counts once. Returns 0 for an empty path,
            // no form, or an error.
            int sealNum = 0;
            if (string.IsNullOrEmpty(filePath)) return sealNum;

            PdfReader pdfReader = null;
            Int32[] pages = null;
            Signature sig = null;

            try
            {
                pdfReader = new PdfReader(filePath, m_pdfPassword);
                if (null == pdfReader || null == pdfReader.AcroForm) return sealNum;

                // Unlike GetSignatureByFilter, page text is always expanded by GetPageNums here,
                // including "0".
                if (string.IsNullOrEmpty(page)) page = "0";
                sig = new Signature();
                sig.PosPage = page;
                pages = sig.GetPageNums(pdfReader.NumberOfPages);

                AcroFields af = pdfReader.AcroFields;
                List<string> signatureNames = af.GetSignatureNames();
                List<PRAcroForm.FieldInformation> fieldList = pdfReader.AcroForm.Fields;

                PRAcroForm.FieldInformation field = null;
                String name = null;
                int xrefId = 0;
                String signInfoStr = null;

                for (int i = 0; i < fieldList.Count; ++i)
                {
                    field = fieldList[i];
                    xrefId = field.Ref.Number;
                    name = field.Name;
                    // Only QR fields are skipped by name; non-signature fields fall out because
                    // GetSignInfo returns "" for them.
                    if (name.Contains("_QRCode")) continue;

                    signInfoStr = GetSignInfo(af, name, xrefId, pages, type);
                    // Each non-empty entry counts as one seal.
                    if (!string.IsNullOrEmpty(signInfoStr)) sealNum += 1;
                }
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                return 0;
            }
            finally
            {
                if (null != pdfReader)
                    pdfReader.Close();
            }

            return sealNum;
        }

        #endregion

        #region 批注功能

        /**
         * 添加单个批注
         * @srcFilePath pdf文件源文件路径
         * @despFilePath pdf文件目标文件路径
         * @page 页码
         * @posX 批注X坐标
         * @posY 批注Y坐标
         * @content 批注信息
         * @author 批注人
         * @date  批注日期
         */
        public int AddComment(String srcFilePath, String despFilePath, int page, Int32 posX, Int32 posY, string content, String author, String date)
        {

            // Adds one yellow text annotation, an 18 by 18 box at (posX, posY), to page and writes
            // the file to despFilePath. A page past the end leaves the copy without the note. date
            // in PDF form sets the modification time; an empty date uses the current time. Returns
            // 0 on success and 1002 on failure.
            int answer = 0;

            PdfReader srcpdf = null;
            PdfStamper pdfStamper = null;

            try
            {
                srcpdf = new PdfReader(srcFilePath, m_pdfPassword);

                pdfStamper = new PdfStamper(srcpdf, new FileStream(despFilePath, FileMode.Create));

                // The annotation box is always 18 units square, with its lower-left corner at
                // (posX, posY).
                Rectangle rect = new Rectangle(posX, posY, posX + 18, posY + 18);
                // The note shows the "Comment" icon, uses author as its title, and is created
                // open.
                PdfAnnotation anno = PdfAnnotation.CreateText(pdfStamper.Writer, rect, author, content, true, "Comment");

                // 时间信息
                PdfDate d = new PdfDate();
                // The date is expected in PDF form, "D:" followed by year, month, day, hour,
                // minute and second digits, and anything after the seconds is ignored. A shorter
                // string makes Substring throw, and the method returns 1002.
                if (!String.IsNullOrEmpty(date))
                {
                    // "D:YYYYMMDDHHmmSS..." is rebuilt as "YYYY-MM-DD HH:mm:SS" for
                    // Convert.ToDateTime, which drops the time zone suffix.
                    string datePart = date.Substring(2, 4);
                    String dateText = datePart + "-";
                    datePart = date.Substring(6, 2);
                    dateText = dateText + datePart + "-";
                    datePart = date.Substring(8, 2);
                    dateText = dateText + datePart + " ";
                    datePart = date.Substring(10, 2);
                    dateText = dateText + datePart + ":";
                    datePart = date.Substring(12, 2);
                    dateText = dateText + datePart + ":";
                    datePart = date.Substring(14, 2);
                    dateText = dateText + datePart;

                    d = new PdfDate(Convert.ToDateTime(dateText));
                }

                // /M is the annotation's modification date, the same value that GetCommentInfo
                // reads back.
                anno.Put(PdfName.M, d);

                // Annotation in yellow
                anno.Color = BaseColor.YELLOW;

                // Pages past the end are skipped without an error; page 0 or below reaches
                // AddAnnotation and is not checked here.
                if (page <= srcpdf.NumberOfPages)
                {
                    pdfStamper.AddAnnotation(anno, page);
                }
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                answer = 1002;
            }
            // Closing the stamper writes the output file, and it happens after a failure as well,
            // so a partial copy can be left behind.
            if (null != pdfStamper)
            {
                pdfStamper.Close();
            }
            if (null != srcpdf)
            {
                srcpdf.Close();
            }
            return answer;
        }

        /**
         * 按批注信息批量写入批注
         * @fileName pdf文件
         * @despFilePath 目标文件
         * @password 文档密码
         * @mergeInfo 批注信息
         */
        public int mergeComment(String fileName, String despFilePath, String password, String mergeInfo)
        {
            // Adds every <Comment> in mergeInfo as a yellow text note, the same way AddComment
            // does, and writes the result to despFilePath. Returns 0 on success and 1002 on
            // failure. The password argument is not used to open the file; the stored
            // m_pdfPassword is.
            int ret = 0;

            // [Sample of MergeInfo format]
            // <CommentData>
            //   <CommentList>
            //     <Comment>
            //       <page>1</page>
            //       <rect>[380,680,400,500]</rect>
            //       <date>D:20160326081931+08'00'</date>
            //       <author>root</author>
            //       <content>付款理由</content>
            //     </Comment>
            //   </CommentList>
            // </CommentData> 

            Int32 pageNo = 0;
            // These values live outside the loop, so a <Comment> that omits an element reuses the
            // value from the comment before it.
            Int32 posX = 0;
            Int32 posY = 0;
            String contents = "";
            String author = "";
            String elementText = "";

            PdfReader pdfReader = null;
            PdfStamper pdfStamper = null;
            try
            {
                pdfReader = new PdfReader(fileName, m_pdfPassword);

                pdfStamper = new PdfStamper(pdfReader, new FileStream(despFilePath, FileMode.Create));

                Rectangle rect = null;
                PdfAnnotation anno = null;

                // set merge data
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(mergeInfo);
                XmlNodeList nodeList = doc.SelectNodes("/CommentData/CommentList/Comment");
	

                // The date also carries over between comments. Comments before the first dated one
                // get the time when this method started.
                PdfDate d = new PdfDate();
                for (int i = 0; i < nodeList.Count; i++)
                {
                    // 页码
                    elementText = XmlUtil.GetElementText((XmlElement)nodeList[i], "page");
                    // A missing <page> keeps the previous page; if the first comment has none,
                    // page 0 reaches AddAnnotation.
                    if (!String.IsNullOrEmpty(elementText)) pageNo = Convert.ToInt32(elementText);

                    // 坐标
                    elementText = XmlUtil.GetElementText((XmlElement)nodeList[i], "rect");
                    if (!String.IsNullOrEmpty(elementText))
                    {
                        // Only the first two numbers of <rect> are used, as the corner:
                        // "[10,20,30,40]" puts the note at (10,20). The box size is always 18
                        // units.
                        String[] infoList = elementText.Replace("[", "").Replace("]", "").Split(',');
                        posX = Convert.ToInt32(infoList[0]);
                        posY = Convert.ToInt32(infoList[1]);
                    }

                    // 作者信息
                    elementText = XmlUtil.GetElementText((XmlElement)nodeList[i], "author");
                    if (!String.IsNullOrEmpty(elementText)) author = elementText;

                    // 批注信息
                    elementText = XmlUtil.GetElementText((XmlElement)nodeList[i], "content");
                    if (!String.IsNullOrEmpty(elementText)) contents = elementText;

                    // 时间信息
                    elementText = XmlUtil.GetElementText((XmlElement)nodeList[i], "date");

                    // The date is decoded the same way as in AddComment, by fixed positions after
                    // "D:".
                    if (!String.IsNullOrEmpty(elementText))
                    {
                        string datePart = elementText.Substring(2, 4);
                        String dateText = datePart + "-";
                        datePart = elementText.Substring(6, 2);
                        dateText = dateText + datePart + "-";
                        datePart = elementText.Substring(8, 2);
                        dateText = dateText + datePart + " ";
                        datePart = elementText.Substring(10, 2);
                        dateText = dateText + datePart + ":";
                        datePart = elementText.Substring(12, 2);
                        dateText = dateText + datePart + ":";
                        datePart = elementText.Substring(14, 2);
                        dateText = dateText + datePart;

                        d = new PdfDate(Convert.ToDateTime(dateText));
                    }


                    rect = new Rectangle(posX, posY, posX + 18, posY + 18);
                    anno = PdfAnnotation.CreateText(pdfStamper.Writer, rect, author, contents, true, "Comment");


                    anno.Put(PdfName.M, d);
                    anno.Color = BaseColor.YELLOW;

                    // The page is not checked against the page count here, unlike AddComment.
                    pdfStamper.AddAnnotation(anno, pageNo);
                }
            }
            catch (Exception e)
            {
                tgLog.logWrite(e.Message);
                ret = 1002;
            }
            if (null != pdfStamper)
            {
                pdfStamper.Close();
            }
            if (null != pdfReader)
            {
                pdfReader.Close();
            }


            return ret;
        }

        //传入批注链表，组合为XML信息------------------------------
        // <CommentData>
        // <CommentList>
        //   <Comment>
        //      <page>1</page>
        //     <rect>[380,680,400,500]</rect>
        //     <date>D:20160326081931+08'00'</date>
        //     <author>root</author>
        //     <content>付款理由</content>
        //  </Comment>
        //</CommentList>
        //</CommentData>
        private string GetCommentInfo(int page, PdfObject obj)
        {
            // Serialises one annotation as <Comment> XML with its page, object number, rectangle,
            // modification date, author and content. obj must be an indirect reference, since its
            // object number becomes <xrefId>. RemoveComment matches its id against this same
            // number.
            PdfDictionary annDict = (PdfDictionary)PdfReader.GetPdfObject(obj);
            StringBuilder info = new StringBuilder();
	    

            info.Append("<Comment>");
        
            info.Append("<page>");
            info.Append(page);
            info.Append("</page>");
        
            // The cast requires the annotation to be stored as an indirect object, which
            // annotation arrays normally hold.
            PRIndirectReference reference = (PRIndirectReference)obj;
            info.Append("<xrefId>");
            info.Append(reference.Number);
            info.Append("</xrefId>");

            PdfArray position = annDict.GetAsArray(PdfName.RECT);
            info.Append("<rect>");
            // The rectangle is written in PdfArray's text form, the same bracketed list that
            // mergeComment reads back.
            info.Append(position.ToString());
            info.Append("</rect>");

            info.Append("<date>");
            // Missing /M or /T values append nothing, leaving empty elements.
            info.Append(annDict.GetAsString(PdfName.M));
            info.Append("</date>");

            info.Append("<author>");
            info.Append(annDict.GetAsString(PdfName.T));
            info.Append("</author>");

            info.Append("<content>");
            info.Append(annDict.GetAsString(PdfName.CONTENTS).ToUnicodeString());
            info.Append("</content>");

            info.Append("</Comment>");
        

            return info.ToString();
        }
        
        public String GetComment(String filePath)
        {
            StringBuilder info = new StringBuilder();

            // Lists every text-note annotation in the document as <CommentData> XML, with
            // <retCode> 0 on success and 1002 on failure. Other annotation subtypes, such as links
            // or widgets, are left out.
            long ret = 0;
            PdfReader pdfReader = null;

            try
            {
                // The opening tag goes in before the reader opens, so on success the output is
                // always wrapped.
                info.Append("<CommentData>");
                pdfReader = new PdfReader(filePath, m_pdfPassword);
               
                info.Append("<CommentList>");
                for (int pageNumber = 1; pageNumber <= pdfReader.NumberOfPages; pageNumber++)
                {
                    PdfDictionary pg = pdfReader.GetPageN(pageNumber);
                    PdfArray annotationsArray = (PdfArray)PdfReader.GetPdfObject(pg.Get(PdfName.ANNOTS));
                    if (null == annotationsArray || annotationsArray.Size == 0)
                    {
                        continue;
                    }

                    foreach (PdfObject obj in annotationsArray.ArrayList)
                    {
                        // Only /Subtype /Text annotations are kept; that is the subtype AddComment
                        // and mergeComment create.
                        PdfDictionary annDict = (PdfDictionary)PdfReader.GetPdfObject(obj);
                        // 2016-8-5 只取批注、屏蔽其他批注
                        if (((PdfName)annDict.Get(PdfName.SUBTYPE)).Equals(PdfName.TEXT))
                        {
                            info.Append(GetCommentInfo(pageNumber, obj));
                        }

                    }

                }
                info.Append("</CommentList>");
            }
            catch (Exception e)
            {
                // On failure the partial list is discarded and only the exception message remains,
                // followed by the return code.
                info.Remove(0, info.Length);
                info.Append("<msg>");
                info.Append(e.Message);
                info.Append("</msg>");
                tgLog.logWrite(e.Message);
                ret = 1002;
            }
            if (null != pdfReader)
            {
                pdfReader.Close();
            }

            // The code always comes last: 0 when every page was read and 1002 after an exception.
            info.Append("<retCode>");
            info.Append(ret);
            info.Append("</retCode>");
            info.Append("</CommentData>");
            return info.ToString();
        }

        public string RemoveComment(String srcFilePath, String despFilePath, Int32 id, Int32 page)
        {
            StringBuilder info = new StringBuilder();
            // Removes the annotation whose object number equals id and writes the document to
            // despFilePath. It returns that comment's XML with <retCode> 0, or just <retCode> -1
            // when no annotation matches, or 1002 on failure. A valid page limits the search to
            // that page; otherwise all pages are searched until a match.
            Int32 ret = -1;

            PdfReader pdfReader = null;
            PdfStamper pdfStamper = null;

            try
            {
                bool retFlag = false;
                pdfReader = new PdfReader(srcFilePath, m_pdfPassword);
                pdfStamper = new PdfStamper(pdfReader, new FileStream(despFilePath, FileMode.Create));

                // Iterate through all of the pages
                for (int pageNumber = 1; pageNumber <= pdfReader.NumberOfPages; pageNumber++)
                {
                    // With a valid page the loop jumps to it and retFlag is set, so the loop ends
                    // after that page whether or not the annotation was found there.
                    if (page >= 1 && page <= pdfReader.NumberOfPages)
                    {
                        pageNumber = page;
                        retFlag = true;
                    }

                    PdfDictionary pg = pdfReader.GetPageN(pageNumber);
                    PdfArray annotationsArray = (PdfArray)PdfReader.GetPdfObject(pg.Get(PdfName.ANNOTS));
                    if (null == annotationsArray || annotationsArray.Size == 0)
                    {
                        // An empty page ends the search when a page was given, and moves on to the
                        // next page otherwise.
                        if (retFlag) break;
                        continue;
                    }
                    int commentIndex = 0;
                    foreach (PdfObject obj in annotationsArray.ArrayList)
                    {
                        PRIndirectReference reference = (PRIndirectReference)obj;
                        // Any annotation type matches, not just text notes, as long as its object
                        // number equals id.
                        if (id == reference.Number)
                        {
                            info.Append(GetCommentInfo(pageNumber, obj));
                            // Removing from the array held by the reader's page changes what the
                            // stamper writes out. The loop breaks right after, so the enumeration
                            // does not continue over the changed list.
                            annotationsArray.Remove(commentIndex);
                            retFlag = true;
                            ret = 0;
                            break;
                        }

                        commentIndex++;
                    }

                    // After a match, or after the single requested page, the page loop stops.
                    if (retFlag) break;
                }
            }
            catch (Exception e)
            {
                info.Remove(0, info.Length);
                info.Append("<msg>");
                info.Append(e.Message);
                info.Append("</msg>");
                tgLog.logWrite(e.Message);
                ret = 1002;
            }
            // The stamper is closed on every path, so despFilePath is written even when nothing
            // was removed.
            if (null != pdfStamper)
            {
                pdfStamper.Close();
            }
            if (null != pdfReader)
            {
                pdfReader.Close();
            }
            info.Append("<retCode>");
            info.Append(ret);
            info.Append("</retCode>");
            return info.ToString();
        }
        #endregion

        //无条件关闭 doc
        private Int32 ConvertDocClose()
        {
            // Closes the document and writer kept between ConvertPicToPdfEx calls, which completes
            // the PDF file. m_Doc is cleared only when it was open, and m_PdfWriter whenever it
            // exists, so repeated calls do nothing more.
            if (null != m_Doc && m_Doc.IsOpen())
            {
                m_Doc.Close();
                m_Doc = null;
            }
            if (null != m_PdfWriter)
            {
                m_PdfWriter.Close();
                m_PdfWriter = null;
            }
            return 0;
        }

        /*
         * 将图片转换成pdf，并组合成文档（支持jpg、png、gif、tif、bmp等格式）
         * @PageWidth: 页面宽
         * @PageHeight 页面高
         * @nFlag 0：创建文档  1：添加图片  2：关闭文档
         */
        public Int32 ConvertPicToPdfEx(String picFilePath, String pdfFilePath, Single pageWidth, Single pageHeight, Int32 picTrans, Int32 nFlag)
        {
            // Builds one PDF from images over several calls. nFlag 0 closes any earlier document
            // and opens pdfFilePath with a page of pageWidth by pageHeight; nFlag 2 closes it; any
            // other value adds each ';'-separated image as a page scaled to exactly that size.
            // Typical use is one call with 0, any number with 1, then one with 2. Returns 0 on
            // success, 2317 when no document is open, the native error code when image conversion
            // fails, and 1002 otherwise.
            int ret = 0;
            try
            {
                // 一、二步设置标志就结束
                if (0 == nFlag || 2 == nFlag)
                {
                    // 上步已做过的转换要关闭
                    ConvertDocClose();

                    // 第一步：设置转换目标大小， 并准备打开doc
                    if (0 == nFlag)
                    {
                        // The page size set here is the one later image calls are expected to pass
                        // again, because every added page uses pageWidth and pageHeight from that
                        // call.
                        m_Doc = new Document(new Rectangle(pageWidth, pageHeight));
                        m_PdfWriter = PdfWriter.GetInstance(m_Doc,
                                     new FileStream(pdfFilePath, FileMode.Create, FileAccess.Write));
                        m_Doc.Open();
                    }
                    return 0;
                }

                // Adding images without a prior nFlag 0 call fails with 2317, and the catch then
                // closes whatever is left.
                if (null == m_Doc || null == m_PdfWriter)
                {
                    ret = 2317;
                    throw new Exception("m_Doc or m_PdfWriter is null!");
                }

                // 第三步： 按顺序添加图片
                // 多个picFilePath间以;分割
                String[] filePathList = picFilePath.Split(';');

                // The native conversion returns 0 on success; any other value stops the batch and
                // becomes the return code.
                long answer = 0;
                Image img;
                foreach (String filePath in filePathList)
                {
                    // 根据标志进行图片转换
                    if (1 == picTrans)
                    {
                        // With picTrans 1, each image file is converted in place by the native
                        // TGImageTrans before it is loaded.
                        answer = TGImageTrans(filePath, 1);
                        if (0 != answer)
                        {
                            ret = Convert.ToInt32(answer);
                            throw new Exception("TGImageTrans is failed!");
                        }
                    }

                    // 插入新页并添加图片
                    img = Image.GetInstance(filePath);
                    // 图片高宽统一设成一致
                    img.ScaleAbsolute(pageWidth, pageHeight);
                    // Zero margins and a page the same size as the scaled image make each image
                    // fill its page exactly.
                    m_Doc.SetMargins(0f, 0f, 0f, 0f);
                    m_Doc.SetPageSize(new Rectangle(pageWidth, pageHeight));
                    // Each image starts a new page, so three paths in one call add three pages.
                    m_Doc.NewPage();
                    m_Doc.Add(img);
                }
            }
            catch (Exception e)
            {
                // Any failure also closes the document. Images added so far stay in the finished
                // file, and later image calls get 2317 until nFlag 0 opens a new document.
                if (0 == ret) ret = 1002;
                ConvertDocClose();
                tgLog.logWrite(e.Message);
            }
            finally
            {
                // For nFlag 2 the document was already closed in the try block, so this second
                // close does nothing.
                if (2 == nFlag)
                {
                    ConvertDocClose();
                }
            }
            return ret;
        }
    }
}
