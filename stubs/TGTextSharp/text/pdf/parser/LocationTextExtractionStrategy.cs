// stubs/TGTextSharp: finding a keyword's places on a page; PdfPig reads the page's letters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace TGTextSharp.text.pdf.parser
{
    public class PdfReaderContentParser
    {
        private readonly PdfReader m_reader;
        private PdfDocument m_document;

        public PdfReaderContentParser(PdfReader reader)
        {
            m_reader = reader;
        }

        public LocationTextExtractionStrategy ProcessContent(int page, LocationTextExtractionStrategy strategy)
        {
            if (m_document == null)
            {
                ParsingOptions options = new ParsingOptions();
                if (m_reader.Password != null) options.Password = Encoding.UTF8.GetString(m_reader.Password);
                m_document = PdfDocument.Open(m_reader.Bytes, options);
            }
            strategy.SetLetters(page, m_document.GetPage(page).Letters);
            return strategy;
        }
    }

    public class LocationTextExtractionStrategy
    {
        private int m_page;
        private readonly List<Letter> m_letters = new List<Letter>();

        internal void SetLetters(int page, IEnumerable<Letter> letters)
        {
            m_page = page;
            m_letters.Clear();
            foreach (Letter l in letters)
            {
                if (!string.IsNullOrWhiteSpace(l.Value)) m_letters.Add(l);
            }
        }

        /// <summary>Each place of the keyword on the page as "page,x,y" (the centre of its box), joined by "|".</summary>
        public string GetKeywordLocation(int page, string keyword)
        {
            StringBuilder result = new StringBuilder();
            string key = new string(Array.FindAll(keyword.ToCharArray(), c => !char.IsWhiteSpace(c)));
            if (page != m_page || key.Length == 0) return "";
            StringBuilder text = new StringBuilder();
            List<int> owner = new List<int>();
            for (int i = 0; i < m_letters.Count; i++)
            {
                text.Append(m_letters[i].Value);
                for (int k = 0; k < m_letters[i].Value.Length; k++) owner.Add(i);
            }
            string all = text.ToString();
            for (int at = all.IndexOf(key, StringComparison.Ordinal); at >= 0; at = all.IndexOf(key, at + key.Length, StringComparison.Ordinal))
            {
                double left = double.MaxValue, bottom = double.MaxValue, right = double.MinValue, top = double.MinValue;
                for (int i = owner[at]; i <= owner[at + key.Length - 1]; i++)
                {
                    UglyToad.PdfPig.Core.PdfRectangle box = m_letters[i].GlyphRectangle;
                    left = Math.Min(left, box.Left);
                    bottom = Math.Min(bottom, box.Bottom);
                    right = Math.Max(right, box.Right);
                    top = Math.Max(top, box.Top);
                }
                if (result.Length > 0) result.Append('|');
                result.Append(page).Append(',').Append(((left + right) / 2).ToString("0.##", CultureInfo.InvariantCulture))
                    .Append(',').Append(((bottom + top) / 2).ToString("0.##", CultureInfo.InvariantCulture));
            }
            return result.ToString();
        }
    }
}
