/*
 * Tests that drive a PDFSignImpl through PDFSignInterface, using files made by Fixtures:
 * LibreOffice PDFs, pictures drawn with System.Drawing, and outputs of qpdf, tiffcp and soffice.
 * Each test checks the plugin's integer return code and then reads the result back, either with
 * PdfReader for page count and size, with pdftotext for text, or by rendering a page with pdftoppm
 * and testing a pixel colour. Fixtures.Run throws on any non-zero exit, so a failing external tool
 * also fails the test.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using LanvaNia;
using TGTextSharp.text.pdf;
using Xunit;

namespace PDFSign.Tests
{
    public class ConversionTests
    {
        /// <summary>
        /// xUnit builds a new ConversionTests for every test, so each test gets its own plugin and
        /// no state carries from one test to another.
        /// </summary>
        private readonly PDFSignInterface m_plugin = new PDFSignImpl();

        [Fact]
        public void GetPageNumReadsClassicXrefObjectStreamsAndMissingFiles()
        {
            // Each form feed starts a new page, so this text gives three pages.
            string lo = Fixtures.LibreOfficePdf("pages", "one\fsecond page\fthird");
            Assert.Equal(3, m_plugin.GetPageNum(lo));
            string packed = Fixtures.PathOf("packed.pdf");
            // Rewriting the file with object streams moves the page objects into compressed
            // streams. The /ObjStm check confirms this, so the second count goes through that path
            // and not through the classic xref table.
            Fixtures.Run("qpdf", "--object-streams=generate " + lo + " " + packed);
            Assert.Contains("/ObjStm", File.ReadAllText(packed));
            Assert.Equal(3, m_plugin.GetPageNum(packed));
            // A file that does not exist gives 0 pages rather than an exception.
            Assert.Equal(0, m_plugin.GetPageNum(Fixtures.PathOf("missing.pdf")));
        }

        [Fact]
        public void GetPageNumRebuildsABrokenCrossReference()
        {
            string lo = Fixtures.LibreOfficePdf("broken", "one\ftwo");
            byte[] b = File.ReadAllBytes(lo);
            // ISO-8859-1 maps every byte to exactly one char and back, so the binary streams
            // survive the string round trip unchanged.
            string text = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(b);
            int at = text.LastIndexOf("startxref");
            string broken = Fixtures.PathOf("broken-xref.pdf");
            // Offset 12 points into the file header instead of at a cross-reference section, so
            // the reader cannot use the xref and has to rebuild it.
            File.WriteAllText(broken, text.Substring(0, at) + "startxref\n12\n%%EOF\n", System.Text.Encoding.GetEncoding("ISO-8859-1"));
            Assert.Equal(2, m_plugin.GetPageNum(broken));
            // IsRebuilt confirms that the page count of 2 came from the repair path.
            Assert.True(new PdfReader(broken, null).IsRebuilt());
        }

        [Theory]
        [InlineData("png")]
        [InlineData("jpg")]
        [InlineData("bmp")]
        public void ConvertPicToPdfGivesOnePageOfThePictureWithMargins(string kind)
        {
            ImageFormat format = kind == "png" ? ImageFormat.Png : kind == "jpg" ? ImageFormat.Jpeg : ImageFormat.Bmp;
            string pic = Fixtures.Picture("pic." + kind, format, 200, 120);
            string pdf = Fixtures.PathOf("pic-" + kind + ".pdf");
            Assert.Equal(0, m_plugin.ConvertPicToPdf(pic, pdf));
            PdfReader reader = new PdfReader(pdf, null);
            Assert.Equal(1, reader.NumberOfPages);
            // The 200×120 picture gives a 220×140 page, 20 points wider and taller than its size
            // in pixels.
            Assert.Equal(220, reader.GetPageSize(1).Width);
            Assert.Equal(140, reader.GetPageSize(1).Height);
            // Point 40,70 lies inside the page's margin band. It should be on the red ellipse and
            // away from the blue 10-point square at the picture's centre.
            Assert.True(Fixtures.IsRed(Fixtures.PixelAt(pdf, 1, 40, 70)));
            // A missing source picture returns 1.
            Assert.Equal(1, m_plugin.ConvertPicToPdf(Fixtures.PathOf("nothing.png"), pdf));
        }

        [Fact]
        public void ConvertTifToPdfGivesAPagePerFrame()
        {
            string[] frames = new string[3];
            // The three frames are 100, 110 and 120 wide and all 80 high. tiffcp then joins them
            // into one multi-frame TIFF.
            for (int i = 0; i < 3; i++) frames[i] = Fixtures.Picture("frame" + i + ".tif", ImageFormat.Tiff, 100 + i * 10, 80);
            string tif = Fixtures.PathOf("multi.tif");
            Fixtures.Run("tiffcp", string.Join(" ", frames) + " " + tif);
            string pdf = Fixtures.PathOf("tif.pdf");
            Assert.Equal(0, m_plugin.ConvertTifToPdf(tif, pdf));
            Assert.Equal(3, m_plugin.GetPageNum(pdf));
        }

        [Fact]
        public void ConvertPicToPdfExAddsAPagePerPictureBetweenOpenAndClose()
        {
            string pdf = Fixtures.PathOf("ex.pdf");
            // On a fresh instance that has started nothing, adding a picture that does not exist
            // returns 2317.
            Assert.Equal(2317, new PDFSignImpl().ConvertPicToPdfEx(Fixtures.PathOf("x.png"), pdf, 300, 400, 0, 1));
            Assert.Equal(0, m_plugin.ConvertPicToPdfEx("", pdf, 300, 400, 0, 0));
            string jpg = Fixtures.Picture("ex.jpg", ImageFormat.Jpeg, 60, 80);
            string png = Fixtures.Picture("ex.png", ImageFormat.Png, 60, 80);
            // The picture paths are separated by ';'. This call adds two pages and the bmp call
            // adds one, giving the three pages asserted below.
            Assert.Equal(0, m_plugin.ConvertPicToPdfEx(jpg + ";" + png, pdf, 300, 400, 0, 1));
            string white = Fixtures.Picture("ex.bmp", ImageFormat.Bmp, 60, 80);
            // The fifth argument is 1 here, which turns on the transparency step checked at the
            // Image.FromFile line.
            Assert.Equal(0, m_plugin.ConvertPicToPdfEx(white, pdf, 300, 400, 1, 1));
            // An empty list with 2 as the last argument ends the sequence that started with 0. The
            // file is only read back after this call.
            Assert.Equal(0, m_plugin.ConvertPicToPdfEx("", pdf, 300, 400, 0, 2));
            PdfReader reader = new PdfReader(pdf, null);
            Assert.Equal(3, reader.NumberOfPages);
            // The 400 passed as the fourth argument is the height that page 3 is asserted to have.
            Assert.Equal(400, reader.GetPageSize(3).Height);
            // picTrans 1: TGImageTrans made the white corners of the third picture transparent
            Assert.Equal(0, Image.FromFile(white).Clone() is Bitmap b ? b.GetPixel(0, 0).A : -1);
            Assert.True(Fixtures.IsRed(Fixtures.PixelAt(pdf, 3, 150, 100)));
        }

        [Fact]
        public void MergePdfFileKeepsEveryPageInOrderWithItsSize()
        {
            string a = Fixtures.LibreOfficePdf("mergeA", "alpha page\fbeta page");
            string b = Fixtures.PathOf("mergeB.pdf");
            m_plugin.ConvertPicToPdf(Fixtures.Picture("merge.png", ImageFormat.Png, 200, 120), b);
            string merged = Fixtures.PathOf("merged.pdf");
            Assert.Equal(0, m_plugin.MergePdfFile(a, b, merged));
            PdfReader reader = new PdfReader(merged, null);
            Assert.Equal(3, reader.NumberOfPages);
            // Width 220 shows that the picture's page kept its own size after the merge, rather
            // than taking the size of the LibreOffice pages.
            Assert.Equal(220, reader.GetPageSize(3).Width);
            Assert.Equal(new PdfReader(a, null).GetPageSize(1).Height, reader.GetPageSize(1).Height);
            string text = Fixtures.PdfText(merged);
            // The order of "alpha" before "beta" in the extracted text shows that the pages of the
            // first file stay in order.
            Assert.True(text.IndexOf("alpha") < text.IndexOf("beta"));
            Assert.True(Fixtures.IsRed(Fixtures.PixelAt(merged, 3, 40, 70)));
            // qpdf --check exits non-zero on a structural error, and Run turns that into an
            // exception.
            Fixtures.Run("qpdf", "--check " + merged);
        }

        [Fact]
        public void WordDocumentsBecomePdfWithTheirText()
        {
            string txt = Fixtures.PathOf("letter.txt");
            File.WriteAllText(txt, "Dear reader 你好");
            // The separate profile folder under Dir/lo keeps soffice from using or locking a
            // user's own LibreOffice profile. The .docx is written next to the .txt.
            Fixtures.Run("soffice", "-env:UserInstallation=file://" + Fixtures.Dir + "/lo --headless --convert-to docx --outdir " + Fixtures.Dir + " " + txt);
            string pdf = Fixtures.PathOf("letter-out.pdf");
            Assert.Equal(0, m_plugin.ConvertWordToPdf(Fixtures.PathOf("letter.docx"), pdf));
            // The Chinese characters must come back through pdftotext, so the text must be
            // extractable, not just drawn.
            Assert.Contains("Dear reader 你好", Fixtures.PdfText(pdf));
            // A .docx that does not exist returns 1.
            Assert.Equal(1, m_plugin.ConvertWordToPdfByPlugin(Fixtures.PathOf("none.docx"), pdf));
        }

        [Fact]
        public void GenerateImageWrapsTextAtTheWidth()
        {
            string b64 = m_plugin.GenerateImage("电子印章 seal text", 0, 20, "255,0,0", 100, 50);
            using (Bitmap img = new Bitmap(new MemoryStream(Convert.FromBase64String(b64))))
            {
                // The width stays within 100 while the height grows past 50. This shows the text
                // wrapped onto more lines rather than being cut off.
                Assert.True(img.Width <= 100);
                Assert.True(img.Height >= 55);
            }
            // Empty text gives an empty string, not an image.
            Assert.Equal("", m_plugin.GenerateImage("", 0, 20, "255,0,0", 100, 50));
            // narrower than one character: each character stands on a line of its own
            System.Threading.Tasks.Task<string> narrow = System.Threading.Tasks.Task.Run(() => m_plugin.GenerateImage("印章", 0, 20, "255,0,0", 5, 50));
            // If the call has not returned after 30 s, the assertion fails instead of hanging the
            // run. The task is then left running.
            Assert.True(narrow.Wait(30000), "GenerateImage returns");
            Assert.NotEmpty(narrow.Result);
        }

        [Fact]
        public void HostCallsThePluginAndSignsWithThePfx()
        {
            PDFSignInterface plugin = new PDFSignImpl();
            string pic = Fixtures.Picture("host.png", ImageFormat.Png, 50, 50);
            string pdf = Fixtures.PathOf("host.pdf");
            // Call takes a tab-separated command. Its result is the method's return value as text.
            Assert.Equal("0", PDFSignHost.Program.Call(plugin, "ConvertPicToPdf\t" + pic + "\t" + pdf, ""));
            // In both calls, the third argument supplies the value written as $_ in the command.
            Assert.Equal("1", PDFSignHost.Program.Call(plugin, "GetPageNum\t$_", pdf));
            Org.BouncyCastle.X509.X509Certificate cert;
            string pfx = Fixtures.Pfx(out cert);
            // Twenty zero bytes form a SHA-1-sized digest for the host to sign.
            string hash = Convert.ToBase64String(new byte[20]);
            string p7 = PDFSignHost.Program.Call(plugin, "#sign\t" + pfx + "\tsecret\t$_", hash);
            Org.BouncyCastle.Cms.CmsSignedData cms = new Org.BouncyCastle.Cms.CmsSignedData(Convert.FromBase64String(p7));
            // Each signer in the returned base64 CMS must verify against the certificate that
            // Fixtures.Pfx put in the PFX.
            foreach (Org.BouncyCastle.Cms.SignerInformation s in cms.GetSignerInfos().GetSigners()) Assert.True(s.Verify(cert));
        }
    }
}
