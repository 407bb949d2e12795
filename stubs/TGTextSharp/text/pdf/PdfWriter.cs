// stubs/TGTextSharp: writing PDF files: the new-document writer, PdfCopy, and PdfStamper (whole
// document or incremental update), with the content drawn over pages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TGTextSharp.text.pdf
{
    /// <summary>Lays out objects, the cross-reference table and the trailer of a file or of an update.</summary>
    internal class PdfFileWriter
    {
        private readonly MemoryStream m_out = new MemoryStream();
        internal readonly SortedDictionary<int, long> Offsets = new SortedDictionary<int, long>();
        private readonly Dictionary<int, int> m_generations = new Dictionary<int, int>();

        internal PdfFileWriter(byte[] prefix)
        {
            if (prefix == null)
            {
                // Any file started fresh gets a 1.7 header here, including a stamper's full
                // rewrite. In that case the library keeps the version of the document that was
                // read.
                Write(PdfEncodings.Latin1("%PDF-1.7\n%\u00e2\u00e3\u00cf\u00d3\n"));
                return;
            }
            Write(prefix);
            if (prefix.Length > 0 && prefix[prefix.Length - 1] != '\n' && prefix[prefix.Length - 1] != '\r') Write(new byte[] { (byte)'\n' });
        }

        private void Write(byte[] b)
        {
            m_out.Write(b, 0, b.Length);
        }

        internal void WriteObject(int number, int generation, PdfObject obj, PdfEncryption crypt, PdfWriter writer)
        {
            Offsets[number] = m_out.Position;
            m_generations[number] = generation;
            PdfOutput o = new PdfOutput(writer);
            o.Crypt = crypt;
            o.Number = number;
            o.Generation = generation;
            o.Write(number + " " + generation + " obj\n");
            obj.ToPdf(o);
            o.Write("\nendobj\n");
            Write(o.Stream.ToArray());
        }

        /// <summary>Writes the cross-reference section and the trailer; returns the whole file.</summary>
        internal byte[] Finish(PdfDictionary trailer, bool full)
        {
            long xref = m_out.Position;
            StringBuilder sb = new StringBuilder("xref\n");
            List<int> numbers = new List<int>(Offsets.Keys);
            if (full)
            {
                sb.Append("0 ").Append(numbers.Count + 1).Append("\n0000000000 65535 f \n");
            }
            for (int i = 0; i < numbers.Count;)
            {
                int j = i;
                while (j + 1 < numbers.Count && numbers[j + 1] == numbers[j] + 1) j++;
                if (!full) sb.Append(numbers[i]).Append(' ').Append(j - i + 1).Append('\n');
                for (int k = i; k <= j; k++) sb.Append(Offsets[numbers[k]].ToString("0000000000")).Append(' ').Append(m_generations[numbers[k]].ToString("00000")).Append(" n \n");
                i = j + 1;
            }
            sb.Append("trailer\n");
            Write(PdfEncodings.Latin1(sb.ToString()));
            Write(trailer.GetPdfBytes());
            Write(PdfEncodings.Latin1("\nstartxref\n" + xref + "\n%%EOF\n"));
            return m_out.ToArray();
        }
    }

    public class PdfWriter : IPdfObjectSource, IDocListener
    {
        private int m_next = 1;
        internal readonly SortedDictionary<int, PdfObject> m_body = new SortedDictionary<int, PdfObject>();
        private readonly Dictionary<Image, PdfIndirectReference> m_images = new Dictionary<Image, PdfIndirectReference>();
        private readonly List<PdfIndirectReference> m_pages = new List<PdfIndirectReference>();
        protected Stream m_os;
        protected Document m_document;
        private PdfIndirectReference m_pagesRef;
        private int m_imageCount;

        internal PdfWriter(int firstNumber)
        {
            m_next = firstNumber;
        }

        protected PdfWriter(Document document, Stream os)
        {
            m_document = document;
            m_os = os;
            document.m_listener = this;
            m_pagesRef = PdfIndirectReference;
        }

        public static PdfWriter GetInstance(Document document, Stream os)
        {
            return new PdfWriter(document, os);
        }

        /// <summary>A new reference of this writer each time.</summary>
        public PdfIndirectReference PdfIndirectReference
        {
            get { return new PdfIndirectReference(m_next++, 0, this); }
        }

        internal int NextNumber
        {
            get { return m_next; }
        }

        public PdfIndirectReference AddToBody(PdfObject obj)
        {
            PdfIndirectReference r = PdfIndirectReference;
            m_body[r.Number] = obj;
            return r;
        }

        public void AddToBody(PdfObject obj, PdfIndirectReference r)
        {
            m_body[r.Number] = obj;
        }

        public PdfObject Resolve(int number)
        {
            PdfObject obj;
            return m_body.TryGetValue(number, out obj) ? obj : null;
        }

        internal PdfIndirectReference GetImageReference(Image image)
        {
            PdfIndirectReference r;
            if (!m_images.TryGetValue(image, out r))
            {
                r = AddToBody(image.ToXObject());
                m_images[image] = r;
            }
            return r;
        }

        internal string NewImageName()
        {
            return "TGImg" + (++m_imageCount);
        }

        /// <summary>Writes this writer's body objects that are not written yet, and those they bring in
        /// (the object numbered plain, an /Encrypt dictionary, unencrypted).</summary>
        internal void WriteBody(PdfFileWriter file, PdfEncryption crypt, HashSet<int> written, int plain)
        {
            while (true)
            {
                int next = -1;
                foreach (int n in m_body.Keys)
                {
                    if (!written.Contains(n)) { next = n; break; }
                }
                if (next < 0) break;
                written.Add(next);
                file.WriteObject(next, 0, m_body[next], next == plain ? null : crypt, this);
            }
        }

        /// <summary>References handed out that never got an object are written as null objects.</summary>
        internal void WriteUnused(PdfFileWriter file, HashSet<int> written, int from)
        {
            for (int n = from; n < m_next; n++)
            {
                if (written.Add(n)) file.WriteObject(n, 0, PdfNull.PDFNULL, null, this);
            }
        }

        internal void AddPageDictionary(PdfDictionary page, PdfIndirectReference pageRef)
        {
            page.Put(PdfName.PARENT, m_pagesRef);
            AddToBody(page, pageRef);
            m_pages.Add(pageRef);
        }

        void IDocListener.AddPage(Rectangle size, byte[] content, Dictionary<string, Image> images)
        {
            PdfDictionary page = new PdfDictionary(PdfName.PAGE);
            page.Put(PdfName.MEDIABOX, size.ToArray());
            PdfDictionary xobjects = new PdfDictionary();
            foreach (KeyValuePair<string, Image> img in images) xobjects.Put(new PdfName(img.Key), GetImageReference(img.Value));
            PdfDictionary resources = new PdfDictionary();
            resources.Put(PdfName.XOBJECT, xobjects);
            page.Put(PdfName.RESOURCES, resources);
            page.Put(PdfName.CONTENTS, AddToBody(PdfStream.Compressed(content)));
            AddPageDictionary(page, PdfIndirectReference);
        }

        void IDocListener.CloseDocument(Rectangle pageSize)
        {
            // A document closed without pages gets one empty page of the current size here, where
            // the library throws an error saying the document has no pages.
            if (m_pages.Count == 0) ((IDocListener)this).AddPage(pageSize, new byte[0], new Dictionary<string, Image>());
            PdfDictionary pages = new PdfDictionary(PdfName.PAGES);
            pages.Put(PdfName.KIDS, new PdfArray(m_pages.ConvertAll(p => (PdfObject)p)));
            pages.Put(PdfName.COUNT, new PdfNumber(m_pages.Count));
            AddToBody(pages, m_pagesRef);
            PdfDictionary catalog = new PdfDictionary(new PdfName("Catalog"));
            catalog.Put(PdfName.PAGES, m_pagesRef);
            PdfIndirectReference root = AddToBody(catalog);
            PdfDictionary info = new PdfDictionary();
            info.Put(new PdfName("Producer"), new PdfString("TGTextSharp"));
            info.Put(new PdfName("CreationDate"), new PdfDate());
            PdfIndirectReference infoRef = AddToBody(info);

            PdfFileWriter file = new PdfFileWriter(null);
            HashSet<int> written = new HashSet<int>();
            WriteBody(file, null, written, 0);
            WriteUnused(file, written, 1);
            PdfDictionary trailer = new PdfDictionary();
            trailer.Put(PdfName.SIZE, new PdfNumber(m_next));
            trailer.Put(PdfName.ROOT, root);
            trailer.Put(PdfName.INFO, infoRef);
            byte[] id = Guid.NewGuid().ToByteArray();
            trailer.Put(PdfName.ID, new PdfArray(new PdfObject[] { new PdfString(id).SetHexWriting(true), new PdfString(id).SetHexWriting(true) }));
            byte[] bytes = file.Finish(trailer, true);
            m_os.Write(bytes, 0, bytes.Length);
            m_os.Close();
        }

        public void Close()
        {
            if (m_document != null && m_document.IsOpen()) m_document.Close();
        }
    }

    /// <summary>
    /// Holds only the reader and page number here; the library's imported page is a template that
    /// can also be drawn onto other content.
    /// </summary>
    public class PdfImportedPage
    {
        internal readonly PdfReader Reader;
        internal readonly int PageNumber;

        internal PdfImportedPage(PdfReader reader, int pageNumber)
        {
            Reader = reader;
            PageNumber = pageNumber;
        }
    }

    /// <summary>Copies whole pages of other documents into a new one, each keeping its size.</summary>
    public class PdfCopy : PdfWriter
    {
        private readonly Dictionary<PdfReader, Dictionary<int, PdfIndirectReference>> m_copied = new Dictionary<PdfReader, Dictionary<int, PdfIndirectReference>>();

        public class PageStamp
        {
            /// <summary>Applies what was drawn on the stamp: nothing is drawn on it here.</summary>
            public void AlterContents()
            {
            }
        }

        public PdfCopy(Document document, Stream os) : base(document, os)
        {
        }

        public PdfImportedPage GetImportedPage(PdfReader reader, int pageNumber)
        {
            if (pageNumber < 1 || pageNumber > reader.NumberOfPages) throw new ArgumentException("Invalid page number: " + pageNumber);
            return new PdfImportedPage(reader, pageNumber);
        }

        public PageStamp CreatePageStamp(PdfImportedPage page)
        {
            return new PageStamp();
        }

        public void AddPage(PdfImportedPage page)
        {
            Dictionary<int, PdfIndirectReference> map;
            if (!m_copied.TryGetValue(page.Reader, out map))
            {
                map = new Dictionary<int, PdfIndirectReference>();
                m_copied[page.Reader] = map;
            }
            PdfDictionary source = page.Reader.GetPageN(page.PageNumber);
            PdfIndirectReference pageRef = PdfIndirectReference;
            map[page.Reader.GetPageOrigRef(page.PageNumber).Number] = pageRef;
            PdfDictionary copy = (PdfDictionary)Copy(source, map);
            foreach (PdfName key in new PdfName[] { PdfName.MEDIABOX, PdfName.CROPBOX, PdfName.RESOURCES, PdfName.ROTATE })
            {
                if (copy.Get(key) == null && PdfReader.GetInherited(source, key) != null) copy.Put(key, Copy(PdfReader.GetInherited(source, key), map));
            }
            AddPageDictionary(copy, pageRef);
        }

        private PdfObject Copy(PdfObject obj, Dictionary<int, PdfIndirectReference> map)
        {
            PRIndirectReference r = obj as PRIndirectReference;
            if (r != null)
            {
                PdfIndirectReference target;
                if (map.TryGetValue(r.Number, out target)) return target;
                target = PdfIndirectReference;
                map[r.Number] = target;
                PdfObject resolved = PdfReader.GetPdfObject(r);
                AddToBody(resolved == null ? (PdfObject)PdfNull.PDFNULL : Copy(resolved, map), target);
                return target;
            }
            PdfArray a = obj as PdfArray;
            if (a != null)
            {
                PdfArray c = new PdfArray();
                foreach (PdfObject item in a.ArrayList) c.Add(Copy(item, map));
                return c;
            }
            PdfDictionary d = obj as PdfDictionary;
            if (d != null)
            {
                PdfDictionary c = d is PdfStream ? new PdfStream(((PdfStream)d).GetBytes()) : new PdfDictionary();
                foreach (PdfName key in d.Keys)
                {
                    if (!key.Equals(PdfName.PARENT)) c.Put(key, Copy(d.Get(key), map));
                }
                return c;
            }
            return obj;
        }
    }

    public class PdfContentByte
    {
        private readonly PdfWriter m_writer;
        internal readonly StringBuilder Content = new StringBuilder();
        internal readonly Dictionary<string, PdfIndirectReference> XObjects = new Dictionary<string, PdfIndirectReference>();

        internal PdfContentByte(PdfWriter writer)
        {
            m_writer = writer;
        }

        /// <summary>Draws the image at its absolute position in its scaled size, turned by its rotation.</summary>
        public void AddImage(Image image)
        {
            string name = m_writer.NewImageName();
            XObjects[name] = m_writer.GetImageReference(image);
            // An image without an absolute position is drawn at the origin here; the library
            // refuses such an image with an error asking for absolute positioning.
            float x = image.HasAbsolutePosition ? image.AbsoluteX : 0, y = image.HasAbsolutePosition ? image.AbsoluteY : 0;
            Content.Append("q ").Append(image.Matrix(x, y, image.ScaledWidth, image.ScaledHeight)).Append(" /").Append(name).Append(" Do Q\n");
        }
    }

    /// <summary>A form XObject.</summary>
    public class PdfTemplate : PdfStream
    {
        internal PdfTemplate(Rectangle bbox, string content, PdfDictionary resources) : base(PdfEncodings.Latin1(content))
        {
            Put(PdfName.TYPE, PdfName.XOBJECT);
            Put(PdfName.SUBTYPE, new PdfName("Form"));
            Put(PdfName.BBOX, bbox.ToArray());
            Put(PdfName.RESOURCES, resources);
        }
    }

    public class PdfStamper : IDisposable
    {
        private readonly PdfReader m_reader;
        private readonly Stream m_os;
        private readonly PdfWriter m_writer;
        private readonly Dictionary<int, PdfContentByte> m_over = new Dictionary<int, PdfContentByte>();
        private PdfSignatureAppearance m_appearance;
        private bool m_append;
        private bool m_closed;
        private PdfEncryption m_newCrypt;
        private PdfDictionary m_newEncrypt;
        private byte[] m_newId;

        public PdfStamper(PdfReader reader, Stream os)
        {
            m_reader = reader;
            m_os = os;
            m_writer = new PdfWriter(reader.XrefSize);
        }

        /// <summary>A signing stamper: with append the signature is an incremental update after the original bytes.</summary>
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            PdfStamper stamper = new PdfStamper(reader, os);
            // A rebuilt reader silently turns append off here, where the library throws for append
            // mode on a document that needed recovery. The pdfVersion and tempFile arguments are
            // ignored, so the output neither changes version nor goes through a temporary file.
            stamper.m_append = append && !reader.IsRebuilt();
            stamper.m_appearance = new PdfSignatureAppearance(stamper);
            return stamper;
        }

        public PdfReader Reader
        {
            get { return m_reader; }
        }

        public PdfWriter Writer
        {
            get { return m_writer; }
        }

        public PdfSignatureAppearance SignatureAppearance
        {
            get { return m_appearance; }
        }

        internal Stream OutputStream
        {
            get { return m_os; }
        }

        internal void SetEncryption(PdfEncryption crypt, PdfDictionary encrypt, byte[] id)
        {
            m_newCrypt = crypt;
            m_newEncrypt = encrypt;
            m_newId = id;
        }

        public PdfContentByte GetOverContent(int page)
        {
            if (page < 1 || page > m_reader.NumberOfPages) return null;
            PdfContentByte over;
            if (!m_over.TryGetValue(page, out over))
            {
                over = new PdfContentByte(m_writer);
                m_over[page] = over;
            }
            return over;
        }

        /// <summary>Adds the annotation to the page's /Annots, and a form field also to /AcroForm /Fields.</summary>
        public void AddAnnotation(PdfAnnotation annot, int page)
        {
            PdfDictionary pageDict = m_reader.GetPageN(page);
            if (pageDict == null) throw new ArgumentException("Invalid page number: " + page);
            annot.Put(PdfName.P, m_reader.GetPageOrigRef(page));
            PdfIndirectReference annotRef = m_writer.AddToBody(annot);
            PdfArray annots = pageDict.GetAsArray(PdfName.ANNOTS);
            if (annots == null)
            {
                annots = new PdfArray();
                pageDict.Put(PdfName.ANNOTS, annots);
            }
            annots.Add(annotRef);
            if (annot.Get(PdfName.FT) == null) return;
            PdfDictionary form = GetAcroForm();
            PdfArray fields = form.GetAsArray(PdfName.FIELDS);
            if (fields == null)
            {
                fields = new PdfArray();
                form.Put(PdfName.FIELDS, fields);
            }
            fields.Add(annotRef);
        }

        internal PdfDictionary GetAcroForm()
        {
            PdfDictionary catalog = m_reader.Catalog;
            PdfDictionary form = catalog.GetAsDict(PdfName.ACROFORM);
            if (form == null)
            {
                form = new PdfDictionary();
                form.Put(PdfName.FIELDS, new PdfArray());
                catalog.Put(PdfName.ACROFORM, m_writer.AddToBody(form));
            }
            return form;
        }

        private void ApplyOverContent()
        {
            foreach (KeyValuePair<int, PdfContentByte> over in m_over)
            {
                PdfDictionary page = m_reader.GetPageN(over.Key);
                PdfArray contents = new PdfArray();
                contents.Add(m_writer.AddToBody(new PdfStream(PdfEncodings.Latin1("q\n"))));
                PdfObject old = page.Get(PdfName.CONTENTS);
                PdfArray oldArray = PdfReader.GetPdfObject(old) as PdfArray;
                if (oldArray != null) contents.ArrayList.AddRange(oldArray.ArrayList);
                else if (old != null) contents.Add(old);
                contents.Add(m_writer.AddToBody(PdfStream.Compressed(PdfEncodings.Latin1("\nQ\n" + over.Value.Content))));
                page.Put(PdfName.CONTENTS, contents);

                PdfDictionary resources = page.GetAsDict(PdfName.RESOURCES);
                if (resources == null)
                {
                    PdfDictionary inherited = PdfReader.GetInherited(page, PdfName.RESOURCES) as PdfDictionary;
                    resources = new PdfDictionary();
                    if (inherited != null) foreach (PdfName key in inherited.Keys) resources.Put(key, inherited.Get(key));
                    page.Put(PdfName.RESOURCES, resources);
                }
                PdfDictionary xobjects = resources.GetAsDict(PdfName.XOBJECT);
                if (xobjects == null)
                {
                    xobjects = new PdfDictionary();
                    resources.Put(PdfName.XOBJECT, xobjects);
                }
                foreach (KeyValuePair<string, PdfIndirectReference> x in over.Value.XObjects) xobjects.Put(new PdfName(x.Key), x.Value);
            }
            m_over.Clear();
        }

        /// <summary>The document with the reader's changes and what was added: whole, or as an update after the
        /// original bytes; the offsets of the objects written are given back.</summary>
        internal byte[] Serialize(bool incremental, out SortedDictionary<int, long> offsets)
        {
            ApplyOverContent();
            PdfEncryption crypt = m_newCrypt ?? m_reader.m_crypt;
            PdfFileWriter file = new PdfFileWriter(incremental ? m_reader.Bytes : null);
            HashSet<int> written = new HashSet<int>();
            PdfDictionary trailer = new PdfDictionary();
            foreach (PdfName key in new PdfName[] { PdfName.ROOT, PdfName.INFO, PdfName.ID, PdfName.ENCRYPT })
            {
                if (m_reader.Trailer.Get(key) != null) trailer.Put(key, m_reader.Trailer.Get(key));
            }
            if (m_newCrypt != null)
            {
                trailer.Put(PdfName.ENCRYPT, m_writer.AddToBody(m_newEncrypt));
                trailer.Put(PdfName.ID, new PdfArray(new PdfObject[] { new PdfString(m_newId).SetHexWriting(true), new PdfString(m_newId).SetHexWriting(true) }));
            }
            int encryptNumber = m_newCrypt != null ? ((PdfIndirectReference)trailer.Get(PdfName.ENCRYPT)).Number : m_reader.EncryptNumber;
            List<int> numbers = incremental ? m_reader.ChangedObjects() : m_reader.ObjectNumbers();
            foreach (int n in numbers)
            {
                if (m_newCrypt != null && n == m_reader.EncryptNumber) continue;
                PdfObject obj = m_reader.GetObject(n);
                if (obj == null) continue;
                PdfName type = obj is PdfStream ? ((PdfStream)obj).GetAsName(PdfName.TYPE) : null;
                if (type != null && (type.Value == "ObjStm" || type.Value == "XRef")) continue;
                written.Add(n);
                file.WriteObject(n, m_reader.GenerationOf(n), obj, n == encryptNumber ? null : crypt, m_writer);
            }
            m_writer.WriteBody(file, crypt, written, encryptNumber);
            m_writer.WriteUnused(file, written, incremental ? m_reader.XrefSize : 1);
            trailer.Put(PdfName.SIZE, new PdfNumber(Math.Max(m_writer.NextNumber, m_reader.XrefSize)));
            if (incremental) trailer.Put(PdfName.PREV, new PdfNumber(m_reader.LastXref));
            offsets = file.Offsets;
            return file.Finish(trailer, !incremental);
        }

        internal bool Append
        {
            get { return m_append; }
        }

        /// <summary>Writes the whole document to the stream and closes it; a signing stamper is finished by its appearance.</summary>
        public void Close()
        {
            if (m_closed) return;
            m_closed = true;
            if (m_appearance != null) return;
            SortedDictionary<int, long> offsets;
            byte[] bytes = Serialize(false, out offsets);
            m_os.Write(bytes, 0, bytes.Length);
            m_os.Close();
        }

        public void Dispose()
        {
            try
            {
                Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
