// stubs/TGTextSharp: stand-in for the maker's PDF library. Rectangles, colours, images and the
// flowing Document that PdfWriter and PdfCopy write.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using TGTextSharp.text.pdf;

namespace TGTextSharp.text
{
    public class Rectangle
    {
        private readonly float m_llx, m_lly, m_urx, m_ury;

        public Rectangle(float llx, float lly, float urx, float ury)
        {
            m_llx = Math.Min(llx, urx);
            m_lly = Math.Min(lly, ury);
            m_urx = Math.Max(llx, urx);
            m_ury = Math.Max(lly, ury);
        }

        public Rectangle(float urx, float ury) : this(0, 0, urx, ury)
        {
        }

        public float Left { get { return m_llx; } }
        public float Bottom { get { return m_lly; } }
        public float Right { get { return m_urx; } }
        public float Top { get { return m_ury; } }
        public float Width { get { return m_urx - m_llx; } }
        public float Height { get { return m_ury - m_lly; } }

        internal PdfArray ToArray()
        {
            return new PdfArray(new float[] { m_llx, m_lly, m_urx, m_ury });
        }
    }

    public class PageSize
    {
        public static readonly Rectangle A4 = new Rectangle(595, 842);
    }

    public class BaseColor
    {
        public static readonly BaseColor YELLOW = new BaseColor(255, 255, 0);

        public readonly int R, G, B;

        public BaseColor(int r, int g, int b)
        {
            R = r;
            G = g;
            B = b;
        }
    }

    public class Image
    {
        internal byte[] m_jpeg;
        internal int m_components;
        internal bool m_adobeInverted;
        internal byte[] m_rgb;
        internal byte[] m_alpha;
        private readonly float m_width, m_height;
        private float m_scaledWidth, m_scaledHeight;
        private float m_absoluteX = float.NaN, m_absoluteY = float.NaN;

        private Image(int width, int height)
        {
            m_width = m_scaledWidth = width;
            m_height = m_scaledHeight = height;
        }

        public static Image GetInstance(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            if (data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8) return FromJpeg(data);
            using (System.Drawing.Image img = System.Drawing.Image.FromStream(new MemoryStream(data)))
            {
                return FromPixels(img);
            }
        }

        public static Image GetInstance(System.Drawing.Image image, ImageFormat format)
        {
            if (format != null && format.Guid == ImageFormat.Jpeg.Guid)
            {
                MemoryStream ms = new MemoryStream();
                image.Save(ms, ImageFormat.Jpeg);
                return FromJpeg(ms.ToArray());
            }
            return FromPixels(image);
        }

        private static Image FromJpeg(byte[] data)
        {
            int pos = 2;
            bool adobe = false;
            while (pos + 9 < data.Length)
            {
                if (data[pos] != 0xFF) { pos++; continue; }
                int marker = data[pos + 1];
                if (marker == 0xFF) { pos++; continue; }
                int length = (data[pos + 2] << 8) | data[pos + 3];
                if (marker == 0xEE && length >= 7 && PdfEncodings.Latin1(data, pos + 4, 5) == "Adobe") adobe = true;
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    int height = (data[pos + 5] << 8) | data[pos + 6];
                    int width = (data[pos + 7] << 8) | data[pos + 8];
                    Image img = new Image(width, height);
                    img.m_jpeg = data;
                    img.m_components = data[pos + 9];
                    img.m_adobeInverted = adobe && img.m_components == 4;
                    return img;
                }
                pos += 2 + length;
            }
            throw new IOException("not a JPEG image that can be read");
        }

