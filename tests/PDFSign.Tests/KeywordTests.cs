/*
 * Checks that SearchKeyword finds a phrase on each page where it appears. Each "page,x,y" result
 * must lie within 1.5 points of the word centre that pdftotext -bbox reports. The test then seals
 * at the second place and checks that the signature field is centred there. An absent keyword, an
 * empty keyword and an empty path each give an empty string.
 */
using System;
using System.Globalization;
using LanvaNia;
using TGTextSharp.text.pdf;
using Xunit;

namespace PDFSign.Tests
{
    public class KeywordTests
    {
        [Fact]
        public void KeywordPlacesOnEveryPageAndASealStandsOnIt()
        {
            // The form feed makes two pages, and the keyword appears once on each.
            string pdf = Fixtures.LibreOfficePdf("keyword", "合同编号 Contract ABC\n甲方签字处\n\f第二页 Contract 甲方签字处 end\n");
            PDFSignInterface plugin = new PDFSignImpl();
            string found = plugin.SearchKeyword(pdf, "甲方签字处");
            // Places are separated by '|' and hold page, x and y in the same order as the
            // WordCentres triples, so they can be compared element by element.
            string[] places = found.Split('|');
            Assert.Equal(2, places.Length);
            // the places pdftotext -bbox gives the word in the same file, whatever fonts laid it out
            System.Collections.Generic.List<double[]> expected = Fixtures.WordCentres(pdf, "甲方签字处");
            double[] first = Array.ConvertAll(places[0].Split(','), s => double.Parse(s, CultureInfo.InvariantCulture));
            double[] second = Array.ConvertAll(places[1].Split(','), s => double.Parse(s, CultureInfo.InvariantCulture));
            Assert.Equal(expected[0], first, new Near());
            Assert.Equal(expected[1], second, new Near());

            Assert.Equal("", plugin.SearchKeyword(pdf, "absent"));
            Assert.Equal("", plugin.SearchKeyword(pdf, ""));
            Assert.Equal("", plugin.SearchKeyword("", "Contract"));

            plugin.SetReader(pdf, "");
            string sealedPdf = Fixtures.PathOf("keyword-sealed.pdf");
            // posPage "2" and the second place's x and y become the seal's position.
            Fixtures.Seal(plugin, Fixtures.SealXml(Fixtures.CertB64(), 1, "2", (float)second[1], (float)second[2], ""), sealedPdf);
            AcroFields.FieldPosition at = new PdfReader(sealedPdf, null).AcroFields.GetFieldPositions("Signature1")[0];
            Assert.Equal(2, at.page);
            // Precision 0 compares after rounding to whole points.
            Assert.Equal(second[1], (at.position.Left + at.position.Right) / 2, 0);
            Assert.Equal(second[2], (at.position.Bottom + at.position.Top) / 2, 0);
        }

        /// <summary>
        /// Equality with a tolerance is not transitive. The constant hash code makes any hashing
        /// fall back on Equals, so values that Equals treats as near are never split apart.
        /// </summary>
        private class Near : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double a, double b)
            {
                return Math.Abs(a - b) < 1.5;
            }

            public int GetHashCode(double d)
            {
                return 0;
            }
        }
    }
}
