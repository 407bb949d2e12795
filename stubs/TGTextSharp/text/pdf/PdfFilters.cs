// stubs/TGTextSharp: stream filters (Flate with PNG predictors, ASCIIHex) over System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;

namespace TGTextSharp.text.pdf
{
    internal static class PdfFilters
    {
        internal static byte[] FlateEncode(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            ms.WriteByte(0x78);
            ms.WriteByte(0x9C);
            using (DeflateStream z = new DeflateStream(ms, CompressionLevel.Optimal, true))
            {
                z.Write(data, 0, data.Length);
            }
            uint a = 1, b = 0;
            foreach (byte x in data)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            uint adler = (b << 16) | a;
            ms.WriteByte((byte)(adler >> 24));
            ms.WriteByte((byte)(adler >> 16));
            ms.WriteByte((byte)(adler >> 8));
            ms.WriteByte((byte)adler);
            return ms.ToArray();
        }

        internal static byte[] FlateDecode(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            int start = (data.Length > 2 && (data[0] & 0x0F) == 8 && ((data[0] << 8) | data[1]) % 31 == 0) ? 2 : 0;
            try
            {
                using (DeflateStream z = new DeflateStream(new MemoryStream(data, start, data.Length - start), CompressionMode.Decompress))
                {
                    byte[] buffer = new byte[8192];
                    int n;
                    while ((n = z.Read(buffer, 0, buffer.Length)) > 0) output.Write(buffer, 0, n);
                }
            }
            catch (InvalidDataException)
            {
                // a damaged tail: keep what could be inflated
                if (output.Length == 0) throw;
            }
            return output.ToArray();
        }

        internal static byte[] Decode(byte[] data, PdfDictionary dict)
        {
            PdfObject filter = dict.GetDirectObject(PdfName.FILTER);
            PdfObject parms = dict.GetDirectObject(PdfName.DECODEPARMS);
            if (filter == null) return data;
            PdfArray filters = filter as PdfArray ?? new PdfArray(new PdfObject[] { filter });
            for (int i = 0; i < filters.Size; i++)
            {
                string name = ((PdfName)filters.GetDirectObject(i)).Value;
                PdfDictionary p = parms is PdfArray ? ((PdfArray)parms).GetDirectObject(i) as PdfDictionary : parms as PdfDictionary;
                // Only Flate and ASCIIHex are undone in this stub. Any other filter name, such as
                // LZWDecode, ASCII85Decode or RunLengthDecode, reaches the NotSupportedException
                // below, although the PDF format defines those filters as well.
                if (name == "FlateDecode" || name == "Fl") data = Predict(FlateDecode(data), p);
                else if (name == "ASCIIHexDecode" || name == "AHx") data = HexDecode(data);
                else throw new NotSupportedException("filter " + name);
            }
            return data;
        }

        private static byte[] HexDecode(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            int hi = -1;
            foreach (byte c in data)
            {
                if (c == '>') break;
                int v = Uri.IsHexDigit((char)c) ? Convert.ToInt32(((char)c).ToString(), 16) : -1;
                if (v < 0) continue;
                if (hi < 0) hi = v;
                else { ms.WriteByte((byte)(hi * 16 + v)); hi = -1; }
            }
            if (hi >= 0) ms.WriteByte((byte)(hi * 16));
            return ms.ToArray();
        }

        private static int Param(PdfDictionary p, string key, int dflt)
        {
            PdfNumber n = p == null ? null : p.GetAsNumber(new PdfName(key));
            return n == null ? dflt : n.IntValue;
        }

        private static byte[] Predict(byte[] data, PdfDictionary p)
        {
            int predictor = Param(p, "Predictor", 1);
            // A predictor below 10 returns the data as it was inflated. The TIFF predictor 2,
            // which the PDF format allows alongside the PNG predictors, is therefore not reversed
            // in this stub.
            if (predictor < 10) return data;
            int colors = Param(p, "Colors", 1), bits = Param(p, "BitsPerComponent", 8), columns = Param(p, "Columns", 1);
            int bpp = Math.Max(1, colors * bits / 8);
            int rowLength = (colors * bits * columns + 7) / 8;
            MemoryStream output = new MemoryStream();
            byte[] prior = new byte[rowLength];
            byte[] row = new byte[rowLength];
            for (int pos = 0; pos + 1 + rowLength <= data.Length; pos += rowLength + 1)
            {
                int type = data[pos];
                Array.Copy(data, pos + 1, row, 0, rowLength);
                for (int i = 0; i < rowLength; i++)
                {
                    int left = i >= bpp ? row[i - bpp] : 0, up = prior[i], upLeft = i >= bpp ? prior[i - bpp] : 0;
                    switch (type)
                    {
                        case 1: row[i] = (byte)(row[i] + left); break;
                        case 2: row[i] = (byte)(row[i] + up); break;
                        case 3: row[i] = (byte)(row[i] + (left + up) / 2); break;
                        case 4:
                            int pa = Math.Abs(up - upLeft), pb = Math.Abs(left - upLeft), pc = Math.Abs(left + up - 2 * upLeft);
                            row[i] = (byte)(row[i] + (pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft));
                            break;
                    }
                }
                output.Write(row, 0, rowLength);
                byte[] t = prior; prior = row; row = t;
            }
            return output.ToArray();
        }
    }
}
