/*
 * Tests the reading calls on a document sealed once and then twice. These cover listing seals with
 * their verification result, certificate, page and position, and filtering and counting them. They
 * also cover fetching one seal's certificate, signature, signed content and hash, and deleting
 * seals. The sealed files are built once under a lock and each test works on its own copy. The
 * content and hash recorded while signing are compared with what the reading calls give back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using LanvaNia;
using Xunit;

namespace PDFSign.Tests
{
    public class ReadingTests
    {
        /// <summary>
        /// Guards the one-time building of the sealed files and the copying from them.
        /// </summary>
        private static readonly object m_lock = new object();
        /// <summary>
        /// Paths of the once-sealed and twice-sealed files; they stay null until Sealed first runs.
        /// </summary>
        private static string m_once, m_twice;
        /// <summary>
        /// The content and hash handed back at signing time for the first and second seal, kept for
        /// comparison with the reading calls.
        /// </summary>
        private static string[] m_hashes = new string[2], m_contents = new string[2];

        /// <summary>A document sealed once (type 1 on page 1) and then twice (type 2 on pages 2-3).</summary>
        private static string Sealed(bool twice)
        {
            lock (m_lock)
            {
                // The files are built only on the first call; later calls go straight to the copy.
                if (m_once == null)
                {
                    PDFSignInterface plugin = new PDFSignImpl();
                    plugin.SetReader(Fixtures.LibreOfficePdf("read", "first\fsecond\fthird"), "");
                    string[] xml = { Fixtures.SealXml(Fixtures.CertB64(), 1, "1", 150, 600, ""), Fixtures.SealXml(Fixtures.CertB64(), 2, "2-3", 400, 300, "") };
                    string[] output = { Fixtures.PathOf("read-once.pdf"), Fixtures.PathOf("read-twice.pdf") };
                    for (int i = 0; i < 2; i++)
                    {
                        // The second round reads the once-sealed output, so the twice-sealed file
                        // holds both seals.
                        if (i > 0) plugin.SetReader(output[0], "");
                        plugin.SetSignatureInfo(xml[i]);
                        plugin.CreateSignStamper();
                        m_contents[i] = plugin.GetFileContent();
                        m_hashes[i] = plugin.GetFileContentHash();
                        Org.BouncyCastle.X509.X509Certificate cert;
                        plugin.AddSignData(PDFSignHost.Program.Sign(Fixtures.Pfx(out cert), "secret", m_hashes[i]), m_hashes[i]);
                        plugin.SetOutputToPdf(output[i]);
                    }
                    m_once = output[0];
                    m_twice = output[1];
                }
                string copy = Fixtures.PathOf(Guid.NewGuid().ToString("N") + ".pdf");
                // Each caller gets a fresh copy, so a test that alters or deletes bytes leaves the
                // shared files intact.
                File.Copy(twice ? m_twice : m_once, copy);
                return copy;
            }
        }

        /// <summary>
        /// Collects every signInfo element in document order, at any depth.
        /// </summary>
        private static List<XmlElement> Infos(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            List<XmlElement> list = new List<XmlElement>();
            foreach (XmlElement e in doc.GetElementsByTagName("signInfo")) list.Add(e);
            return list;
        }

        /// <summary>
        /// Gives the text of the first descendant with that name; a missing name throws, because
        /// the indexer yields null.
        /// </summary>
        private static string Text(XmlElement e, string name)
        {
            return e.GetElementsByTagName(name)[0].InnerText;
        }

        [Fact]
        public void ListsSealsWithVerificationCertificateAndPlace()
        {
            PDFSignInterface plugin = new PDFSignImpl();
            string twice = Sealed(true);
            Org.BouncyCastle.X509.X509Certificate cert;
            Fixtures.Pfx(out cert);
            List<XmlElement> all = Infos(plugin.GetAllSignature(twice));
            Assert.Equal(2, all.Count);
            Assert.Equal("0", Text(all[0], "verify"));
            Assert.Equal("1", Text(all[1], "verify"));
            Assert.Equal("Test Seal Signer", Text(all[1], "certcn"));
            Assert.Equal(cert.SerialNumber.ToString(16), Text(all[1], "certsn"));
            Assert.Equal("1", Text(all[0], "pageno"));
            Assert.Equal("2", Text(all[1], "pageno"));
            // The stored x is 47 less than the 400 that was given to SealXml.
            Assert.Equal(400 - 47, double.Parse(Text(all[1], "posx")), 0);
            Assert.Equal("SID-2", Text(all[1], "signId"));
            Assert.Equal("测试公章", Text(all[1], "sealName"));
            Assert.NotEmpty(Convert.FromBase64String(Text(all[1], "picData")));
            Assert.Equal(100, plugin.GetSignatureProgress());

            // Filter ("2","0") matches one seal and ("0","2") matches none. Counting with
            // ("0","1") gives 3, which agrees with one seal on page 1 plus one on each of pages 2
            // and 3; ("1","0") gives 1.
            Assert.Single(Infos(plugin.GetSignatureByFilter(twice, "2", "0")));
            Assert.Empty(Infos(plugin.GetSignatureByFilter(twice, "0", "2")));
            Assert.Equal(3, plugin.GetSealNumByFilter(twice, "0", "1"));
            Assert.Equal(1, plugin.GetSealNumByFilter(twice, "1", "0"));
            Assert.Equal(2, plugin.GetSignNum(twice));
            // There are three signature fields behind the two signatures, matching the three
            // sealed pages.
            Assert.Equal(3, Infos(plugin.GetAllSignatureField(twice)).Count);
            // The old-format listing names the signer's serial number once per signature.
            Assert.Equal(2, plugin.GetAllSignatureOld(twice).Split(new[] { "serialNum=" + cert.SerialNumber.ToString(16) + ";" }, StringSplitOptions.None).Length - 1);

            string plain = Fixtures.LibreOfficePdf("plain", "no form");
            Assert.Equal("", plugin.GetAllSignature(plain));
            Assert.Equal(0, plugin.GetSignNum(plain));
        }

        [Fact]
        public void AlteredBytesAreNotVerified()
        {
            string once = Sealed(false);
            byte[] b = File.ReadAllBytes(once);
            // Flipping the lowest bit of one early byte is enough to turn verify to 0.
            b[200] ^= 1;
            File.WriteAllBytes(once, b);
            Assert.Equal("0", Text(Infos(new PDFSignImpl().GetAllSignature(once))[0], "verify"));
        }

        [Fact]
        public void EachSealGivesItsInformationCertificateResultAndSignedRange()
        {
            PDFSignInterface plugin = new PDFSignImpl();
            string twice = Sealed(true);
            List<XmlElement> all = Infos(plugin.GetAllSignature(twice));
            // The xrefId from the listing is the handle that the per-seal calls take.
            int first = int.Parse(Text(all[0], "xrefId")), second = int.Parse(Text(all[1], "xrefId"));
            // IsSignature gives 0 for a seal, 2 for an unknown id and 1 for a file without seals.
            Assert.Equal(0, plugin.IsSignature(twice, second));
            Assert.Equal(2, plugin.IsSignature(twice, 9999));
            Assert.Equal(1, plugin.IsSignature(Fixtures.LibreOfficePdf("plain", "no form"), 1));
            Assert.Equal("SID-1", Text(Infos(plugin.GetSignatureInfo(twice, first))[0], "signId"));
            Assert.Equal(Fixtures.CertB64(), plugin.GetSignCert(twice, second));
            byte[] p7 = Convert.FromBase64String(plugin.GetSignResult(twice, second));
            Org.BouncyCastle.Asn1.Asn1Object asn1 = new Org.BouncyCastle.Asn1.Asn1InputStream(p7).ReadObject();
            Assert.NotNull(new Org.BouncyCastle.Cms.CmsSignedData(Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(asn1)));
            // These must match the values recorded in Sealed while signing; they are read here
            // without the lock, after Sealed has filled them.
            Assert.Equal(m_hashes[0], plugin.GetFileContentHashEx(twice, first));
            Assert.Equal(m_hashes[1], plugin.GetFileContentHashEx(twice, second));
            Assert.Equal(m_contents[0], plugin.GetFileContentEx(twice, first));
            // The second seal's content, hashed with SHA-1, gives back its recorded hash.
            Assert.Equal(Convert.ToBase64String(SHA1.Create().ComputeHash(Convert.FromBase64String(plugin.GetFileContentEx(twice, second)))), m_hashes[1]);
            // No file handle on the copy may stay open after the reading calls.
            Assert.Equal(0, Fixtures.OpenHandles(twice));
        }

        [Fact]
        public void DeletingTheLastSealGivesBackThePreviousFile()
        {
            PDFSignInterface plugin = new PDFSignImpl();
            string twice = Sealed(true);
            List<XmlElement> all = Infos(plugin.GetAllSignature(twice));
            int first = int.Parse(Text(all[0], "xrefId")), second = int.Parse(Text(all[1], "xrefId"));
            // Only the last seal can be deleted. The first seal gives 5, an unknown id gives 2,
            // and another certificate or an empty one gives 3.
            Assert.Equal(5, plugin.DeleteSignature(twice, first, Fixtures.CertB64()));
            Assert.Equal(2, plugin.DeleteSignature(twice, 9999, Fixtures.CertB64()));
            Assert.Equal(3, plugin.DeleteSignature(twice, second, Convert.ToBase64String(new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(File.ReadAllBytes(OtherCert())).GetEncoded())));
            Assert.Equal(3, plugin.DeleteSignature(twice, second, ""));
            Assert.Equal(0, plugin.DeleteSignature(twice, second, Fixtures.CertB64()));
            // Removing the last seal restores the once-sealed file byte for byte.
            Assert.Equal(File.ReadAllBytes(Sealed(false)), File.ReadAllBytes(twice));
            string byStore = Sealed(true);
            // With the signer's key in the store, an empty certificate is accepted and gives the
            // same bytes.
            Fixtures.InStore(() => Assert.Equal(0, plugin.DeleteSignature(byStore, second, "")));
            Assert.Equal(File.ReadAllBytes(twice), File.ReadAllBytes(byStore));

            string again = Sealed(true);
            // Ids are separated by ';', last seal first. Once all are removed, the file equals the
            // unsealed source that Sealed started from.
            Assert.Equal(0, plugin.DeleteAllSignature(again, second + ";" + first));
            Assert.Equal(0, plugin.GetSignNum(again));
            Assert.Equal(File.ReadAllBytes(Fixtures.PathOf("read.pdf")), File.ReadAllBytes(again));
        }

        private static string OtherCert()
        {
            string key = Fixtures.PathOf("other.key"), crt = Fixtures.PathOf("other.der");
            // A second self-signed certificate, made once with openssl and reused while its file
            // exists.
            if (!File.Exists(crt)) Fixtures.Run("openssl", "req -x509 -newkey rsa:1024 -nodes -keyout " + key + " -outform DER -out " + crt + " -days 2 -subj /CN=Other");
            return crt;
        }
    }
}
