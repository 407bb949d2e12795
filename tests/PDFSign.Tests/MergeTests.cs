/*
 * Tests merging: two seals are made from the same unchanged source, each on its own copy. mergePdf
 * then writes both onto that source, using the merge information gathered while the signer's key
 * is in the store. The result is checked with qpdf, pdfsig, the plugin's own seal count and
 * listing, and red pixels under each seal. The test ends with clearing the merge information and
 * with the codes mergePdf returns for bad input.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using LanvaNia;
using Xunit;

namespace PDFSign.Tests
{
    public class MergeTests
    {
        [Fact]
        public void SealsSignedOnSeparateCopiesAreStampedAgainOntoTheOriginal()
        {
            string src = Fixtures.LibreOfficePdf("merge-src", "first\fsecond");
            PDFSignInterface plugin = new PDFSignImpl();
            plugin.SetReader(src, "");
            Assert.Equal(0, Fixtures.Seal(plugin, Fixtures.SealXml(Fixtures.CertB64(), 1, "1", 150, 600, ""), null));
            byte[] original = File.ReadAllBytes(src);
            // The merge hash is the Base64 SHA-1 of the source with its last 9 bytes left out,
            // read after the first seal, so that seal leaves the source file as it was.
            Assert.Equal(Convert.ToBase64String(SHA1.Create().ComputeHash(original, 0, original.Length - 9)), plugin.GetMergeHash());
            plugin.SetReader(src, "");
            Assert.Equal(0, Fixtures.Seal(plugin, Fixtures.SealXml(Fixtures.CertB64(), 1, "2", 400, 300, ""), null));

            // This is taken outside the store, so it carries no signatures; the 1030 case below
            // uses it.
            string unsigned = plugin.GetMergeInfo();
            string info = null;
            Fixtures.InStore(() => info = plugin.GetMergeInfo());
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(info);
            XmlNodeList seals = doc.SelectNodes("/SignaturePdf/signature");
            Assert.Equal(2, seals.Count);
            Assert.NotEmpty(Convert.FromBase64String(seals[1]["signContent"].InnerText));

            string merged = Fixtures.PathOf("merged-seals.pdf");
            Assert.Equal(0, new PDFSignImpl().mergePdf(src, "", info, merged));
            Fixtures.Run("qpdf", "--check " + merged);
            string report = Fixtures.Run("pdfsig", merged);
            // Splitting on the phrase yields one more piece than it has matches, so this counts
            // valid signatures, and both must pass.
            Assert.Equal(2, report.Split(new[] { "Signature is Valid" }, StringSplitOptions.None).Length - 1);
            Assert.Equal(2, plugin.GetSignNum(merged));
            Assert.Contains("<signId>SID-1</signId>", plugin.GetAllSignature(merged));
            // 842 minus the seal's y turns its PDF height into a row of the rendered page, and 30
            // rows lower still lands on red; for example, y 600 gives row 272.
            Assert.True(Fixtures.IsRed(Fixtures.PixelAt(merged, 1, 150, 842 - 600 + 30)));
            Assert.True(Fixtures.IsRed(Fixtures.PixelAt(merged, 2, 400, 842 - 300 + 30)));

            Assert.Equal(0, plugin.AddMergeSignData("c2lnbmVk"));
            Assert.Equal(0, plugin.ClearMergeInfo());
            Assert.Equal("", plugin.GetMergeInfo());
            Assert.Equal(1035, new PDFSignImpl().mergePdf(src, "", "not xml", Fixtures.PathOf("merge-bad.pdf")));
            Assert.Equal(1002, new PDFSignImpl().mergePdf(Fixtures.PathOf("absent.pdf"), "", info, Fixtures.PathOf("merge-bad.pdf")));
            // merge information made without the signer's key in the store carries no signature to write
            Assert.Equal(1030, new PDFSignImpl().mergePdf(src, "", unsigned, Fixtures.PathOf("merge-bad.pdf")));
            // a seal on each named page where no named page is in the document
            string beyond = info.Replace("<signType>1</signType>", "<signType>2</signType>").Replace("<pageNo>1</pageNo>", "<pageNo>5-6</pageNo>");
            // src has only two pages, so the pages 5-6 named by the altered information don't
            // exist.
            Assert.Equal(1024, new PDFSignImpl().mergePdf(src, "", beyond, Fixtures.PathOf("merge-bad.pdf")));
        }
    }
}
