// stubs/TGTextSharp: annotations, signature fields and the signature appearance that reserves the
// /Contents of a signature, fills its /ByteRange and writes the signed value into place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TGTextSharp.text.io;

namespace TGTextSharp.text.pdf
{
    public class PdfAnnotation : PdfDictionary
    {
        public const int FLAGS_PRINT = 4;
        public const int FLAGS_LOCKED = 128;
        public static readonly PdfName APPEARANCE_NORMAL = PdfName.N;

        protected readonly PdfWriter m_writer;

        public PdfAnnotation(PdfWriter writer, Rectangle rect)
        {
            m_writer = writer;
            Put(PdfName.TYPE, PdfName.ANNOT);
            if (rect != null) Put(PdfName.RECT, rect.ToArray());
        }

        public static PdfAnnotation CreateText(PdfWriter writer, Rectangle rect, string title, string contents, bool open, string icon)
        {
            PdfAnnotation annot = new PdfAnnotation(writer, rect);
            annot.Put(PdfName.SUBTYPE, PdfName.TEXT);
            if (title != null) annot.Put(PdfName.T, new PdfString(title));
            if (contents != null) annot.Put(PdfName.CONTENTS, new PdfString(contents));
            if (open) annot.Put(new PdfName("Open"), new PdfBoolean(true));
            if (icon != null) annot.Put(PdfName.NAME, new PdfName(icon));
            return annot;
        }

        public BaseColor Color
        {
            set { Put(PdfName.C, new PdfArray(new float[] { value.R / 255f, value.G / 255f, value.B / 255f })); }
        }

        public int Flags
        {
            set { Put(PdfName.F, new PdfNumber(value)); }
        }

        /// <summary>The page the annotation goes on (its /P is set when it is added to that page).</summary>
        public int Page { get; set; }

        public void SetAppearance(PdfName state, PdfTemplate template)
        {
            PdfDictionary ap = GetAsDict(PdfName.AP) ?? new PdfDictionary();
            ap.Put(state, template);
            Put(PdfName.AP, ap);
        }
    }

    public class PdfFormField : PdfAnnotation
    {
        public PdfFormField(PdfWriter writer) : base(writer, null)
        {
        }

        /// <summary>A merged signature field and widget.</summary>
        public static PdfFormField CreateSignature(PdfWriter writer)
        {
            PdfFormField field = new PdfFormField(writer);
            field.Put(PdfName.FT, PdfName.SIG);
            field.Put(PdfName.SUBTYPE, PdfName.WIDGET);
            return field;
        }

        public string FieldName
        {
            set { Put(PdfName.T, new PdfString(value)); }
        }

        public void SetWidget(Rectangle rect, PdfName highlight)
        {
            Put(PdfName.RECT, rect.ToArray());
            if (highlight != null) Put(new PdfName("H"), highlight);
        }
    }

    public class PdfSignature : PdfDictionary
    {
        public PdfSignature(PdfName filter, PdfName subFilter) : base(PdfName.SIG)
        {
            Put(PdfName.FILTER, filter);
            Put(PdfName.SUBFILTER, subFilter);
        }

        public PdfDate Date { set { Put(PdfName.M, value); } }
        public string Name { set { Put(PdfName.NAME, new PdfString(value)); } }
        public string Reason { set { Put(PdfName.REASON, new PdfString(value)); } }
        public string Location { set { Put(PdfName.LOCATION, new PdfString(value)); } }
        public string Contact { set { Put(PdfName.CONTACTINFO, new PdfString(value)); } }
    }

    public class PdfSignatureAppearance
    {
        public enum RenderingMode { DESCRIPTION, NAME_AND_DESCRIPTION, GRAPHIC_AND_DESCRIPTION, GRAPHIC }

        private const int BYTERANGE_WIDTH = 80;
        private readonly PdfStamper m_stamper;
        private Rectangle m_rect;
        private int m_page = 1;
        private string m_fieldName;
        private byte[] m_file;
        private long[] m_range;
        private readonly Dictionary<PdfName, long[]> m_reserved = new Dictionary<PdfName, long[]>();

