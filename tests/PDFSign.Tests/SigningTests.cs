/*
 * Tests sealing. A seal is placed over text, the stamper's content is hashed and signed by the
 * host key, and the output is checked as an incremental update whose byte range and CMS signature
 * cover the whole file. Further tests cover seals on several named pages, a seal across all pages,
 * a second seal over a first, the watermark and grey look, and the codes for bad input.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using LanvaNia;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using TGTextSharp.text.pdf;
using Xunit;

namespace PDFSign.Tests
{
    public class SigningTests
    {
        private static string ThreePages()
        {
            return Fixtures.LibreOfficePdf("three", "first\fsecond\fthird");
        }

        [Fact]
        public void SealIsSignedByTheHostKeyOverTheWholeFileAsAnUpdate()
        {
            string src = ThreePages();
            PDFSignInterface plugin = new PDFSignImpl();
            Assert.Equal(0, plugin.SetReaderByte(Convert.ToBase64String(File.ReadAllBytes(src))));
            // the seal goes where a dark pixel of the text stands under its lower-left (white) corner
            Point dark = Point.Empty;
            using (Bitmap page = Fixtures.Render(src, 1))
            {
                // Scanning rows top-down, then columns, stops at the first pixel whose red is
                // below 100, which is the topmost dark text pixel.
                for (int y = 0; y < page.Height && dark.IsEmpty; y++)
                    for (int x = 0; x < page.Width && dark.IsEmpty; x++)
                        if (page.GetPixel(x, y).R < 100) dark = new Point(x, y);
            }
            // Rows count down from the top and PDF y counts up, so y is 842 minus the row. The
            // seal goes 40 right and 40 up; for example, a dark pixel at (100, 200) gives (140,
            // 682).
            float posX = dark.X + 40, posY = 842 - dark.Y + 40;
            Assert.Equal(0, plugin.SetSignatureInfo(Fixtures.SealXml(Fixtures.CertB64(), 1, "1", posX, posY, "")));
            Assert.Equal(0, plugin.CreateSignStamper());
            byte[] content = Convert.FromBase64String(plugin.GetFileContent());
            string hash = plugin.GetFileContentHash();
            // The hash to sign is the Base64 SHA-1 of exactly the content the stamper hands out.
            Assert.Equal(Convert.ToBase64String(SHA1.Create().ComputeHash(content)), hash);
            Org.BouncyCastle.X509.X509Certificate cert;
            string p7 = PDFSignHost.Program.Sign(Fixtures.Pfx(out cert), "secret", hash);
            Assert.Equal(0, plugin.AddSignData(p7, hash));
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), plugin.GetSignDate());
            byte[] signed = Convert.FromBase64String(plugin.GetOutputB64());

            byte[] original = File.ReadAllBytes(src);
            // Every original byte stands unchanged at the start of the output, so the seal is
            // appended as an update.
            for (int i = 0; i < original.Length; i++) Assert.Equal(original[i], signed[i]);
            byte[] contents;
            long[] range = Fixtures.LastByteRange(signed, out contents);
            // The second range ends at the end of the file, so nothing after the signature is left
            // uncovered.
            Assert.Equal(signed.Length, range[2] + range[3]);
            MemoryStream covered = new MemoryStream();
            // The covered bytes are the two ranges joined, leaving out the hole that holds the
            // signature.
            covered.Write(signed, 0, (int)range[1]);
            covered.Write(signed, (int)range[2], (int)range[3]);
            CmsSignedData cms = new CmsSignedData(Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(new Asn1InputStream(contents).ReadObject()));
            MemoryStream inner = new MemoryStream();
            cms.SignedContent.Write(inner);
            // The CMS carries, as its content, the SHA-1 of the covered bytes, and each signer
            // must verify with the host certificate.
            Assert.Equal(SHA1.Create().ComputeHash(covered.ToArray()), inner.ToArray());
            foreach (SignerInformation s in cms.GetSignerInfos().GetSigners()) Assert.True(s.Verify(cert));

            string output = Fixtures.PathOf("sealed1.pdf");
            File.WriteAllBytes(output, signed);
            Fixtures.Run("qpdf", "--check " + output);
            Assert.Contains("Signature is Valid", Fixtures.Run("pdfsig", output));
            // the seal picture is centred on posX/posY; it went through FormartTransparent, so the text shows through its white
            Assert.True(Fixtures.IsRed(Fixtures.PixelAt(output, 1, (int)posX, (int)(842 - posY) + 30)));
            Assert.True(Fixtures.PixelAt(output, 1, dark.X, dark.Y).R < 100);
            PdfDictionary sig = new PdfReader(output, null).AcroFields.GetSignatureDictionary("Signature1");
            // ContactInfo holds Base64 of UTF-8 XML that contains the seal id and the sign result.
            string contact = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(sig.GetAsString(PdfName.CONTACTINFO).ToUnicodeString()));
            Assert.Contains("<sid>SID-1</sid>", contact);
            Assert.Contains("<signResult>", contact);
        }

        [Fact]
        public void SealOnEachNamedPageAndCrossPageSeal()
        {
            string src = ThreePages();
            PDFSignInterface plugin = new PDFSignImpl();
            Assert.Equal(0, plugin.SetReader(src, ""));
            string multi = Fixtures.PathOf("multi.pdf");
            // Type 2 with pages "1,3" puts a seal on pages 1 and 3 only, within one signature.
            Assert.Equal(0, Fixtures.Seal(plugin, Fixtures.SealXml(Fixtures.CertB64(), 2, "1,3", 300, 400, ""), multi));
            Assert.True(Fixtures.IsRed(Fixtures.PixelAt(multi, 1, 300, 842 - 400 - 30)));
            Assert.False(Fixtures.IsRed(Fixtures.PixelAt(multi, 2, 300, 842 - 400 - 30)));
            Assert.True(Fixtures.IsRed(Fixtures.PixelAt(multi, 3, 300, 842 - 400 - 30)));
            Assert.Contains("Signature is Valid", Fixtures.Run("pdfsig", multi));

            Assert.Equal(0, plugin.SetReader(src, ""));
            string cross = Fixtures.PathOf("cross.pdf");
            // Type 3 with page "0", x 0 and y 400 shows red at x 594 but not at 560 on each page,
            // so the seal appears only at the right edge of every page.
            Assert.Equal(0, Fixtures.Seal(plugin, Fixtures.SealXml(Fixtures.CertB64(), 3, "0", 0, 400, ""), cross));
            for (int page = 1; page <= 3; page++)
            {
                Assert.True(Fixtures.IsRed(Fixtures.PixelAt(cross, page, 594, 842 - 400)));
                Assert.False(Fixtures.IsRed(Fixtures.PixelAt(cross, page, 560, 842 - 400)));
            }
            Fixtures.Run("qpdf", "--check " + cross);
            Assert.Contains("Signature is Valid", Fixtures.Run("pdfsig", cross));
        }

        [Fact]
        public void SecondSealLeavesTheFirstValid()
        {
            PDFSignInterface plugin = new PDFSignImpl();
            Assert.Equal(0, plugin.SetReader(ThreePages(), ""));
            Assert.Equal(0, Fixtures.Seal(plugin, Fixtures.SealXml(Fixtures.CertB64(), 1, "1", 150, 600, ""), null));
            // The signed output becomes the reader, so the second seal is built on the first one's
            // file, and pdfsig then finds both signatures valid.
            Assert.True(plugin.MakeOutputB64AndLoad2Reader());
            string twice = Fixtures.PathOf("twice.pdf");
            Assert.Equal(0, Fixtures.Seal(plugin, Fixtures.SealXml(Fixtures.CertB64(), 1, "2", 400, 300, ""), twice));
            string report = Fixtures.Run("pdfsig", twice);
            Assert.Contains("Signature1", report);
            Assert.Contains("Signature2", report);
            Assert.Equal(2, report.Split(new[] { "Signature is Valid" }, StringSplitOptions.None).Length - 1);
            Fixtures.Run("qpdf", "--check " + twice);
        }

        /// <summary>
        /// Seals page 1 of a fresh document and crops a 100-pixel square from column 150 and row
        /// 192. For a seal at (200, 600), the centre row is 242, so the centre sits at (50, 50) of
        /// the crop.
        /// </summary>
        private static Bitmap SealBox(string xml)
        {
            PDFSignInterface plugin = new PDFSignImpl();
            Assert.Equal(0, plugin.SetReader(ThreePages(), ""));
            string output = Fixtures.PathOf("box" + Guid.NewGuid().ToString("N") + ".pdf");
            Assert.Equal(0, Fixtures.Seal(plugin, xml, output));
            using (Bitmap page = Fixtures.Render(output, 1))
            {
                return page.Clone(new Rectangle(150, 842 - 650, 100, 100), page.PixelFormat);
            }
        }

        [Fact]
        public void SealPictureCarriesItsWatermarkAndTurnsGreyUnderFlag5()
        {
            string plain = Fixtures.SealXml(Fixtures.CertB64(), 1, "1", 200, 600, "");
            string marked = Fixtures.SealXml(Fixtures.CertB64(), 1, "1", 200, 600, "<waterMark><type>1</type><content>WM</content><red>0</red><green>0</green><blue>255</blue></waterMark>");
            int differ = 0;
            using (Bitmap a = SealBox(plain))
            using (Bitmap b = SealBox(marked))
            {
                for (int x = 0; x < 100; x++)
                    for (int y = 0; y < 100; y++)
                        if (Math.Abs(a.GetPixel(x, y).B - b.GetPixel(x, y).B) > 40) differ++;
            }
            Assert.True(differ > 50);
            PDFSignImpl flag = new PDFSignImpl();
            try
            {
                // The flag set on this instance also changes the instance SealBox makes, so it is
                // shared state; the finally block sets it back to 0 for other tests.
                flag.SetProjectFlag(5);
                using (Bitmap grey = SealBox(plain))
                {
                    Color c = grey.GetPixel(50, 20);
                    // Channels that are nearly equal and below 200 mean a grey seal at (50, 20),
                    // which is 30 rows above the centre.
                    Assert.True(Math.Abs(c.R - c.G) < 10 && Math.Abs(c.G - c.B) < 10 && c.R < 200);
                }
            }
            finally
            {
                flag.SetProjectFlag(0);
            }
        }

        [Fact]
        public void SigningErrorsKeepTheirCodes()
        {
            PDFSignInterface plugin = new PDFSignImpl();
            Assert.Equal(1002, plugin.SetReader(Fixtures.PathOf("absent.pdf"), ""));
            Assert.Equal(1010, plugin.CreateSignStamper());
            Assert.Equal(1009, plugin.SetSignatureInfo(""));
            // Seal information that is empty or lacks its sid gives 1009.
            Assert.Equal(1009, plugin.SetSignatureInfo(Fixtures.SealXml(Fixtures.CertB64(), 1, "1", 100, 100, "").Replace("<sid>SID-1</sid>", "")));
            Assert.Equal(0, plugin.SetReader(ThreePages(), ""));
            Assert.Equal(0, plugin.SetSignatureInfo(Fixtures.SealXml("bm90IGEgY2VydA==", 1, "1", 100, 100, "")));
            // A certificate value other than the fixture's is accepted by SetSignatureInfo and is
            // only refused, with 1020, when the stamper is built.
            Assert.Equal(1020, plugin.CreateSignStamper());
        }
    }
}
