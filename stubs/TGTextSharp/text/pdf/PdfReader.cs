// stubs/TGTextSharp: reads a PDF: classic and stream cross-reference sections, object streams, the
// /Prev chain, a rebuild by scanning when the cross-reference is broken, pages and the standard
// security handler for encrypted files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TGTextSharp.text.pdf
{
    /// <summary>Tokens and objects of PDF syntax over a byte array.</summary>
    internal class PdfParser
    {
        private readonly byte[] m_data;
        private readonly PdfReader m_reader;
        internal int Pos;

        internal PdfParser(byte[] data, int pos, PdfReader reader)
        {
            m_data = data;
            Pos = pos;
            m_reader = reader;
        }

        internal static bool IsWhite(int c)
        {
            return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32;
        }

        internal static bool IsDelimiter(int c)
        {
            return "()<>[]{}/%".IndexOf((char)c) >= 0;
        }

        internal void SkipWhite()
        {
            while (Pos < m_data.Length)
            {
                byte c = m_data[Pos];
                if (IsWhite(c)) Pos++;
                else if (c == '%')
                {
                    while (Pos < m_data.Length && m_data[Pos] != '\r' && m_data[Pos] != '\n') Pos++;
                }
                else break;
            }
        }

        /// <summary>A regular token (keyword or number) at the position, or "" where a delimiter stands.</summary>
        internal string ReadWord()
        {
            SkipWhite();
            int start = Pos;
            while (Pos < m_data.Length && !IsWhite(m_data[Pos]) && !IsDelimiter(m_data[Pos])) Pos++;
            return PdfEncodings.Latin1(m_data, start, Pos - start);
        }

        internal PdfObject ReadObject()
        {
            SkipWhite();
            if (Pos >= m_data.Length) throw new IOException("unexpected end of file");
            byte c = m_data[Pos];
            if (c == '<' && Pos + 1 < m_data.Length && m_data[Pos + 1] == '<')
            {
                Pos += 2;
                PdfDictionary dict = new PdfDictionary();
                while (true)
                {
                    SkipWhite();
                    if (Pos >= m_data.Length) throw new IOException("unterminated dictionary");
                    if (m_data[Pos] == '>' && Pos + 1 < m_data.Length && m_data[Pos + 1] == '>')
                    {
                        Pos += 2;
                        return dict;
                    }
                    PdfName key = ReadObject() as PdfName;
                    if (key == null) throw new IOException("dictionary key is not a name");
                    PdfObject value = ReadObject();
                    if (!(value is PdfNull)) dict.Put(key, value);
                }
            }
            if (c == '<') return ReadHexString();
            if (c == '(') return ReadLiteralString();
            if (c == '[')
            {
                Pos++;
                PdfArray array = new PdfArray();
                while (true)
                {
                    SkipWhite();
                    if (Pos >= m_data.Length) throw new IOException("unterminated array");
                    if (m_data[Pos] == ']')
                    {
                        Pos++;
                        return array;
                    }
                    array.Add(ReadObject());
                }
            }
            if (c == '/')
            {
                Pos++;
                int start = Pos;
                while (Pos < m_data.Length && !IsWhite(m_data[Pos]) && !IsDelimiter(m_data[Pos])) Pos++;
                MemoryStream ms = new MemoryStream();
                for (int i = start; i < Pos; i++)
                {
                    if (m_data[i] == '#' && i + 2 < Pos)
                    {
                        ms.WriteByte(Convert.ToByte(PdfEncodings.Latin1(m_data, i + 1, 2), 16));
                        i += 2;
                    }
                    else ms.WriteByte(m_data[i]);
                }
                return new PdfName(Encoding.UTF8.GetString(ms.ToArray()));
            }
            if (c == ']' || c == '>' || c == ')' || c == '{' || c == '}')
            {
                Pos++;
                throw new IOException("unexpected delimiter " + (char)c);
            }
            string word = ReadWord();
            if (word == "true") return new PdfBoolean(true);
            if (word == "false") return new PdfBoolean(false);
            if (word == "null") return PdfNull.PDFNULL;
            double number;
            if (!double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                if (word.Length == 0) throw new IOException("unexpected token");
                return new PdfLiteral(word);
            }
            int integer;
            if (int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer) && integer >= 0)
            {
                int save = Pos;
                string gen = ReadWord();
                int g;
                if (int.TryParse(gen, NumberStyles.Integer, CultureInfo.InvariantCulture, out g))
                {
                    string r = ReadWord();
                    if (r == "R") return new PRIndirectReference(m_reader, integer, g);
                }
                Pos = save;
            }
            return new PdfNumber(number);
        }

        private PdfString ReadHexString()
        {
            Pos++;
            MemoryStream ms = new MemoryStream();
            int hi = -1;
            while (Pos < m_data.Length && m_data[Pos] != '>')
            {
                char ch = (char)m_data[Pos++];
                if (!Uri.IsHexDigit(ch)) continue;
                int v = Convert.ToInt32(ch.ToString(), 16);
                if (hi < 0) hi = v;
                else { ms.WriteByte((byte)(hi * 16 + v)); hi = -1; }
            }
            Pos++;
            if (hi >= 0) ms.WriteByte((byte)(hi * 16));
            return new PdfString(ms.ToArray()).SetHexWriting(true);
        }

        private PdfString ReadLiteralString()
        {
            Pos++;
            MemoryStream ms = new MemoryStream();
            int depth = 1;
            while (Pos < m_data.Length)
            {
                byte ch = m_data[Pos++];
                if (ch == '(') depth++;
                else if (ch == ')' && --depth == 0) break;
                if (ch != '\\')
                {
                    ms.WriteByte(ch);
                    continue;
                }
                if (Pos >= m_data.Length) break;
                byte e = m_data[Pos++];
                switch (e)
                {
                    case (byte)'n': ms.WriteByte(10); break;
                    case (byte)'r': ms.WriteByte(13); break;
                    case (byte)'t': ms.WriteByte(9); break;
                    case (byte)'b': ms.WriteByte(8); break;
                    case (byte)'f': ms.WriteByte(12); break;
                    case (byte)'\r':
                        if (Pos < m_data.Length && m_data[Pos] == '\n') Pos++;
                        break;
                    case (byte)'\n': break;
                    default:
                        if (e >= '0' && e <= '7')
                        {
                            int v = e - '0';
                            for (int k = 0; k < 2 && Pos < m_data.Length && m_data[Pos] >= '0' && m_data[Pos] <= '7'; k++) v = v * 8 + m_data[Pos++] - '0';
                            ms.WriteByte((byte)v);
                        }
                        else ms.WriteByte(e);
                        break;
                }
            }
            return new PdfString(ms.ToArray());
        }

        /// <summary>Reads "n g obj" and the object (with its stream) at the position.</summary>
        internal PdfObject ReadIndirectObject(out int number, out int generation)
        {
            number = int.Parse(ReadWord(), CultureInfo.InvariantCulture);
            generation = int.Parse(ReadWord(), CultureInfo.InvariantCulture);
            if (ReadWord() != "obj") throw new IOException("object " + number + " not found where the cross-reference says");
            PdfObject obj = ReadObject();
            PdfDictionary dict = obj as PdfDictionary;
            if (dict == null) return obj;
            int save = Pos;
            if (ReadWord() != "stream")
            {
                Pos = save;
                return obj;
            }
            if (Pos < m_data.Length && m_data[Pos] == '\r') Pos++;
            if (Pos < m_data.Length && m_data[Pos] == '\n') Pos++;
            int start = Pos;
            int length = -1;
            try
            {
                PdfNumber n = PdfReader.GetPdfObject(dict.Get(PdfName.LENGTH)) as PdfNumber;
                if (n != null) length = n.IntValue;
            }
            catch (Exception)
            {
                length = -1;
            }
            if (length < 0 || start + length > m_data.Length || !EndStreamAt(start + length))
            {
                int end = IndexOf(m_data, "endstream", start);
                if (end < 0) throw new IOException("stream without endstream");
                length = end - start;
                while (length > 0 && (m_data[start + length - 1] == '\n' || m_data[start + length - 1] == '\r')) length--;
            }
            byte[] bytes = new byte[length];
            Array.Copy(m_data, start, bytes, 0, length);
            PdfStream stream = new PdfStream(bytes);
            foreach (PdfName key in dict.Keys) stream.Put(key, dict.Get(key));
            Pos = start + length;
            ReadWord();
            return stream;
        }

        private bool EndStreamAt(int pos)
        {
            while (pos < m_data.Length && IsWhite(m_data[pos])) pos++;
            return pos + 9 <= m_data.Length && PdfEncodings.Latin1(m_data, pos, 9) == "endstream";
        }

        internal static int IndexOf(byte[] data, string token, int from)
        {
            byte[] t = PdfEncodings.Latin1(token);
            for (int i = Math.Max(0, from); i <= data.Length - t.Length; i++)
            {
                int k = 0;
                while (k < t.Length && data[i + k] == t[k]) k++;
                if (k == t.Length) return i;
            }
            return -1;
        }

        internal static int LastIndexOf(byte[] data, string token, int before)
        {
            byte[] t = PdfEncodings.Latin1(token);
            for (int i = Math.Min(before, data.Length) - t.Length; i >= 0; i--)
            {
                int k = 0;
                while (k < t.Length && data[i + k] == t[k]) k++;
                if (k == t.Length) return i;
            }
            return -1;
        }
    }

    public class PdfReader : IPdfObjectSource, IDisposable
    {
        private class XrefEntry
        {
            internal int Type;
            internal long Offset;
            internal int Generation;
            internal int Stream;
            internal int Index;
        }

        private byte[] m_data;
        private readonly Dictionary<int, XrefEntry> m_xref = new Dictionary<int, XrefEntry>();
        private readonly Dictionary<int, PdfObject> m_objects = new Dictionary<int, PdfObject>();
        private readonly Dictionary<int, byte[]> m_snapshots = new Dictionary<int, byte[]>();
        private PdfDictionary m_trailer;
        private long m_lastXref;
        private bool m_rebuilt;
        private List<PRIndirectReference> m_pageRefs;
        private PRAcroForm m_acroForm;
        private bool m_acroFormRead;
        private AcroFields m_acroFields;
        internal PdfEncryption m_crypt;
        private int m_encryptNumber = -1;
        private bool m_ownerPasswordUsed = true;

        public PdfReader(string path, byte[] password) : this(File.ReadAllBytes(path), password)
        {
        }

        public PdfReader(byte[] pdf, byte[] password)
        {
            m_data = pdf;
            Password = password;
            if (PdfParser.IndexOf(pdf, "%PDF-", 0) < 0 || PdfParser.IndexOf(pdf, "%PDF-", 0) > 1024) throw new IOException("PDF header signature not found");
            try
            {
                ReadXref();
                if (GetPdfObject(m_trailer.Get(PdfName.ROOT)) as PdfDictionary == null) throw new IOException("no catalog");
            }
            catch (Exception)
            {
                Rebuild();
            }
            PdfObject encrypt = m_trailer.Get(PdfName.ENCRYPT);
            if (encrypt != null)
            {
                if (encrypt is PdfIndirectReference) m_encryptNumber = ((PdfIndirectReference)encrypt).Number;
                PdfDictionary encDict = (PdfDictionary)GetPdfObject(encrypt);
                PdfArray ids = m_trailer.GetAsArray(PdfName.ID);
                byte[] id = ids != null && ids.Size > 0 ? ((PdfString)ids.GetDirectObject(0)).GetBytes() : new byte[0];
                m_crypt = PdfEncryption.Open(encDict, id, password, out m_ownerPasswordUsed);
                // objects read before the key was known are read again
                m_objects.Clear();
                m_snapshots.Clear();
                if (m_encryptNumber >= 0) Keep(m_encryptNumber, encDict);
            }
            if (GetPdfObject(m_trailer.Get(PdfName.ROOT)) as PdfDictionary == null) throw new IOException("the document has no catalog");
        }

        #region cross-reference

        private void ReadXref()
        {
            int sx = PdfParser.LastIndexOf(m_data, "startxref", m_data.Length);
            if (sx < 0) throw new IOException("startxref not found");
            PdfParser p = new PdfParser(m_data, sx + 9, this);
            m_lastXref = long.Parse(p.ReadWord(), CultureInfo.InvariantCulture);
            HashSet<long> seen = new HashSet<long>();
            long offset = m_lastXref;
            while (offset > 0 && seen.Add(offset))
            {
                PdfDictionary trailer = ReadXrefSection(offset);
                if (m_trailer == null) m_trailer = trailer;
                PdfNumber prev = trailer.Get(PdfName.PREV) as PdfNumber;
                offset = prev == null ? 0 : prev.LongValue;
            }
            if (m_trailer == null) throw new IOException("no trailer");
        }

        private void SetEntry(int number, XrefEntry entry)
        {
            if (!m_xref.ContainsKey(number)) m_xref[number] = entry;
        }

        private PdfDictionary ReadXrefSection(long offset)
        {
            PdfParser p = new PdfParser(m_data, (int)offset, this);
            int save = p.Pos;
            if (p.ReadWord() != "xref")
            {
                p.Pos = save;
                return ReadXrefStream(p);
            }
            while (true)
            {
                save = p.Pos;
                string word = p.ReadWord();
                if (word == "trailer") break;
                int start = int.Parse(word, CultureInfo.InvariantCulture);
                int count = int.Parse(p.ReadWord(), CultureInfo.InvariantCulture);
                for (int i = 0; i < count; i++)
                {
                    long off = long.Parse(p.ReadWord(), CultureInfo.InvariantCulture);
                    int gen = int.Parse(p.ReadWord(), CultureInfo.InvariantCulture);
                    string type = p.ReadWord();
                    int number = start + i;
                    if (number == 0 && type == "f") continue;
                    SetEntry(number, new XrefEntry { Type = type == "n" ? 1 : 0, Offset = off, Generation = gen });
                }
            }
            PdfDictionary trailer = (PdfDictionary)p.ReadObject();
            PdfNumber xrefStm = trailer.Get(new PdfName("XRefStm")) as PdfNumber;
            if (xrefStm != null) ReadXrefStream(new PdfParser(m_data, (int)xrefStm.LongValue, this));
            return trailer;
        }

        private PdfDictionary ReadXrefStream(PdfParser p)
        {
            int number, generation;
            PdfStream stream = p.ReadIndirectObject(out number, out generation) as PdfStream;
            if (stream == null) throw new IOException("cross-reference stream expected");
            PdfArray w = stream.GetAsArray(new PdfName("W"));
            int[] widths = { ((PdfNumber)w.GetDirectObject(0)).IntValue, ((PdfNumber)w.GetDirectObject(1)).IntValue, ((PdfNumber)w.GetDirectObject(2)).IntValue };
            int size = stream.GetAsNumber(PdfName.SIZE).IntValue;
            PdfArray index = stream.GetAsArray(new PdfName("Index")) ?? new PdfArray(new float[] { 0, size });
            byte[] data = stream.GetDecodedBytes();
            int pos = 0;
            for (int s = 0; s + 1 < index.Size; s += 2)
            {
                int start = ((PdfNumber)index.GetDirectObject(s)).IntValue;
                int count = ((PdfNumber)index.GetDirectObject(s + 1)).IntValue;
                for (int i = 0; i < count && pos < data.Length; i++)
                {
                    long[] f = new long[3];
                    for (int k = 0; k < 3; k++)
                    {
                        if (widths[k] == 0) f[k] = k == 0 ? 1 : 0;
                        else
                        {
                            long v = 0;
                            for (int b = 0; b < widths[k]; b++) v = (v << 8) | data[pos++];
                            f[k] = v;
                        }
                    }
                    int num = start + i;
                    if (f[0] == 1) SetEntry(num, new XrefEntry { Type = 1, Offset = f[1], Generation = (int)f[2] });
                    else if (f[0] == 2) SetEntry(num, new XrefEntry { Type = 2, Stream = (int)f[1], Index = (int)f[2] });
                    else SetEntry(num, new XrefEntry { Type = 0 });
                }
            }
            return stream;
        }

        private void Rebuild()
        {
            m_rebuilt = true;
            m_xref.Clear();
            m_objects.Clear();
            m_trailer = null;
            m_lastXref = 0;
            string text = PdfEncodings.Latin1(m_data, 0, m_data.Length);
            foreach (Match m in new Regex(@"(?<![0-9])(\d+)[ \t\r\n\f\0]+(\d+)[ \t\r\n\f\0]+obj\b").Matches(text))
            {
                m_xref[int.Parse(m.Groups[1].Value)] = new XrefEntry { Type = 1, Offset = m.Index, Generation = int.Parse(m.Groups[2].Value) };
            }
            foreach (Match m in new Regex(@"trailer[ \t\r\n\f\0]*<<").Matches(text))
            {
                try
                {
                    PdfDictionary t = (PdfDictionary)new PdfParser(m_data, m.Index + 7, this).ReadObject();
                    if (t.Get(PdfName.ROOT) != null) m_trailer = t;
                }
                catch (Exception)
                {
                }
            }
            // objects inside object streams, and the catalog where no trailer names it
            List<int> numbers = new List<int>(m_xref.Keys);
            PdfIndirectReference catalog = null;
            foreach (int n in numbers)
            {
                PdfDictionary d;
                try
                {
                    d = GetObject(n) as PdfDictionary;
                }
                catch (Exception)
                {
                    continue;
                }
                if (d == null) continue;
                PdfName type = d.Get(PdfName.TYPE) as PdfName;
                if (type != null && type.Value == "ObjStm" && d is PdfStream)
                {
                    int[][] pairs = ObjectStreamIndex((PdfStream)d);
                    for (int i = 0; i < pairs.Length; i++)
                    {
                        if (!m_xref.ContainsKey(pairs[i][0])) m_xref[pairs[i][0]] = new XrefEntry { Type = 2, Stream = n, Index = i };
                    }
                }
                else if (type != null && type.Value == "XRef" && m_trailer == null && d.Get(PdfName.ROOT) != null)
                {
                    m_trailer = d;
                }
                else if (type != null && type.Value == "Catalog")
                {
                    catalog = new PRIndirectReference(this, n, 0);
                }
            }
            if (m_trailer == null) m_trailer = new PdfDictionary();
            if (GetPdfObject(m_trailer.Get(PdfName.ROOT)) as PdfDictionary == null)
            {
                if (catalog == null) throw new IOException("the file is not a PDF that can be repaired");
                m_trailer.Put(PdfName.ROOT, catalog);
            }
            PdfDictionary clean = new PdfDictionary();
            foreach (PdfName key in new PdfName[] { PdfName.ROOT, PdfName.INFO, PdfName.ID, PdfName.ENCRYPT })
            {
                if (m_trailer.Get(key) != null) clean.Put(key, m_trailer.Get(key));
            }
            m_trailer = clean;
            m_objects.Clear();
        }

        #endregion

        #region objects

        private int[][] ObjectStreamIndex(PdfStream stream)
        {
            byte[] data = stream.GetDecodedBytes();
            int n = stream.GetAsNumber(PdfName.N).IntValue;
            PdfParser p = new PdfParser(data, 0, this);
            int[][] pairs = new int[n][];
            for (int i = 0; i < n; i++)
            {
                pairs[i] = new int[] { int.Parse(p.ReadWord(), CultureInfo.InvariantCulture), int.Parse(p.ReadWord(), CultureInfo.InvariantCulture) };
            }
            return pairs;
        }

        public PdfObject Resolve(int number)
        {
            return GetObject(number);
        }

        internal PdfObject GetObject(int number)
        {
            PdfObject obj;
            if (m_objects.TryGetValue(number, out obj)) return obj;
            XrefEntry e;
            if (!m_xref.TryGetValue(number, out e) || e.Type == 0) return null;
            if (e.Type == 1)
            {
                int num, gen;
                PdfParser p = new PdfParser(m_data, (int)e.Offset, this);
                obj = p.ReadIndirectObject(out num, out gen);
                if (num != number) throw new IOException("object " + number + " not found where the cross-reference says");
                if (m_crypt != null && number != m_encryptNumber) Decrypt(obj, number, gen);
                Keep(number, obj);
                return obj;
            }
            PdfStream stream = GetObject(e.Stream) as PdfStream;
            if (stream == null) return null;
            byte[] data = stream.GetDecodedBytes();
            int first = stream.GetAsNumber(new PdfName("First")).IntValue;
            int[][] pairs = ObjectStreamIndex(stream);
            for (int i = 0; i < pairs.Length; i++)
            {
                if (m_objects.ContainsKey(pairs[i][0])) continue;
                XrefEntry owner;
                if (m_xref.TryGetValue(pairs[i][0], out owner) && (owner.Type != 2 || owner.Stream != e.Stream)) continue;
                PdfObject o = new PdfParser(data, first + pairs[i][1], this).ReadObject();
                Keep(pairs[i][0], o);
            }
            m_objects.TryGetValue(number, out obj);
            return obj;
        }

        private void Keep(int number, PdfObject obj)
        {
            m_objects[number] = obj;
            m_snapshots[number] = obj.GetPdfBytes();
        }

        private void Decrypt(PdfObject obj, int number, int generation)
        {
            PdfString s = obj as PdfString;
            if (s != null)
            {
                PdfEncryption.SetBytes(s, m_crypt.Decrypt(number, generation, s.GetBytes()));
                return;
            }
            PdfArray a = obj as PdfArray;
            if (a != null)
            {
                foreach (PdfObject item in a.ArrayList) Decrypt(item, number, generation);
                return;
            }
            PdfDictionary d = obj as PdfDictionary;
            if (d == null) return;
            PdfName type = d.Get(PdfName.TYPE) as PdfName;
            if (type != null && type.Value == "XRef") return;
            foreach (PdfName key in d.Keys)
            {
                if (key.Equals(PdfName.CONTENTS) && d.Contains(PdfName.BYTERANGE)) continue;
                Decrypt(d.Get(key), number, generation);
            }
            PdfStream stream = d as PdfStream;
            if (stream != null) stream.SetBytes(m_crypt.Decrypt(number, generation, stream.GetBytes()));
        }

        /// <summary>The numbers of every object the cross-reference names.</summary>
        internal List<int> ObjectNumbers()
        {
            List<int> numbers = new List<int>();
            foreach (KeyValuePair<int, XrefEntry> e in m_xref)
            {
                if (e.Value.Type != 0) numbers.Add(e.Key);
            }
            numbers.Sort();
            return numbers;
        }

        /// <summary>The objects read and changed in memory since they were read.</summary>
        internal List<int> ChangedObjects()
        {
            List<int> numbers = new List<int>();
            foreach (KeyValuePair<int, PdfObject> o in m_objects)
            {
                byte[] before;
                if (!m_snapshots.TryGetValue(o.Key, out before) || !Same(before, o.Value.GetPdfBytes())) numbers.Add(o.Key);
            }
            numbers.Sort();
            return numbers;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        internal int GenerationOf(int number)
        {
            XrefEntry e;
            return m_xref.TryGetValue(number, out e) && e.Type == 1 ? e.Generation : 0;
        }

        internal int XrefSize
        {
            get
            {
                int max = 0;
                foreach (int n in m_xref.Keys) max = Math.Max(max, n);
                PdfNumber size = m_trailer.Get(PdfName.SIZE) as PdfNumber;
                return Math.Max(max + 1, size == null ? 0 : size.IntValue);
            }
        }

        internal int EncryptNumber
        {
            get { return m_encryptNumber; }
        }

        internal byte[] Password { get; private set; }

        internal byte[] Bytes
        {
            get { return m_data; }
        }

        internal long LastXref
        {
            get { return m_lastXref; }
        }

        public PdfDictionary Trailer
        {
            get { return m_trailer; }
        }

        public PdfDictionary Catalog
        {
            get { return (PdfDictionary)GetPdfObject(m_trailer.Get(PdfName.ROOT)); }
        }

        public static PdfObject GetPdfObject(PdfObject obj)
        {
            PdfIndirectReference r = obj as PdfIndirectReference;
            if (r == null) return obj;
            for (int depth = 0; r != null && depth < 32; depth++)
            {
                obj = r.Source == null ? null : r.Source.Resolve(r.Number);
                r = obj as PdfIndirectReference;
            }
            return obj;
        }

        #endregion

        #region document

        public bool IsRebuilt()
        {
            return m_rebuilt;
        }

        public bool IsEncrypted()
        {
            return m_crypt != null;
        }

        public bool IsOpenedWithFullPermissions
        {
            get { return m_crypt == null || m_ownerPasswordUsed; }
        }

        public long FileLength
        {
            get { return m_data.Length; }
        }

        private List<PRIndirectReference> PageRefs
        {
            get
            {
                if (m_pageRefs != null) return m_pageRefs;
                m_pageRefs = new List<PRIndirectReference>();
                CollectPages(Catalog.Get(PdfName.PAGES), new HashSet<int>());
                return m_pageRefs;
            }
        }

        private void CollectPages(PdfObject node, HashSet<int> seen)
        {
            PRIndirectReference r = node as PRIndirectReference;
            if (r == null || !seen.Add(r.Number)) return;
            PdfDictionary d = GetPdfObject(r) as PdfDictionary;
            if (d == null) return;
            PdfArray kids = d.GetAsArray(PdfName.KIDS);
            PdfName type = d.GetAsName(PdfName.TYPE);
            if (kids == null || (type != null && type.Value == "Page"))
            {
                m_pageRefs.Add(r);
                return;
            }
            foreach (PdfObject kid in kids.ArrayList) CollectPages(kid, seen);
        }

        public int NumberOfPages
        {
            get { return PageRefs.Count; }
        }

        public PdfDictionary GetPageN(int page)
        {
            if (page < 1 || page > PageRefs.Count) return null;
            return (PdfDictionary)GetPdfObject(PageRefs[page - 1]);
        }

        public PRIndirectReference GetPageOrigRef(int page)
        {
            if (page < 1 || page > PageRefs.Count) return null;
            return PageRefs[page - 1];
        }

        /// <summary>A page attribute, inherited from the page tree where the page lacks it.</summary>
        internal static PdfObject GetInherited(PdfDictionary page, PdfName key)
        {
            for (int depth = 0; page != null && depth < 64; depth++)
            {
                PdfObject v = page.GetDirectObject(key);
                if (v != null) return v;
                page = page.GetAsDict(PdfName.PARENT);
            }
            return null;
        }

        internal static Rectangle GetBox(PdfDictionary page, PdfName key)
        {
            PdfArray box = GetInherited(page, key) as PdfArray;
            if (box == null || box.Size < 4) return key.Equals(PdfName.MEDIABOX) ? new Rectangle(612, 792) : null;
            float[] v = new float[4];
            for (int i = 0; i < 4; i++) v[i] = ((PdfNumber)box.GetDirectObject(i)).FloatValue;
            return new Rectangle(v[0], v[1], v[2], v[3]);
        }

        public Rectangle GetPageSize(int page)
        {
            return GetBox(GetPageN(page), PdfName.MEDIABOX);
        }

        public Rectangle GetCropBox(int page)
        {
            return GetBox(GetPageN(page), PdfName.CROPBOX) ?? GetPageSize(page);
        }

        public int GetPageRotation(int page)
        {
            PdfNumber r = GetInherited(GetPageN(page), PdfName.ROTATE) as PdfNumber;
            int rotation = r == null ? 0 : r.IntValue % 360;
            return rotation < 0 ? rotation + 360 : rotation;
        }

        public PRAcroForm AcroForm
        {
            get
            {
                if (!m_acroFormRead)
                {
                    m_acroFormRead = true;
                    PdfDictionary form = Catalog.GetAsDict(PdfName.ACROFORM);
                    if (form != null) m_acroForm = new PRAcroForm(this, form);
                }
                return m_acroForm;
            }
        }

        public AcroFields AcroFields
        {
            get
            {
                if (m_acroFields == null) m_acroFields = new AcroFields(this);
                return m_acroFields;
            }
        }

        /// <summary>
        /// Close does nothing in this stub, which holds the whole file in a byte array; the
        /// library's PdfReader releases the file or stream it reads from here.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
        }

        #endregion
    }
}