        internal PdfSignatureAppearance(PdfStamper stamper)
        {
            m_stamper = stamper;
            SignDate = DateTime.Now;
        }

        public Image SignatureGraphic { get; set; }
        public RenderingMode SignatureRenderingMode { get; set; }
        public string Layer2Text { get; set; }
        public bool Acro6Layers { get; set; }
        public Org.BouncyCastle.X509.X509Certificate Certificate { get; set; }
        public string Reason { get; set; }
        public string Location { get; set; }
        public string Contact { get; set; }
        public DateTime SignDate { get; set; }
        public PdfDictionary CryptoDictionary { get; set; }
        public long MergeRangeInfo { get; set; }

        /// <summary>The field's name: before SetVisibleSignature names one, the first free SignatureN.</summary>
        public string FieldName
        {
            get
            {
                if (m_fieldName != null) return m_fieldName;
                HashSet<string> used = new HashSet<string>();
                if (m_stamper.Reader.AcroForm != null)
                {
                    foreach (PRAcroForm.FieldInformation f in m_stamper.Reader.AcroForm.Fields) used.Add(f.Name);
                }
                int n = 1;
                while (used.Contains("Signature" + n)) n++;
                m_fieldName = "Signature" + n;
                return m_fieldName;
            }
        }

        public void SetVisibleSignature(Rectangle rect, int page, string fieldName)
        {
            // Unlike iTextSharp, which rejects a field name containing a dot or naming a field
            // that already exists, this stub takes any non-null name as given and does not check
            // the page number.
            if (fieldName != null) m_fieldName = fieldName;
            m_rect = rect;
            m_page = page;
        }

        public bool IsInvisible()
        {
            return m_rect == null || m_rect.Width == 0 || m_rect.Height == 0;
        }

        /// <summary>A new appearance of the current rectangle with the graphic scaled into it, turned about its centre.</summary>
        public PdfTemplate GetReAppearance()
        {
            float w = IsInvisible() ? 0 : m_rect.Width, h = IsInvisible() ? 0 : m_rect.Height;
            PdfDictionary resources = new PdfDictionary();
            string content = "";
            Image graphic = SignatureGraphic;
            if (graphic != null && w > 0 && h > 0)
            {
                double angle = graphic.RotationDegrees * Math.PI / 180;
                double cos = Math.Abs(Math.Cos(angle)), sin = Math.Abs(Math.Sin(angle));
                double scale = Math.Min(w / (graphic.Width * cos + graphic.Height * sin), h / (graphic.Width * sin + graphic.Height * cos));
                float gw = (float)(graphic.Width * scale), gh = (float)(graphic.Height * scale);
                PdfDictionary xobjects = new PdfDictionary();
                xobjects.Put(new PdfName("Img"), m_stamper.Writer.GetImageReference(graphic));
                resources.Put(PdfName.XOBJECT, xobjects);
                content = "q " + graphic.Matrix((w - gw) / 2, (h - gh) / 2, gw, gh) + " /Img Do Q\n";
            }
            return new PdfTemplate(new Rectangle(w, h), content, resources);
        }

        public void PreClose(Dictionary<PdfName, int> exclusionSizes)
        {
            PreClose(exclusionSizes, false, 0);
        }

        /// <summary>Writes the field, its widget and the crypto dictionary with the named entries reserved,
        /// and fills /ByteRange around them (with merge: [0 mergeRange]).</summary>
        public void PreClose(Dictionary<PdfName, int> exclusionSizes, bool merge, long mergeRange)
        {
            // Unlike iTextSharp, which throws when PreClose is called a second time, this stub
            // keeps no record of having run, so a second call adds another crypto dictionary and
            // field and serializes again.
            PdfDictionary crypto = CryptoDictionary ?? new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);
            crypto.Put(PdfName.BYTERANGE, new PdfLiteral("[" + new string(' ', BYTERANGE_WIDTH - 2) + "]"));
            foreach (KeyValuePair<PdfName, int> size in exclusionSizes)
            {
                crypto.Put(size.Key, new PdfLiteral("<" + new string('0', size.Value - 2) + ">"));
            }
            PdfWriter writer = m_stamper.Writer;
            PdfIndirectReference cryptoRef = writer.AddToBody(crypto);

