// stubs/TGTextSharp: the form fields of a document read back: names, widgets and their places,
// signatures, their coverage and the revision before each.
using System;
using System.Collections.Generic;
using System.IO;
using TGTextSharp.text.io;
using TGTextSharp.text.pdf.security;

namespace TGTextSharp.text.pdf
{
    public class PRAcroForm
    {
        public class FieldInformation
        {
            internal FieldInformation(string name, PRIndirectReference reference, PdfDictionary info)
            {
                Name = name;
                Ref = reference;
                Info = info;
            }

            public string Name { get; private set; }
            public PRIndirectReference Ref { get; private set; }
            public PdfDictionary Info { get; private set; }
        }

        private readonly List<FieldInformation> m_fields = new List<FieldInformation>();

        internal PRAcroForm(PdfReader reader, PdfDictionary form)
        {
            PdfArray fields = form.GetAsArray(PdfName.FIELDS);
            if (fields != null) Collect(fields, null, new HashSet<int>());
        }

        private void Collect(PdfArray fields, string parent, HashSet<int> seen)
        {
            foreach (PdfObject item in fields.ArrayList)
            {
                PRIndirectReference r = item as PRIndirectReference;
                if (r == null || !seen.Add(r.Number)) continue;
                PdfDictionary field = PdfReader.GetPdfObject(r) as PdfDictionary;
                if (field == null) continue;
                PdfString t = field.GetAsString(PdfName.T);
                string name = t == null ? parent : parent == null ? t.ToUnicodeString() : parent + "." + t.ToUnicodeString();
                PdfArray kids = field.GetAsArray(PdfName.KIDS);
                bool namedKids = false;
                if (kids != null)
                {
                    foreach (PdfObject kid in kids.ArrayList)
                    {
                        PdfDictionary k = PdfReader.GetPdfObject(kid) as PdfDictionary;
                        if (k != null && k.Get(PdfName.T) != null) namedKids = true;
                    }
                }
                if (namedKids) Collect(kids, name, seen);
                else if (name != null) m_fields.Add(new FieldInformation(name, r, field));
            }
        }

        public List<FieldInformation> Fields
        {
            get { return m_fields; }
        }
    }

    public class AcroFields
    {
        public class FieldPosition
        {
            public int page;
            public Rectangle position;
        }

        private readonly PdfReader m_reader;

        internal AcroFields(PdfReader reader)
        {
            m_reader = reader;
        }

        private PRAcroForm.FieldInformation Find(string name)
        {
            if (m_reader.AcroForm == null) return null;
            foreach (PRAcroForm.FieldInformation f in m_reader.AcroForm.Fields)
            {
                if (f.Name == name) return f;
            }
            return null;
        }

        private static PdfObject Inherited(PdfDictionary field, PdfName key)
        {
            for (int depth = 0; field != null && depth < 32; depth++)
            {
                if (field.Get(key) != null) return field.GetDirectObject(key);
                field = field.GetAsDict(PdfName.PARENT);
            }
            return null;
        }

        /// <summary>The fields of type /Sig whose /V has a /ByteRange, in the order they were signed.</summary>
        public List<string> GetSignatureNames()
        {
            List<KeyValuePair<long, string>> found = new List<KeyValuePair<long, string>>();
            if (m_reader.AcroForm != null)
            {
                foreach (PRAcroForm.FieldInformation f in m_reader.AcroForm.Fields)
                {
                    PdfName ft = Inherited(f.Info, PdfName.FT) as PdfName;
                    PdfDictionary v = Inherited(f.Info, PdfName.V) as PdfDictionary;
                    PdfArray range = v == null ? null : v.GetAsArray(PdfName.BYTERANGE);
                    if (ft == null || !ft.Equals(PdfName.SIG) || range == null || range.Size < 2) continue;
                    long[] r = range.AsLongArray();
                    found.Add(new KeyValuePair<long, string>(r[r.Length - 2] + r[r.Length - 1], f.Name));
                }
            }
            List<string> names = new List<string>();
            foreach (KeyValuePair<long, string> p in StableSort(found)) names.Add(p.Value);
            return names;
        }

