/*
 * Tests of the plugin's markup features on a three-page LibreOffice PDF: QR codes, fingerprint
 * fields, watermarks, sign images and comments. Results are checked by decoding rendered QR codes
 * with zbarimg, reading fields and sizes with PdfReader, parsing the comment XML, and testing
 * pixel colours. Pixel rows are written as 842 minus a PDF y, which turns PDF's bottom-up y on an
 * 842-point-high page into the render's top-down rows. A further 30 is subtracted to move inside
 * the drawn area.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using LanvaNia;
using TGTextSharp.text.pdf;
using Xunit;

namespace PDFSign.Tests
{
    public class MarkupTests
    {
        private readonly PDFSignInterface m_plugin = new PDFSignImpl();

        /// <summary>
        /// Each call reruns LibreOffice on the same name, so it rewrites markup.pdf at the same
        /// path.
        /// </summary>
        private static string Pages()
        {
            return Fixtures.LibreOfficePdf("markup", "first\fsecond\fthird");
        }

        private static string Decode(string pdf)
        {
            string prefix = Fixtures.PathOf("qr" + Guid.NewGuid().ToString("N"));
            // Only page 1 is rendered, at 100 dpi, so the code is checked only when it is on that
            // page.
            Fixtures.Run("pdftoppm", "-r 100 -png -singlefile -f 1 -l 1 " + pdf + " " + prefix);
            // --raw prints only the decoded data. Run throws if zbarimg exits non-zero.
            return Fixtures.Run("zbarimg", "-q --raw " + prefix + ".png").Trim();
        }

        [Fact]
        public void QRCodesStandWhereAskedAsFieldsNamedAfterTheSeal()
        {
            PDFSignInterface plugin = new PDFSignImpl();
            string sealedPdf = Fixtures.PathOf("qr-sealed.pdf");
            plugin.SetReader(Pages(), "");
            Fixtures.Seal(plugin, Fixtures.SealXml(Fixtures.CertB64(), 1, "1", 150, 600, ""), sealedPdf);
            // A plain seal does not count as a QR code. Only the file that AddQRCode returns does.
            Assert.False(plugin.IsQRCode(sealedPdf));
            // The object number of the seal's field tells AddQRCode which seal to attach to. The
            // new field's name is then built from that seal's name.
            int seal = new PdfReader(sealedPdf, null).AcroForm.Fields[0].Ref.Number;
            string qr = Fixtures.PathOf("qr.pdf");
            // AddQRCode returns the new PDF as base64. The URL's non-ASCII characters must survive
            // the round trip through zbarimg.
            File.WriteAllBytes(qr, Convert.FromBase64String(plugin.AddQRCode(sealedPdf, "https://verify.test/验证?id=42", 1, 300, 400, seal)));
            Assert.Equal("https://verify.test/验证?id=42", Decode(qr));
            Assert.True(plugin.IsQRCode(qr));
            PRAcroForm.FieldInformation field = new PdfReader(qr, null).AcroForm.Fields[1];
            Assert.Equal("Signature1_QRCode", field.Name);
            Assert.Equal(-3, plugin.IsSignature(qr, field.Ref.Number));
            TGTextSharp.text.Rectangle box = new PdfReader(qr, null).AcroFields.GetFieldPositions(field.Name)[0].position;
            // The field is centred on the 300,400 that was passed in, to the nearest point.
            Assert.Equal(300, (box.Left + box.Right) / 2, 0);
            Assert.Equal(400, (box.Bottom + box.Top) / 2, 0);

            string turned = Fixtures.PathOf("qr-turned.pdf");
            File.WriteAllBytes(turned, Convert.FromBase64String(plugin.AddQRCodeSG(Pages(), "turned code", 1, 100, 500, 0, 0.9f, 4, 30)));
            Assert.Equal("turned code", Decode(turned));
            // The field gets the same name even without a seal in the document.
            Assert.Equal("Signature1_QRCode", new PdfReader(turned, null).AcroForm.Fields[0].Name);
        }

        [Fact]
        public void FingerprintIsAFieldCarryingItsContact()
        {
            string src = Pages();
            string finger = Fixtures.PathOf("finger.pdf");
            string picture = Fixtures.Picture("finger.bmp", ImageFormat.Bmp, 80, 100);
            Assert.Equal(0, m_plugin.SetFingerSign(src, finger, picture, "指纹 contact", 1, 300, 300, 80, 100));
            // Point 300,300 is the fingerprint's place. The pixel checked is 30 points above it in
            // PDF terms.
            Assert.True(Fixtures.IsRed(Fixtures.PixelAt(finger, 1, 300, 842 - 300 - 30)));
            PRAcroForm.FieldInformation field = new PdfReader(finger, null).AcroForm.Fields[0];
            Assert.Equal("Signature1_Finger", field.Name);
            Assert.Equal(5, m_plugin.IsSignature(finger, field.Ref.Number));
            Assert.Equal("指纹 contact", System.Text.Encoding.Default.GetString(Convert.FromBase64String(m_plugin.GetFingerTemplate(finger, field.Ref.Number))));
            Assert.Equal(0, m_plugin.DeleteFingerSign(finger, field.Ref.Number));
            // After the delete, the file is byte-for-byte identical to the source, so removing the
            // fingerprint leaves no trace.
            Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(finger));
        }

        [Fact]
        public void WatermarksGoOnEveryPageOrOnThePageNamed()
        {
            string src = Pages();
            string image = Convert.ToBase64String(File.ReadAllBytes(Fixtures.Picture("mark.png", ImageFormat.Png, 100, 100)));
            string all = Fixtures.PathOf("mark-all.pdf");
            Assert.Equal(0, m_plugin.AddWaterMark(src, all, image, 100, 100));
            for (int page = 1; page <= 3; page++)
            {
                Color c = Fixtures.PixelAt(all, page, 150, 842 - 150 - 30);
                // Red at 40% over white gives R = 255 and G = B ≈ 0.6 × 255 = 153. That is why the
                // check wants G between 120 and 200.
                Assert.True(c.R > 240 && c.G > 120 && c.G < 200, "40% opacity red, not " + c);
            }
            string one = Fixtures.PathOf("mark-one.pdf");
            // Page 2 only. Pages 1 and 2 are then tested at the same point, and only page 2 should
            // be red.
            Assert.Equal(0, m_plugin.AddWaterMarkByPage(src, one, image, 200, 300, 2, 1f, 0));
            Assert.False(Fixtures.IsRed(Fixtures.PixelAt(one, 1, 250, 842 - 350 - 30)));
            Assert.True(Fixtures.IsRed(Fixtures.PixelAt(one, 2, 250, 842 - 350 - 30)));
            // Page 9 is beyond the three pages and returns 4.
            Assert.Equal(4, m_plugin.AddWaterMarkByPage(src, Fixtures.PathOf("mark-none.pdf"), image, 200, 300, 9, 1f, 0));
            Fixtures.Run("qpdf", "--check " + one);
        }

        [Fact]
        public void SignImagesAreFittedIntoTheirBoxes()
        {
            string wide = Fixtures.Picture("wide.png", ImageFormat.Png, 200, 100);
            string pdf = Fixtures.PathOf("images.pdf");
            // The spec lists the page, four numbers and the picture path, separated by commas.
            Assert.Equal(0, m_plugin.AddSignImage(Pages(), pdf, "2,100,300,203,202," + wide));
            // The call deletes the picture file it was given.
            Assert.False(File.Exists(wide));
            Assert.True(Fixtures.IsRed(Fixtures.PixelAt(pdf, 2, 200, 842 - 350 - 30)));
            Assert.False(Fixtures.IsRed(Fixtures.PixelAt(pdf, 2, 200, 842 - 450)));
            // Page 1 stays untouched at the point where page 2 turned red.
            Assert.False(Fixtures.IsRed(Fixtures.PixelAt(pdf, 1, 200, 842 - 350 - 30)));
        }

        [Fact]
        public void CommentsAreAddedListedRemovedAndMerged()
        {
            string src = Pages();
            string one = Fixtures.PathOf("comment1.pdf"), two = Fixtures.PathOf("comment2.pdf");
            Assert.Equal(0, m_plugin.AddComment(src, one, 1, 380, 680, "付款理由", "张三", "D:20160326081931+08'00'"));
            Assert.Equal(0, m_plugin.AddComment(one, two, 2, 100, 200, "second", "root", ""));
            string xml = m_plugin.GetComment(two);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNodeList comments = doc.SelectNodes("/CommentData/CommentList/Comment");
            Assert.Equal(2, comments.Count);
            Assert.Equal("张三", comments[0]["author"].InnerText);
            Assert.Equal("付款理由", comments[0]["content"].InnerText);
            // The comment placed at 380,680 gets an 18-point square box: [380, 680, 380+18,
            // 680+18].
            Assert.Equal("[380,680,398,698]", comments[0]["rect"].InnerText);
            Assert.StartsWith("D:20160326081931", comments[0]["date"].InnerText);
            Assert.Equal("0", doc.SelectSingleNode("/CommentData/retCode").InnerText);

            string id = comments[0]["xrefId"].InnerText;
            // The xrefId from GetComment is the id that RemoveComment takes. The reply repeats the
            // removed comment's XML and ends with retCode 0.
            string removed = m_plugin.RemoveComment(two, Fixtures.PathOf("comment3.pdf"), int.Parse(id), 1);
            Assert.Contains("<content>付款理由</content>", removed);
            Assert.EndsWith("<retCode>0</retCode>", removed);
            Assert.DoesNotContain("付款理由", m_plugin.GetComment(Fixtures.PathOf("comment3.pdf")));
            // An id that matches no comment gives only retCode -1.
            Assert.Equal("<retCode>-1</retCode>", m_plugin.RemoveComment(two, Fixtures.PathOf("comment4.pdf"), 9999, 1));

            string merged = Fixtures.PathOf("comment5.pdf");
            // The XML listing taken from "two" is replayed onto a fresh copy of the source. The
            // second comment's page 2 must come back.
            Assert.Equal(0, m_plugin.mergeComment(src, merged, "", xml));
            string again = m_plugin.GetComment(merged);
            Assert.Contains("<author>张三</author><content>付款理由</content>", again);
            Assert.Contains("<page>2</page>", again);
        }
    }
}