            PdfFormField field = PdfFormField.CreateSignature(writer);
            field.FieldName = FieldName;
            field.Put(PdfName.V, cryptoRef);
            field.Flags = PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED;
            field.SetWidget(IsInvisible() ? new Rectangle(0, 0) : m_rect, null);
            field.SetAppearance(PdfAnnotation.APPEARANCE_NORMAL, GetReAppearance());
            m_stamper.AddAnnotation(field, m_page);
            m_stamper.GetAcroForm().Put(PdfName.SIGFLAGS, new PdfNumber(3));

            SortedDictionary<int, long> offsets;
            m_file = m_stamper.Serialize(m_stamper.Append, out offsets);
            int start = (int)offsets[cryptoRef.Number];
            foreach (PdfName key in exclusionSizes.Keys)
            {
                int at = PdfParser.IndexOf(m_file, Encoding.ASCII.GetString(key.GetPdfBytes()) + " <", start) + key.GetPdfBytes().Length + 1;
                m_reserved[key] = new long[] { at, exclusionSizes[key] };
            }
            long[] contents = m_reserved.ContainsKey(PdfName.CONTENTS) ? m_reserved[PdfName.CONTENTS] : new long[] { m_file.Length, 0 };
            m_range = merge ? new long[] { 0, mergeRange } : new long[] { 0, contents[0], contents[0] + contents[1], m_file.Length - contents[0] - contents[1] };
            StringBuilder range = new StringBuilder("[");
            for (int i = 0; i < m_range.Length; i++) range.Append(i > 0 ? " " : "").Append(m_range[i]);
            int rangeAt = PdfParser.IndexOf(m_file, "/ByteRange [", start) + 11;
            byte[] text = PdfEncodings.Latin1(range.ToString().PadRight(BYTERANGE_WIDTH - 1) + "]");
            Array.Copy(text, 0, m_file, rangeAt, text.Length);
        }

        private static Stream Ranged(byte[] file, long[] range)
        {
            RandomAccessSourceFactory factory = new RandomAccessSourceFactory();
            return new RASInputStream(factory.CreateRanged(new ArrayRandomAccessSource(file), range));
        }

        /// <summary>The bytes the byte range covers.</summary>
        public Stream GetRangeStream()
        {
            return Ranged(m_file, m_range);
        }

        /// <summary>The first MergeRangeInfo bytes of the pre-closed file.</summary>
        public Stream GetMergeRangeStream()
        {
            return Ranged(m_file, new long[] { 0, Math.Min(MergeRangeInfo, m_file.Length) });
        }

        /// <summary>Writes each value into its reserved place and copies the finished file into the stamper's stream.</summary>
        public void Close(PdfDictionary update)
        {
            // Unlike iTextSharp, which throws an ArgumentException for a key that reserved no
            // space, rejects an update with fewer keys than were reserved and requires PreClose to
            // have run, here an unreserved key throws the dictionary's KeyNotFoundException,
            // reserved keys left out of the update keep their zero filler, and nothing checks that
            // PreClose came first.
            foreach (PdfName key in update.Keys)
            {
                long[] place = m_reserved[key];
                byte[] value = update.Get(key).GetPdfBytes();
                if (value.Length > place[1]) throw new IOException("The key " + key.Value + " is too big: " + value.Length + " > " + place[1]);
                byte[] padded = new byte[place[1]];
                for (int i = 0; i < padded.Length; i++) padded[i] = (byte)' ';
                Array.Copy(value, 0, padded, 0, value.Length - 1);
                padded[padded.Length - 1] = value[value.Length - 1];
                Array.Copy(padded, 0, m_file, place[0], padded.Length);
            }
            m_stamper.OutputStream.Write(m_file, 0, m_file.Length);
            m_stamper.OutputStream.Flush();
        }
    }
}
