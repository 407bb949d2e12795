// stubs/TGTextSharp: a signature read back from a document, checked with BouncyCastle; and the
// RFC 3161 timestamp client.
using System;
using System.Collections;
using System.IO;
using System.Net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;

namespace TGTextSharp.text.pdf.security
{
    public class PdfPKCS7
    {
        private readonly CmsSignedData m_cms;
        private readonly SignerInformation m_signer;
        private readonly X509Certificate m_cert;
        private readonly byte[] m_covered;
        private readonly bool m_sha1;

        internal PdfPKCS7(PdfDictionary sig, byte[] covered)
        {
            m_covered = covered;
            PdfName subFilter = sig.GetAsName(PdfName.SUBFILTER);
            m_sha1 = subFilter != null && subFilter.Equals(PdfName.ADBE_PKCS7_SHA1);
            byte[] contents = sig.GetAsString(PdfName.CONTENTS).GetOriginalBytes();
            Asn1Object obj = new Asn1InputStream(contents).ReadObject();
            Org.BouncyCastle.Asn1.Cms.ContentInfo info = Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(obj);
            m_cms = m_sha1 ? new CmsSignedData(info) : new CmsSignedData(new CmsProcessableByteArray(covered), info);
            foreach (SignerInformation s in m_cms.GetSignerInfos().GetSigners())
            {
                m_signer = s;
                break;
            }
            foreach (X509Certificate c in m_cms.GetCertificates().EnumerateMatches(m_signer.SignerID))
            {
                m_cert = c;
                break;
            }
            PdfString reason = sig.GetAsString(PdfName.REASON);
            Reason = reason == null ? null : reason.ToUnicodeString();
            PdfString m = sig.GetAsString(PdfName.M);
            SignDate = m == null ? DateTime.MinValue : PdfDate.Decode(m.ToUnicodeString());
        }

        public X509Certificate SigningCertificate
        {
            get { return m_cert; }
        }

        public string Reason { get; private set; }
        public DateTime SignDate { get; private set; }

        /// <summary>The CMS signature is valid and covers the byte range (adbe.pkcs7.sha1: its content is the range's SHA-1).</summary>
        public bool Verify()
        {
            try
            {
                if (m_cert == null || !m_signer.Verify(m_cert)) return false;
                if (!m_sha1) return true;
                MemoryStream content = new MemoryStream();
                m_cms.SignedContent.Write(content);
                byte[] hash = DigestUtilities.CalculateDigest("SHA-1", m_covered);
                return Org.BouncyCastle.Utilities.Arrays.AreEqual(content.ToArray(), hash);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public interface ITSAClient
    {
        byte[] GetTimeStampToken(byte[] imprint);
    }

    /// <summary>Asks an RFC 3161 server over HTTP for a token on a SHA-1 imprint.</summary>
    public class TSAClientBouncyCastle : ITSAClient
    {
        private readonly string m_url;
        private readonly string m_user;
        private readonly string m_password;

        public TSAClientBouncyCastle(string url, string username, string password)
        {
            m_url = url;
            m_user = username;
            m_password = password;
        }

        public byte[] GetTimeStampToken(byte[] imprint)
        {
            TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            TimeStampRequest request = generator.Generate(TspAlgorithms.Sha1, imprint, BigInteger.ValueOf(DateTime.Now.Ticks));
            byte[] body = request.GetEncoded();
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(m_url);
            http.Method = "POST";
            http.ContentType = "application/timestamp-query";
            http.Timeout = 30000;
            if (!string.IsNullOrEmpty(m_user))
            {
                http.Headers["Authorization"] = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(m_user + ":" + m_password));
            }
            using (Stream s = http.GetRequestStream())
            {
                s.Write(body, 0, body.Length);
            }
            MemoryStream answer = new MemoryStream();
            using (WebResponse response = http.GetResponse())
            {
                response.GetResponseStream().CopyTo(answer);
            }
            TimeStampResponse tsr = new TimeStampResponse(answer.ToArray());
            tsr.Validate(request);
            if (tsr.TimeStampToken == null) throw new IOException("the timestamp server refused: " + tsr.GetStatusString());
            return tsr.TimeStampToken.GetEncoded();
        }
    }
}
