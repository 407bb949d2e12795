// stubs/TGTextSharp: stand-in for the maker's PDF library (own code, written from the plug-in's calls
// and ISO 32000). The PDF object model and its serialisation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TGTextSharp.text.pdf
{
    /// <summary>Where objects are written: the bytes, the encryption in force and the writer that takes direct streams.</summary>
    internal class PdfOutput
    {
        internal readonly MemoryStream Stream = new MemoryStream();
        internal PdfEncryption Crypt;
        internal int Number;
        internal int Generation;
        internal PdfWriter Writer;

        internal PdfOutput(PdfWriter writer)
        {
            Writer = writer;
        }

        internal void Write(string s)
        {
            byte[] b = PdfEncodings.Latin1(s);
            Stream.Write(b, 0, b.Length);
        }

        internal void Write(byte[] b)
        {
            Stream.Write(b, 0, b.Length);
        }

        internal long Position
        {
            get { return Stream.Position; }
        }
    }

    internal static class PdfEncodings
    {
        internal static byte[] Latin1(string s)
        {
            byte[] b = new byte[s.Length];
            for (int i = 0; i < s.Length; i++) b[i] = (byte)s[i];
            return b;
        }

        internal static string Latin1(byte[] b, int offset, int count)
        {
            char[] c = new char[count];
            for (int i = 0; i < count; i++) c[i] = (char)b[offset + i];
            return new string(c);
        }

        internal static string Number(double d)
        {
            if (d == Math.Floor(d) && Math.Abs(d) < 1e15) return ((long)d).ToString(CultureInfo.InvariantCulture);
            string s = d.ToString("0.#####", CultureInfo.InvariantCulture);
            return s == "-0" ? "0" : s;
        }
    }

    public abstract class PdfObject
    {
        internal abstract void ToPdf(PdfOutput o);

        internal byte[] GetPdfBytes()
        {
            PdfOutput o = new PdfOutput(null);
            ToPdf(o);
            return o.Stream.ToArray();
        }

        public override string ToString()
        {
            byte[] b = GetPdfBytes();
            return PdfEncodings.Latin1(b, 0, b.Length);
        }
    }

    public class PdfNull : PdfObject
    {
        public static readonly PdfNull PDFNULL = new PdfNull();

        internal override void ToPdf(PdfOutput o)
        {
            o.Write("null");
        }
    }

    public class PdfBoolean : PdfObject
    {
        public readonly bool Value;

        public PdfBoolean(bool value)
        {
            Value = value;
        }

        internal override void ToPdf(PdfOutput o)
        {
            o.Write(Value ? "true" : "false");
        }
    }

    public class PdfNumber : PdfObject
    {
        private readonly double m_value;

        public PdfNumber(double value)
        {
            m_value = value;
        }

        public float FloatValue
        {
            get { return (float)m_value; }
        }

        public int IntValue
        {
            get { return (int)m_value; }
        }

        public long LongValue
        {
            get { return (long)m_value; }
        }

        internal override void ToPdf(PdfOutput o)
        {
            o.Write(PdfEncodings.Number(m_value));
        }
    }

    /// <summary>A PDF keyword written as it is (used for reserved places).</summary>
    public class PdfLiteral : PdfObject
    {
        private readonly string m_text;

        public PdfLiteral(string text)
        {
            m_text = text;
        }

        internal override void ToPdf(PdfOutput o)
        {
            o.Write(m_text);
        }
    }

    public class PdfName : PdfObject
    {
        private readonly string m_name;

        public PdfName(string name)
        {
            m_name = name;
        }

        public string Value
        {
            get { return m_name; }
        }

        public override bool Equals(object obj)
        {
            PdfName other = obj as PdfName;
            return other != null && other.m_name == m_name;
        }

        public override int GetHashCode()
        {
            return m_name.GetHashCode();
        }

        internal override void ToPdf(PdfOutput o)
        {
            StringBuilder sb = new StringBuilder("/");
            foreach (byte c in Encoding.UTF8.GetBytes(m_name))
            {
                if (c < 33 || c > 126 || "()<>[]{}/%#".IndexOf((char)c) >= 0) sb.Append('#').Append(c.ToString("X2"));
                else sb.Append((char)c);
            }
            o.Write(sb.ToString());
        }

        public static readonly PdfName ACROFORM = new PdfName("AcroForm");
        public static readonly PdfName ADBE_PKCS7_DETACHED = new PdfName("adbe.pkcs7.detached");
        public static readonly PdfName ADBE_PKCS7_SHA1 = new PdfName("adbe.pkcs7.sha1");
        public static readonly PdfName ADOBE_PPKMS = new PdfName("Adobe.PPKMS");
        public static readonly PdfName ANNOT = new PdfName("Annot");
        public static readonly PdfName ANNOTS = new PdfName("Annots");
        public static readonly PdfName AP = new PdfName("AP");
        public static readonly PdfName BBOX = new PdfName("BBox");
        public static readonly PdfName BYTERANGE = new PdfName("ByteRange");
        public static readonly PdfName C = new PdfName("C");
        public static readonly PdfName CONTACTINFO = new PdfName("ContactInfo");
        public static readonly PdfName CONTENTS = new PdfName("Contents");
        public static readonly PdfName COUNT = new PdfName("Count");
        public static readonly PdfName CROPBOX = new PdfName("CropBox");
        public static readonly PdfName DECODEPARMS = new PdfName("DecodeParms");
        public static readonly PdfName ENCRYPT = new PdfName("Encrypt");
        public static readonly PdfName F = new PdfName("F");
        public static readonly PdfName FIELDS = new PdfName("Fields");
        public static readonly PdfName FILTER = new PdfName("Filter");
        public static readonly PdfName FLATEDECODE = new PdfName("FlateDecode");
        public static readonly PdfName FT = new PdfName("FT");
        public static readonly PdfName ID = new PdfName("ID");
        public static readonly PdfName INFO = new PdfName("Info");
        public static readonly PdfName KIDS = new PdfName("Kids");
        public static readonly PdfName LENGTH = new PdfName("Length");
        public static readonly PdfName M = new PdfName("M");
        public static readonly PdfName MEDIABOX = new PdfName("MediaBox");
        public static readonly PdfName N = new PdfName("N");
        public static readonly PdfName NAME = new PdfName("Name");
        public static readonly PdfName P = new PdfName("P");
        public static readonly PdfName PAGE = new PdfName("Page");
        public static readonly PdfName PAGES = new PdfName("Pages");
        public static readonly PdfName PARENT = new PdfName("Parent");
        public static readonly PdfName PREV = new PdfName("Prev");
        public static readonly PdfName REASON = new PdfName("Reason");
        public static readonly PdfName RECT = new PdfName("Rect");
        public static readonly PdfName RESOURCES = new PdfName("Resources");
        public static readonly PdfName ROOT = new PdfName("Root");
        public static readonly PdfName ROTATE = new PdfName("Rotate");
        public static readonly PdfName SIG = new PdfName("Sig");
        public static readonly PdfName SIGFLAGS = new PdfName("SigFlags");
        public static readonly PdfName SIZE = new PdfName("Size");
        public static readonly PdfName SUBFILTER = new PdfName("SubFilter");
        public static readonly PdfName SUBTYPE = new PdfName("Subtype");
        public static readonly PdfName T = new PdfName("T");
        public static readonly PdfName TEXT = new PdfName("Text");
        public static readonly PdfName TYPE = new PdfName("Type");
        public static readonly PdfName V = new PdfName("V");
        public static readonly PdfName WIDGET = new PdfName("Widget");
        public static readonly PdfName XOBJECT = new PdfName("XObject");
        public static readonly PdfName LOCATION = new PdfName("Location");
    }

    public class PdfString : PdfObject
    {
        protected byte[] m_bytes;
        private bool m_hex;

        public PdfString(byte[] bytes)
        {
            m_bytes = bytes ?? new byte[0];
        }

        public PdfString(string text)
        {
            SetText(text);
        }

        protected void SetText(string text)
        {
            text = text ?? "";
            bool latin = true;
            foreach (char c in text) if (c > 255) latin = false;
            if (latin)
            {
                m_bytes = PdfEncodings.Latin1(text);
            }
            else
            {
                byte[] u = Encoding.BigEndianUnicode.GetBytes(text);
                m_bytes = new byte[u.Length + 2];
                m_bytes[0] = 0xFE;
                m_bytes[1] = 0xFF;
                Array.Copy(u, 0, m_bytes, 2, u.Length);
            }
        }

        internal void SetBytes(byte[] bytes)
        {
            m_bytes = bytes;
        }

        public PdfString SetHexWriting(bool hex)
        {
            m_hex = hex;
            return this;
        }

        /// <summary>
        /// GetOriginalBytes returns the same array as GetBytes in this stub, so for a string read
        /// from an encrypted file it gives the decrypted bytes; the library's PdfString keeps the
        /// bytes as they stood in the file and returns those here.
        /// </summary>
        public byte[] GetOriginalBytes()
        {
            return m_bytes;
        }

        public byte[] GetBytes()
        {
            return m_bytes;
        }

        public string ToUnicodeString()
        {
            if (m_bytes.Length >= 2 && m_bytes[0] == 0xFE && m_bytes[1] == 0xFF)
                return Encoding.BigEndianUnicode.GetString(m_bytes, 2, m_bytes.Length - 2);
            if (m_bytes.Length >= 3 && m_bytes[0] == 0xEF && m_bytes[1] == 0xBB && m_bytes[2] == 0xBF)
                return Encoding.UTF8.GetString(m_bytes, 3, m_bytes.Length - 3);
            return PdfEncodings.Latin1(m_bytes, 0, m_bytes.Length);
        }

        public override string ToString()
        {
            return ToUnicodeString();
        }

        internal override void ToPdf(PdfOutput o)
        {
            byte[] b = m_bytes;
            if (o.Crypt != null) b = o.Crypt.Encrypt(o.Number, o.Generation, b);
            if (m_hex)
            {
                StringBuilder sb = new StringBuilder(b.Length * 2 + 2);
                sb.Append('<');
                foreach (byte x in b) sb.Append(x.ToString("X2"));
                sb.Append('>');
                o.Write(sb.ToString());
                return;
            }
            MemoryStream ms = new MemoryStream();
            ms.WriteByte((byte)'(');
            foreach (byte x in b)
            {
                if (x == '(' || x == ')' || x == '\\') { ms.WriteByte((byte)'\\'); ms.WriteByte(x); }
                else if (x == '\r') { ms.WriteByte((byte)'\\'); ms.WriteByte((byte)'r'); }
                else if (x == '\n') { ms.WriteByte((byte)'\\'); ms.WriteByte((byte)'n'); }
                else ms.WriteByte(x);
            }
            ms.WriteByte((byte)')');
            o.Write(ms.ToArray());
        }
    }

    public class PdfDate : PdfString
    {
        public PdfDate() : this(DateTime.Now)
        {
        }

        public PdfDate(DateTime d) : base(Format(d))
        {
        }

        private static string Format(DateTime d)
        {
            TimeSpan offset = d.Kind == DateTimeKind.Utc ? TimeSpan.Zero : TimeZoneInfo.Local.GetUtcOffset(d);
            string sign = offset < TimeSpan.Zero ? "-" : "+";
            offset = offset.Duration();
            return "D:" + d.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + sign + offset.Hours.ToString("00") + "'" + offset.Minutes.ToString("00") + "'";
        }

        /// <summary>Reads a PDF date (D:yyyyMMddHHmmss+HH'mm'); DateTime.MinValue where it is not one.</summary>
        public static DateTime Decode(string s)
        {
            try
            {
                if (s.StartsWith("D:")) s = s.Substring(2);
                string digits = s.Length >= 14 ? s.Substring(0, 14) : s.PadRight(14, '0');
                DateTime d = DateTime.ParseExact(digits, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                if (s.Length > 14 && (s[14] == '+' || s[14] == '-'))
                {
                    string[] parts = s.Substring(15).Split('\'');
                    TimeSpan offset = new TimeSpan(int.Parse(parts[0]), parts.Length > 1 && parts[1].Length > 0 ? int.Parse(parts[1]) : 0, 0);
                    if (s[14] == '-') offset = -offset;
                    return new DateTimeOffset(d, offset).LocalDateTime;
                }
                if (s.Length > 14 && s[14] == 'Z') return DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime();
                return d;
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }
    }

    public class PdfArray : PdfObject
    {
        private readonly List<PdfObject> m_list = new List<PdfObject>();

        public PdfArray()
        {
        }

        public PdfArray(IEnumerable<PdfObject> items)
        {
            m_list.AddRange(items);
        }

        public PdfArray(float[] values)
        {
            foreach (float v in values) m_list.Add(new PdfNumber(v));
        }

        public List<PdfObject> ArrayList
        {
            get { return m_list; }
        }

        public int Size
        {
            get { return m_list.Count; }
        }

        public void Add(PdfObject obj)
        {
            m_list.Add(obj);
        }

        public PdfObject Remove(int index)
        {
            PdfObject obj = m_list[index];
            m_list.RemoveAt(index);
            return obj;
        }

        public PdfObject GetDirectObject(int index)
        {
            return PdfReader.GetPdfObject(m_list[index]);
        }

        public long[] AsLongArray()
        {
            long[] r = new long[m_list.Count];
            for (int i = 0; i < r.Length; i++) r[i] = ((PdfNumber)GetDirectObject(i)).LongValue;
            return r;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("[");
            for (int i = 0; i < m_list.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(m_list[i].ToString());
            }
            return sb.Append(']').ToString();
        }

        internal override void ToPdf(PdfOutput o)
        {
            o.Write("[");
            for (int i = 0; i < m_list.Count; i++)
            {
                if (i > 0) o.Write(" ");
                PdfDictionary.WriteValue(m_list[i], o);
            }
            o.Write("]");
        }
    }

    public class PdfDictionary : PdfObject
    {
        private readonly List<PdfName> m_keys = new List<PdfName>();
        private readonly Dictionary<PdfName, PdfObject> m_map = new Dictionary<PdfName, PdfObject>();

        public PdfDictionary()
        {
        }

        public PdfDictionary(PdfName type)
        {
            Put(PdfName.TYPE, type);
        }

        public void Put(PdfName key, PdfObject value)
        {
            if (value == null)
            {
                Remove(key);
                return;
            }
            if (!m_map.ContainsKey(key)) m_keys.Add(key);
            m_map[key] = value;
        }

        public void Remove(PdfName key)
        {
            if (m_map.Remove(key)) m_keys.Remove(key);
        }

        public PdfObject Get(PdfName key)
        {
            PdfObject v;
            return m_map.TryGetValue(key, out v) ? v : null;
        }

        public bool Contains(PdfName key)
        {
            return m_map.ContainsKey(key);
        }

        public ICollection<PdfName> Keys
        {
            get { return m_keys.ToArray(); }
        }

        public PdfObject GetDirectObject(PdfName key)
        {
            return PdfReader.GetPdfObject(Get(key));
        }

        public PdfString GetAsString(PdfName key)
        {
            return GetDirectObject(key) as PdfString;
        }

        public PdfArray GetAsArray(PdfName key)
        {
            return GetDirectObject(key) as PdfArray;
        }

        public PdfDictionary GetAsDict(PdfName key)
        {
            return GetDirectObject(key) as PdfDictionary;
        }

        public PdfName GetAsName(PdfName key)
        {
            return GetDirectObject(key) as PdfName;
        }

        public PdfNumber GetAsNumber(PdfName key)
        {
            return GetDirectObject(key) as PdfNumber;
        }

        internal static void WriteValue(PdfObject value, PdfOutput o)
        {
            // a stream can only stand as an indirect object: the writer takes it into its body
            if (value is PdfStream && o.Writer != null) value = o.Writer.AddToBody(value);
            value.ToPdf(o);
        }

        internal override void ToPdf(PdfOutput o)
        {
            o.Write("<<");
            foreach (PdfName key in m_keys)
            {
                key.ToPdf(o);
                o.Write(" ");
                if (o.Crypt != null && key.Equals(PdfName.CONTENTS) && Contains(PdfName.BYTERANGE))
                {
                    // the /Contents of a signature dictionary is never encrypted
                    PdfEncryption crypt = o.Crypt;
                    o.Crypt = null;
                    WriteValue(m_map[key], o);
                    o.Crypt = crypt;
                    continue;
                }
                WriteValue(m_map[key], o);
            }
            o.Write(">>");
        }
    }

    public class PdfStream : PdfDictionary
    {
        protected byte[] m_data;

        public PdfStream(byte[] data)
        {
            m_data = data ?? new byte[0];
        }

        /// <summary>A stream of these bytes, Flate-compressed.</summary>
        internal static PdfStream Compressed(byte[] data)
        {
            PdfStream s = new PdfStream(PdfFilters.FlateEncode(data));
            s.Put(PdfName.FILTER, PdfName.FLATEDECODE);
            return s;
        }

        /// <summary>The stream's bytes as stored (still filtered).</summary>
        public byte[] GetBytes()
        {
            return m_data;
        }

        internal void SetBytes(byte[] data)
        {
            m_data = data;
        }

        /// <summary>The stream's bytes with its filters undone.</summary>
        public byte[] GetDecodedBytes()
        {
            return PdfFilters.Decode(m_data, this);
        }

        internal override void ToPdf(PdfOutput o)
        {
            byte[] data = m_data;
            if (o.Crypt != null) data = o.Crypt.Encrypt(o.Number, o.Generation, data);
            Put(PdfName.LENGTH, new PdfNumber(data.Length));
            base.ToPdf(o);
            o.Write("\nstream\n");
            o.Write(data);
            o.Write("\nendstream");
        }
    }

    /// <summary>Resolves the objects its references point at.</summary>
    internal interface IPdfObjectSource
    {
        PdfObject Resolve(int number);
    }

    public class PdfIndirectReference : PdfObject
    {
        private readonly int m_number;
        private readonly int m_generation;
        internal readonly IPdfObjectSource Source;

        internal PdfIndirectReference(int number, int generation, IPdfObjectSource source)
        {
            m_number = number;
            m_generation = generation;
            Source = source;
        }

        public int Number
        {
            get { return m_number; }
        }

        public int Generation
        {
            get { return m_generation; }
        }

        internal override void ToPdf(PdfOutput o)
        {
            o.Write(m_number + " " + m_generation + " R");
        }

        public override string ToString()
        {
            return m_number + " " + m_generation + " R";
        }
    }

    /// <summary>A reference read from a file.</summary>
    public class PRIndirectReference : PdfIndirectReference
    {
        internal PRIndirectReference(PdfReader reader, int number, int generation) : base(number, generation, reader)
        {
        }
    }
}