        private static List<KeyValuePair<long, string>> StableSort(List<KeyValuePair<long, string>> list)
        {
            List<KeyValuePair<long, string>> sorted = new List<KeyValuePair<long, string>>();
            foreach (KeyValuePair<long, string> item in list)
            {
                int i = sorted.Count;
                while (i > 0 && sorted[i - 1].Key > item.Key) i--;
                sorted.Insert(i, item);
            }
            return sorted;
        }

        /// <summary>One place per widget, the page found through the pages' /Annots.</summary>
        public IList<FieldPosition> GetFieldPositions(string name)
        {
            List<FieldPosition> positions = new List<FieldPosition>();
            PRAcroForm.FieldInformation f = Find(name);
            if (f == null) return positions;
            List<PdfObject> widgets = new List<PdfObject>();
            PdfArray kids = f.Info.GetAsArray(PdfName.KIDS);
            if (kids != null) widgets.AddRange(kids.ArrayList);
            else widgets.Add(f.Ref);
            foreach (PdfObject w in widgets)
            {
                PdfDictionary widget = PdfReader.GetPdfObject(w) as PdfDictionary;
                PdfArray rect = widget == null ? null : widget.GetAsArray(PdfName.RECT);
                if (rect == null || rect.Size < 4) continue;
                float[] v = new float[4];
                for (int i = 0; i < 4; i++) v[i] = ((PdfNumber)rect.GetDirectObject(i)).FloatValue;
                FieldPosition p = new FieldPosition();
                p.position = new Rectangle(v[0], v[1], v[2], v[3]);
                p.page = PageOf(w as PdfIndirectReference);
                positions.Add(p);
            }
            return positions;
        }

        private int PageOf(PdfIndirectReference widget)
        {
            if (widget == null) return 0;
            for (int page = 1; page <= m_reader.NumberOfPages; page++)
            {
                PdfArray annots = m_reader.GetPageN(page).GetAsArray(PdfName.ANNOTS);
                if (annots == null) continue;
                foreach (PdfObject a in annots.ArrayList)
                {
                    PdfIndirectReference r = a as PdfIndirectReference;
                    if (r != null && r.Number == widget.Number) return page;
                }
            }
            return 0;
        }

        public PdfDictionary GetSignatureDictionary(string name)
        {
            PRAcroForm.FieldInformation f = Find(name);
            return f == null ? null : Inherited(f.Info, PdfName.V) as PdfDictionary;
        }

        private long[] Range(string name)
        {
            PdfDictionary v = GetSignatureDictionary(name);
            PdfArray range = v == null ? null : v.GetAsArray(PdfName.BYTERANGE);
            return range == null ? null : range.AsLongArray();
        }

        /// <summary>Whether the byte range ends at the end of the file.</summary>
        public bool SignatureCoversWholeDocument(string name)
        {
            long[] r = Range(name);
            return r != null && r[r.Length - 2] + r[r.Length - 1] == m_reader.FileLength;
        }

        public PdfPKCS7 VerifySignature(string name)
        {
            PdfDictionary v = GetSignatureDictionary(name);
            if (v == null) return null;
            long[] r = Range(name);
            Stream s = new RASInputStream(new RandomAccessSourceFactory().CreateRanged(new ArrayRandomAccessSource(m_reader.Bytes), r));
            byte[] covered = new byte[s.Length];
            s.Read(covered, 0, covered.Length);
            return new PdfPKCS7(v, covered);
        }

        /// <summary>No signature of the document was signed after this one.</summary>
        public bool IsLastSignature(string name)
        {
            List<string> names = GetSignatureNames();
            return names.Count > 0 && names[names.Count - 1] == name;
        }

        /// <summary>The document as it was before this signature's revision: the bytes up to and including
        /// the %%EOF line that precedes it; null where there is none.</summary>
        public Stream ExtractLastRevision(string name)
        {
            long[] r = Range(name);
            if (r == null || r.Length < 2) return null;
            byte[] data = m_reader.Bytes;
            int eof = PdfParser.LastIndexOf(data, "%%EOF", (int)Math.Min(r[1], data.Length));
            if (eof < 0) return null;
            int end = eof + 5;
            if (end < data.Length && data[end] == '\r') end++;
            if (end < data.Length && data[end] == '\n') end++;
            byte[] revision = new byte[end];
            Array.Copy(data, revision, end);
            return new RASInputStream(new ArrayRandomAccessSource(revision));
        }
    }
}
