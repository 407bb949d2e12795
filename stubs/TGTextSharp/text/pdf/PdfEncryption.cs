// stubs/TGTextSharp: the standard security handler (ISO 32000-1, 7.6.3), revisions 2-4: RC4 40/128-bit
// and AES-128; opening with the owner or the user password, and encrypting what is written back.
using System;
using System.IO;
using System.Security.Cryptography;

namespace TGTextSharp.text.pdf
{
    public class BadPasswordException : IOException
    {
        public BadPasswordException(string message) : base(message)
        {
        }
    }

    internal class PdfEncryption
    {
        private static readonly byte[] PAD =
        {
            0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
            0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
        };

        private byte[] m_key;
        private bool m_aes;

        internal static void SetBytes(PdfString s, byte[] bytes)
        {
            s.SetBytes(bytes);
        }

        private static byte[] Pad(byte[] password)
        {
            byte[] r = new byte[32];
            int n = password == null ? 0 : Math.Min(32, password.Length);
            if (n > 0) Array.Copy(password, r, n);
            Array.Copy(PAD, 0, r, n, 32 - n);
            return r;
        }

        private static byte[] Md5(params byte[][] parts)
        {
            using (MD5 md5 = MD5.Create())
            {
                MemoryStream ms = new MemoryStream();
                foreach (byte[] p in parts) ms.Write(p, 0, p.Length);
                return md5.ComputeHash(ms.ToArray());
            }
        }

