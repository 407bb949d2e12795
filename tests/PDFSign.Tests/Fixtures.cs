using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace PDFSign.Tests
{
    /// <summary>Files the tests work on, made fresh in a folder of their own.</summary>
    public static class Fixtures
    {
        /// <summary>
        /// The process id in the folder name keeps test runs that overlap from sharing or deleting
        /// each other's files.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "PDFSignTests" + Process.GetCurrentProcess().Id);

        static Fixtures()
        {
            // This runs before any member is used, so every PathOf result lies in a folder that
            // exists. CreateDirectory does nothing if the folder is already there.
            Directory.CreateDirectory(Dir);
        }

        public static string PathOf(string name)
        {
            return Path.Combine(Dir, name);
        }

        public static string Run(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                // Standard error is read to the end and thrown away. Only standard output is
                // returned.
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A tool that exits non-zero fails the test, with the command line in the message.
                // Arguments are joined unquoted, so paths must hold no spaces.
                if (p.ExitCode != 0) throw new Exception(file + " " + args + " exited " + p.ExitCode);
                return output;
            }
        }

        /// <summary>How many of this process's open file descriptors point at the file.</summary>
        public static int OpenHandles(string path)
        {
            // Linux only. Each descriptor shows in ls -l as "N -> target", so splitting on " ->
            // path\n" gives one more piece than there are matches. Two open descriptors give 3
            // pieces, so the result is 2. The path must match the link target exactly, absolute
            // and without a trailing slash.
            return Run("ls", "-l /proc/" + Process.GetCurrentProcess().Id + "/fd").Split(new[] { " -> " + path + "\n" }, StringSplitOptions.None).Length - 1;
        }

        /// <summary>A picture: a red ellipse with a blue square, on transparency (PNG) or white (other formats).</summary>
        public static string Picture(string name, ImageFormat format, int width, int height)
        {
            string path = PathOf(name);
            using (Bitmap b = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    // The formats are compared by Guid, so any ImageFormat instance for PNG counts
                    // as PNG.
                    g.Clear(format.Guid == ImageFormat.Png.Guid ? Color.Transparent : Color.White);
                    g.FillEllipse(Brushes.Red, 0, 0, width, height);
                    // The 10-point square is centred. For 120 by 120 it covers 55 to 65 on both
                    // axes.
                    g.FillRectangle(Brushes.Blue, width / 2 - 5, height / 2 - 5, 10, 10);
                }
                b.Save(path, format);
            }
            return path;
        }

        /// <summary>A PDF of the text, made by LibreOffice (each line of text on a page of its own where pageBreak).</summary>
        public static string LibreOfficePdf(string name, string text)
        {
            string txt = PathOf(name + ".txt");
            File.WriteAllText(txt, text, Encoding.UTF8);
            // The profile folder under Dir keeps LibreOffice away from the user's own profile. The
            // PDF is named after the .txt file, which is why name.pdf is returned.
            Run("soffice", "-env:UserInstallation=file://" + Dir + "/lo --headless --convert-to pdf --outdir " + Dir + " " + txt);
            return PathOf(name + ".pdf");
        }

        public static string PdfText(string pdf)
        {
            // "-" makes pdftotext write to standard output instead of to a file.
            return Run("pdftotext", "-enc UTF-8 " + pdf + " -");
        }

        /// <summary>Where pdftotext -bbox finds the word: page, centre x and centre y from the bottom, in points.</summary>
        public static System.Collections.Generic.List<double[]> WordCentres(string pdf, string word)
        {
            System.Collections.Generic.List<double[]> centres = new System.Collections.Generic.List<double[]>();
            int page = 0;
            double height = 0;
            foreach (string line in Run("pdftotext", "-enc UTF-8 -bbox " + pdf + " -").Split('\n'))
            {
                // Each page element gives its height. Word boxes after it are measured from the
                // top, so this height flips them to measure from the bottom.
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(line, "<page width=\"[0-9.]+\" height=\"([0-9.]+)\"");
                if (m.Success)
                {
                    // The page is counted before its words are read, so page numbers start at 1.
                    page++;
                    height = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                }
                m = System.Text.RegularExpressions.Regex.Match(line, "xMin=\"([0-9.]+)\" yMin=\"([0-9.]+)\" xMax=\"([0-9.]+)\" yMax=\"([0-9.]+)\">(.*)</word>");
                // The -bbox output is XHTML and escapes characters such as &, so the word is
                // decoded before it is compared. Only whole-word matches count.
                if (!m.Success || System.Net.WebUtility.HtmlDecode(m.Groups[5].Value) != word) continue;
                double[] box = new double[4];
                for (int i = 0; i < 4; i++) box[i] = double.Parse(m.Groups[i + 1].Value, System.Globalization.CultureInfo.InvariantCulture);
                // With a page height of 842 and yMin 100, yMax 120, the centre y is 842 - 110 =
                // 732.
                centres.Add(new[] { page, (box[0] + box[2]) / 2, height - (box[1] + box[3]) / 2 });
            }
            return centres;
        }

        /// <summary>The colour at a point (in points from the top-left) of a page rendered at 72 dpi.</summary>
        public static Color PixelAt(string pdf, int page, int x, int y)
        {
            using (Bitmap b = Render(pdf, page))
            {
                // At 72 dpi one pixel is one point. The row is counted from the top.
                return b.GetPixel(x, y);
            }
        }

        /// <summary>The page rendered at 72 dpi.</summary>
        public static Bitmap Render(string pdf, int page)
        {
            // A fresh prefix per render means an older PNG is never read by mistake. With
            // -singlefile, pdftoppm writes prefix.png with no page suffix.
            string prefix = PathOf("render" + Guid.NewGuid().ToString("N"));
            Run("pdftoppm", "-r 72 -png -singlefile -f " + page + " -l " + page + " " + pdf + " " + prefix);
            // The caller owns the Bitmap and must dispose it.
            return new Bitmap(prefix + ".png");
        }

        public static bool IsRed(Color c)
        {
            // The loose limits let through anti-aliased edges and colours softened by blending.
            return c.R > 200 && c.G < 80 && c.B < 80;
        }

        /// <summary>The signing job's XML: a red disc seal (on white) of the given type, page and place.</summary>
        public static string SealXml(string certB64, int signType, string posPage, float x, float y, string extra)
        {
            // The picture is saved as BMP despite its name, so the ellipse lies on white with no
            // transparency.
            string disc = Picture("disc.png", ImageFormat.Bmp, 120, 120);
            string seal = "<Seal><Header><ID>ES1</ID><version>4</version><Vid>TG</Vid></Header><SealInfo><esID>1</esID>"
                + "<PropertyInfo><type>1</type><name>测试公章</name><cert>" + certB64 + "</cert></PropertyInfo>"
                + "<PictrueInfo><type>png</type><data>" + Convert.ToBase64String(File.ReadAllBytes(disc)) + "</data><width>120</width><height>120</height></PictrueInfo></SealInfo>"
                + "<SignInfo><cert>" + certB64 + "</cert><signatureAlgorithm>SHA1withRSA</signatureAlgorithm><signData>AA==</signData><signDate>2024-01-01 10:00:00</signDate></SignInfo></Seal>";
            // The sid is "SID-" plus the sign type, which the tests look for. extra is inserted as
            // it stands, just before sealData.
            return "<Signature><sid>SID-" + signType + "</sid><certB64>" + certB64 + "</certB64><posPage>" + posPage + "</posPage><posX>" + x + "</posX><posY>" + y
                + "</posY><signType>" + signType + "</signType><posType>1</posType><isBlock>0</isBlock><algType>1</algType><isCloud>0</isCloud>" + extra
                + "<sealData>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(seal)) + "</sealData></Signature>";
        }

        public static string CertB64()
        {
            X509Certificate cert;
            // Pfx makes the key and certificate on the first call only. Later calls get the same
            // certificate.
            Pfx(out cert);
            return Convert.ToBase64String(cert.GetEncoded());
        }

        /// <summary>The signing job as a host runs it; returns AddSignData's code.</summary>
        public static int Seal(LanvaNia.PDFSignInterface plugin, string xml, string output)
        {
            X509Certificate cert;
            string pfx = Pfx(out cert);
            // The order matters: the signature info is set, then the stamper is created, and only
            // then is the hash asked for. Both calls must return 0.
            Assert(plugin.SetSignatureInfo(xml) == 0 && plugin.CreateSignStamper() == 0, "stamper");
            // "secret" is the password Pfx saves the file under.
            string p7 = PDFSignHost.Program.Sign(pfx, "secret", plugin.GetFileContentHash());
            int ret = plugin.AddSignData(p7, "");
            // With a null output the signed result is left in the plugin, as the merge test needs.
            if (output != null) plugin.SetOutputToPdf(output);
            return ret;
        }

        private static void Assert(bool ok, string what)
        {
            if (!ok) throw new Exception(what + " failed");
        }

        /// <summary>The PDF's text from the last /ByteRange and /Contents it holds.</summary>
        public static long[] LastByteRange(byte[] pdf, out byte[] contents)
        {
            // ISO-8859-1 maps each byte to one char, so string indexes equal the byte offsets used
            // by /ByteRange.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            // The last /ByteRange is the newest signature. 12 is the length of "/ByteRange [".
            int at = text.LastIndexOf("/ByteRange [");
            string[] parts = text.Substring(at + 12, text.IndexOf(']', at) - at - 12).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            long[] range = Array.ConvertAll(parts, long.Parse);
            // The gap between the two signed ranges runs from '<' at range[1] to '>' at range[2] -
            // 1. With 1000 and 1200, this takes 198 characters starting at 1001.
            string hex = text.Substring((int)range[1] + 1, (int)(range[2] - range[1] - 2)).Trim();
            // Padding zeros in /Contents come out as zero bytes.
            contents = new byte[hex.Length / 2];
            for (int i = 0; i < contents.Length; i++) contents[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return range;
        }

        /// <summary>Puts the test signer into Mono's user store for the call, as the README says, and takes it out again.</summary>
        public static void InStore(Action call)
        {
            X509Certificate cert;
            string pfx = Pfx(out cert);
            Run("certmgr", "-add -c -p secret My " + pfx);
            try
            {
                call();
            }
            finally
            {
                // certmgr names a certificate by the hash of its signed part (SHA-256, as it is signed)
                byte[] hash = System.Security.Cryptography.SHA256.Create().ComputeHash(cert.GetTbsCertificate());
                // This runs in finally, so the certificate leaves the store even when the call
                // throws. The name is the upper-case hex hash without dashes.
                Run("certmgr", "-del -c My " + BitConverter.ToString(hash).Replace("-", ""));
            }
        }

        private static AsymmetricCipherKeyPair m_keys;
        private static X509Certificate m_cert;

        /// <summary>A self-signed RSA certificate with its key in a PFX that Mono reads (3DES/RC2).</summary>
        public static string Pfx(out X509Certificate cert)
        {
            string path = PathOf("signer.pfx");
            // The file is written only once per process. If it is deleted during a run, it is not
            // made again.
            if (m_cert == null)
            {
                // Mono's store hands BoringSSL the key with each value padded to its full length, which it
                // refuses where a value is shorter: the test key has none such
                RsaKeyPairGenerator gen = new RsaKeyPairGenerator();
                gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
                RsaPrivateCrtKeyParameters k;
                do
                {
                    m_keys = gen.GenerateKeyPair();
                    k = (RsaPrivateCrtKeyParameters)m_keys.Private;
                }
                while (k.Exponent.BitLength <= 2040 || k.DP.BitLength <= 1016 || k.DQ.BitLength <= 1016 || k.QInv.BitLength <= 1016 || k.P.BitLength <= 1016 || k.Q.BitLength <= 1016);
                X509V3CertificateGenerator cg = new X509V3CertificateGenerator();
                X509Name name = new X509Name("CN=Test Seal Signer,O=Security");
                // The serial comes from the clock's ticks, so each run gets a different one.
                cg.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
                cg.SetIssuerDN(name);
                cg.SetSubjectDN(name);
                // Starting a day early keeps the certificate valid on clocks that are a little
                // behind.
                cg.SetNotBefore(DateTime.UtcNow.AddDays(-1));
                cg.SetNotAfter(DateTime.UtcNow.AddYears(1));
                cg.SetPublicKey(m_keys.Public);
                m_cert = cg.Generate(new Asn1SignatureFactory("SHA256WithRSA", m_keys.Private));
                Pkcs12Store store = new Pkcs12StoreBuilder().SetUseDerEncoding(true).Build();
                store.SetKeyEntry("signer", new AsymmetricKeyEntry(m_keys.Private), new[] { new X509CertificateEntry(m_cert) });
                using (FileStream fs = File.Create(path))
                {
                    // The password must match the one used by Seal and InStore.
                    store.Save(fs, "secret".ToCharArray(), new SecureRandom());
                }
            }
            cert = m_cert;
            return path;
        }
    }
}