        private static Image FromPixels(System.Drawing.Image image)
        {
            int w = image.Width, h = image.Height;
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.DrawImage(image, new System.Drawing.Rectangle(0, 0, w, h), 0, 0, w, h, System.Drawing.GraphicsUnit.Pixel);
                }
                BitmapData bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] argb = new byte[bd.Stride * h];
                System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, argb, 0, argb.Length);
                int stride = bd.Stride;
                bmp.UnlockBits(bd);
                Image img = new Image(w, h);
                img.m_rgb = new byte[w * h * 3];
                byte[] alpha = new byte[w * h];
                bool transparent = false;
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int s = y * stride + x * 4, d = y * w + x;
                        img.m_rgb[d * 3] = argb[s + 2];
                        img.m_rgb[d * 3 + 1] = argb[s + 1];
                        img.m_rgb[d * 3 + 2] = argb[s];
                        alpha[d] = argb[s + 3];
                        if (argb[s + 3] != 255) transparent = true;
                    }
                }
                if (transparent) img.m_alpha = alpha;
                return img;
            }
        }

        public float Width { get { return m_width; } }
        public float Height { get { return m_height; } }
        public float ScaledWidth { get { return m_scaledWidth; } }
        public float ScaledHeight { get { return m_scaledHeight; } }
        public float AbsoluteX { get { return m_absoluteX; } }
        public float AbsoluteY { get { return m_absoluteY; } }
        public float RotationDegrees { get; set; }

        internal bool HasAbsolutePosition
        {
            get { return !float.IsNaN(m_absoluteX); }
        }

        public void SetAbsolutePosition(float x, float y)
        {
            m_absoluteX = x;
            m_absoluteY = y;
        }

        public void ScaleAbsolute(float width, float height)
        {
            m_scaledWidth = width;
            m_scaledHeight = height;
        }

        public void ScaleToFit(float width, float height)
        {
            float scale = Math.Min(width / m_width, height / m_height);
            m_scaledWidth = m_width * scale;
            m_scaledHeight = m_height * scale;
        }

        /// <summary>The image XObject (with its soft mask) as a stream.</summary>
        internal PdfStream ToXObject()
        {
            PdfStream s;
            if (m_jpeg != null)
            {
                s = new PdfStream(m_jpeg);
                s.Put(PdfName.FILTER, new PdfName("DCTDecode"));
                s.Put(new PdfName("ColorSpace"), new PdfName(m_components == 1 ? "DeviceGray" : m_components == 4 ? "DeviceCMYK" : "DeviceRGB"));
                if (m_adobeInverted) s.Put(new PdfName("Decode"), new PdfArray(new float[] { 1, 0, 1, 0, 1, 0, 1, 0 }));
            }
            else
            {
                s = PdfStream.Compressed(m_rgb);
                s.Put(new PdfName("ColorSpace"), new PdfName("DeviceRGB"));
                if (m_alpha != null)
                {
                    PdfStream mask = PdfStream.Compressed(m_alpha);
                    mask.Put(PdfName.TYPE, PdfName.XOBJECT);
                    mask.Put(PdfName.SUBTYPE, new PdfName("Image"));
                    mask.Put(new PdfName("Width"), new PdfNumber(m_width));
                    mask.Put(new PdfName("Height"), new PdfNumber(m_height));
                    mask.Put(new PdfName("ColorSpace"), new PdfName("DeviceGray"));
                    mask.Put(new PdfName("BitsPerComponent"), new PdfNumber(8));
                    s.Put(new PdfName("SMask"), mask);
                }
            }
            s.Put(PdfName.TYPE, PdfName.XOBJECT);
            s.Put(PdfName.SUBTYPE, new PdfName("Image"));
            s.Put(new PdfName("Width"), new PdfNumber(m_width));
            s.Put(new PdfName("Height"), new PdfNumber(m_height));
            s.Put(new PdfName("BitsPerComponent"), new PdfNumber(8));
            return s;
        }

        /// <summary>The "cm" operands that draw the image at (x, y) in its scaled size, turned about its centre.</summary>
        internal string Matrix(float x, float y, float width, float height)
        {
            double angle = RotationDegrees * Math.PI / 180;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            double cx = x + width / 2, cy = y + height / 2;
            double e = cx - (width / 2 * cos - height / 2 * sin), f = cy - (width / 2 * sin + height / 2 * cos);
            return PdfEncodings.Number(width * cos) + " " + PdfEncodings.Number(width * sin) + " " + PdfEncodings.Number(-height * sin) + " "
                + PdfEncodings.Number(height * cos) + " " + PdfEncodings.Number(e) + " " + PdfEncodings.Number(f) + " cm";
        }
    }

    /// <summary>What a Document hands its pages to: PdfWriter or PdfCopy.</summary>
    internal interface IDocListener
    {
        void AddPage(Rectangle size, byte[] content, Dictionary<string, Image> images);
        void CloseDocument(Rectangle pageSize);
    }

    public class Document
    {
        private Rectangle m_pageSize;
        private float m_left, m_right, m_top, m_bottom;
        private Rectangle m_nextSize;
        private float[] m_nextMargins;
        private bool m_open;
        private bool m_pageEmpty = true;
        private float m_cursor;
        private readonly MemoryStream m_content = new MemoryStream();
        private readonly Dictionary<string, Image> m_images = new Dictionary<string, Image>();
        internal IDocListener m_listener;

        public Document(Rectangle pageSize) : this(pageSize, 36, 36, 36, 36)
        {
        }

        public Document(Rectangle pageSize, float marginLeft, float marginRight, float marginTop, float marginBottom)
        {
            m_pageSize = pageSize;
            m_left = marginLeft;
            m_right = marginRight;
            m_top = marginTop;
            m_bottom = marginBottom;
            m_cursor = pageSize.Height - marginTop;
        }

        public void Open()
        {
            m_open = true;
        }

        public bool IsOpen()
        {
            return m_open;
        }

        public bool SetPageSize(Rectangle pageSize)
        {
            m_nextSize = pageSize;
            return true;
        }

        public bool SetMargins(float marginLeft, float marginRight, float marginTop, float marginBottom)
        {
            m_nextMargins = new float[] { marginLeft, marginRight, marginTop, marginBottom };
            return true;
        }

        public bool NewPage()
        {
            if (!m_pageEmpty) FlushPage();
            if (m_nextSize != null) m_pageSize = m_nextSize;
            if (m_nextMargins != null)
            {
                m_left = m_nextMargins[0];
                m_right = m_nextMargins[1];
                m_top = m_nextMargins[2];
                m_bottom = m_nextMargins[3];
            }
            m_nextSize = null;
            m_nextMargins = null;
            m_cursor = m_pageSize.Height - m_top;
            return true;
        }

        private void FlushPage()
        {
            if (m_listener != null) m_listener.AddPage(m_pageSize, m_content.ToArray(), new Dictionary<string, Image>(m_images));
            m_content.SetLength(0);
            m_images.Clear();
            m_pageEmpty = true;
        }

        public bool Add(Image image)
        {
            if (!m_open) throw new IOException("The document is not open.");
            float w = image.ScaledWidth, h = image.ScaledHeight, x, y;
            if (image.HasAbsolutePosition)
            {
                x = image.AbsoluteX;
                y = image.AbsoluteY;
            }
            else
            {
                if (!m_pageEmpty && m_cursor - h < m_bottom) NewPage();
                x = m_pageSize.Left + m_left;
                y = m_pageSize.Bottom + m_cursor - h;
                m_cursor -= h;
            }
            string name = "Im" + (m_images.Count + 1);
            m_images[name] = image;
            byte[] op = PdfEncodings.Latin1("q " + image.Matrix(x, y, w, h) + " /" + name + " Do Q\n");
            m_content.Write(op, 0, op.Length);
            m_pageEmpty = false;
            return true;
        }

        public void Close()
        {
            if (!m_open) return;
            m_open = false;
            if (!m_pageEmpty) FlushPage();
            if (m_listener != null) m_listener.CloseDocument(m_pageSize);
        }
    }
}