        internal static byte[] RC4(byte[] key, byte[] data)
        {
            byte[] s = new byte[256];
            for (int i = 0; i < 256; i++) s[i] = (byte)i;
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + s[i] + key[i % key.Length]) & 255;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
            }
            byte[] r = new byte[data.Length];
            for (int k = 0, i = 0, j = 0; k < data.Length; k++)
            {
                i = (i + 1) & 255;
                j = (j + s[i]) & 255;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
                r[k] = (byte)(data[k] ^ s[(s[i] + s[j]) & 255]);
            }
            return r;
        }

        private static byte[] Truncate(byte[] b, int n)
        {
            byte[] r = new byte[n];
            Array.Copy(b, r, n);
            return r;
        }

        private static byte[] Xor(byte[] key, int x)
        {
            byte[] r = new byte[key.Length];
            for (int i = 0; i < key.Length; i++) r[i] = (byte)(key[i] ^ x);
            return r;
        }

        /// <summary>Algorithm 2: the file key from a user password.</summary>
        private static byte[] FileKey(byte[] password, byte[] o, int p, byte[] id, int revision, int length, bool encryptMetadata)
        {
            byte[] pb = BitConverter.GetBytes(p);
            byte[] hash = revision >= 4 && !encryptMetadata ? Md5(Pad(password), o, pb, id, new byte[] { 255, 255, 255, 255 }) : Md5(Pad(password), o, pb, id);
            int n = revision == 2 ? 5 : length / 8;
            if (revision >= 3)
            {
                for (int i = 0; i < 50; i++) hash = Md5(Truncate(hash, n));
            }
            return Truncate(hash, n);
        }

        /// <summary>Algorithms 4 and 5: the /U value for a file key.</summary>
        private static byte[] UserValue(byte[] key, byte[] id, int revision)
        {
            if (revision == 2) return RC4(key, PAD);
            byte[] u = RC4(key, Md5(PAD, id));
            for (int i = 1; i <= 19; i++) u = RC4(Xor(key, i), u);
            byte[] r = new byte[32];
            Array.Copy(u, r, 16);
            return r;
        }

        private static byte[] OwnerKey(byte[] owner, int revision, int length)
        {
            byte[] hash = Md5(Pad(owner));
            int n = revision == 2 ? 5 : length / 8;
            if (revision >= 3)
            {
                for (int i = 0; i < 50; i++) hash = Md5(hash);
            }
            return Truncate(hash, n);
        }

        private static bool UserMatches(byte[] key, byte[] u, byte[] id, int revision)
        {
            byte[] expected = UserValue(key, id, revision);
            int n = revision == 2 ? 32 : 16;
            for (int i = 0; i < n; i++) if (expected[i] != u[i]) return false;
            return true;
        }

        internal static PdfEncryption Open(PdfDictionary enc, byte[] id, byte[] password, out bool owner)
        {
            PdfName filter = enc.GetAsName(PdfName.FILTER);
            if (filter == null || filter.Value != "Standard") throw new IOException("unsupported security handler");
            int v = enc.GetAsNumber(PdfName.V) == null ? 0 : enc.GetAsNumber(PdfName.V).IntValue;
            int r = enc.GetAsNumber(new PdfName("R")).IntValue;
            if (r < 2 || r > 4) throw new IOException("unsupported security handler revision " + r);
            int length = enc.GetAsNumber(PdfName.LENGTH) == null ? 40 : enc.GetAsNumber(PdfName.LENGTH).IntValue;
            bool aes = false;
            if (v == 4)
            {
                length = 128;
                PdfDictionary cf = enc.GetAsDict(new PdfName("CF"));
                PdfName stmF = enc.GetAsName(new PdfName("StmF"));
                PdfDictionary std = cf == null || stmF == null ? null : cf.GetAsDict(stmF);
                PdfName cfm = std == null ? null : std.GetAsName(new PdfName("CFM"));
                aes = cfm != null && cfm.Value == "AESV2";
            }
            byte[] o = enc.GetAsString(new PdfName("O")).GetBytes();
            byte[] u = enc.GetAsString(new PdfName("U")).GetBytes();
            int p = enc.GetAsNumber(PdfName.P).IntValue;
            PdfBoolean em = enc.GetDirectObject(new PdfName("EncryptMetadata")) as PdfBoolean;
            bool encryptMetadata = em == null || em.Value;

            // the owner password gives the user password back (algorithm 7)
            byte[] userPassword = RC4Owner(OwnerKey(password, r, length), o, r);
            byte[] key = FileKey(userPassword, o, p, id, r, length, encryptMetadata);
            owner = UserMatches(key, u, id, r);
            if (!owner)
            {
                key = FileKey(password, o, p, id, r, length, encryptMetadata);
                if (!UserMatches(key, u, id, r)) throw new BadPasswordException("Bad user password");
            }
            return new PdfEncryption { m_key = key, m_aes = aes };
        }

        private static byte[] RC4Owner(byte[] okey, byte[] o, int revision)
        {
            if (revision == 2) return RC4(okey, o);
            byte[] r = o;
            for (int i = 19; i >= 0; i--) r = RC4(Xor(okey, i), r);
            return r;
        }

        /// <summary>A new RC4 encryption (128-bit revision 3, or 40-bit revision 2) and its /Encrypt dictionary.</summary>
        internal static PdfEncryption Create(byte[] user, byte[] owner, int p, bool strong, byte[] id, out PdfDictionary dict)
        {
            int r = strong ? 3 : 2, length = strong ? 128 : 40;
            if (owner == null || owner.Length == 0) owner = user;
            byte[] okey = OwnerKey(owner, r, length);
            byte[] o = RC4(okey, Pad(user));
            if (r >= 3)
            {
                for (int i = 1; i <= 19; i++) o = RC4(Xor(okey, i), o);
            }
            byte[] key = FileKey(user, o, p, id, r, length, true);
            dict = new PdfDictionary();
            dict.Put(PdfName.FILTER, new PdfName("Standard"));
            dict.Put(PdfName.V, new PdfNumber(strong ? 2 : 1));
            dict.Put(new PdfName("R"), new PdfNumber(r));
            dict.Put(PdfName.LENGTH, new PdfNumber(length));
            dict.Put(new PdfName("O"), new PdfString(o).SetHexWriting(true));
            dict.Put(new PdfName("U"), new PdfString(UserValue(key, id, r)).SetHexWriting(true));
            dict.Put(PdfName.P, new PdfNumber(p));
            return new PdfEncryption { m_key = key };
        }

        private byte[] ObjectKey(int number, int generation)
        {
            byte[] extra = { (byte)number, (byte)(number >> 8), (byte)(number >> 16), (byte)generation, (byte)(generation >> 8) };
            byte[] hash = m_aes ? Md5(m_key, extra, new byte[] { 0x73, 0x41, 0x6C, 0x54 }) : Md5(m_key, extra);
            return Truncate(hash, Math.Min(m_key.Length + 5, 16));
        }

        internal byte[] Encrypt(int number, int generation, byte[] data)
        {
            byte[] key = ObjectKey(number, generation);
            if (!m_aes) return RC4(key, data);
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] c = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                byte[] r = new byte[16 + c.Length];
                Array.Copy(aes.IV, r, 16);
                Array.Copy(c, 0, r, 16, c.Length);
                return r;
            }
        }

        internal byte[] Decrypt(int number, int generation, byte[] data)
        {
            byte[] key = ObjectKey(number, generation);
            if (!m_aes) return RC4(key, data);
            if (data.Length < 32 || data.Length % 16 != 0) return new byte[0];
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                return aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16);
            }
        }
    }

    public class PdfEncryptor
    {
        /// <summary>Writes the document encrypted with RC4 (strength: 128-bit, else 40-bit).
        /// permissions: -1 everything, else flags 1 print, 2 copy, 4 edit.</summary>
        public static void Encrypt(PdfReader reader, Stream os, bool strength, string userPassword, string ownerPassword, int permissions)
        {
            int p = unchecked((int)0xFFFFF0C0);
            if (permissions == -1) p = -4;
            else
            {
                if ((permissions & 1) != 0) p |= 4 | 2048;
                if ((permissions & 2) != 0) p |= 16 | 512;
                if ((permissions & 4) != 0) p |= 8 | 32 | 256 | 1024;
            }
            byte[] id = Guid.NewGuid().ToByteArray();
            PdfDictionary dict;
            PdfEncryption crypt = PdfEncryption.Create(System.Text.Encoding.UTF8.GetBytes(userPassword ?? ""), System.Text.Encoding.UTF8.GetBytes(ownerPassword ?? ""), p, strength, id, out dict);
            PdfStamper stamper = new PdfStamper(reader, os);
            stamper.SetEncryption(crypt, dict, id);
            stamper.Close();
        }

    }
}
