/*
 * Tests the password calls. ChangePdfPassword writes an encrypted copy with the given user
 * password, owner password and permission value. SetPdfPassword lets the reading calls open an
 * encrypted file, and SetReader signs an encrypted file while keeping its encryption. Results are
 * checked with qpdf, pdftotext and pdfsig, on files encrypted by the plugin and by qpdf.
 */
using System;
using System.IO;
using LanvaNia;
using Xunit;

namespace PDFSign.Tests
{
    public class PasswordTests
    {
        /// <summary>
        /// This is a three-page document: the form feeds split the text into pages, as the page
        /// count of 3 checked below shows.
        /// </summary>
        private static string Pages()
        {
            return Fixtures.LibreOfficePdf("secret", "first\fsecond\fthird");
        }

        [Fact]
        public void ChangePdfPasswordEncryptsWithBothPasswordsAndThePermissions()
        {
            PDFSignInterface plugin = new PDFSignImpl();
            string enc = Fixtures.PathOf("enc.pdf");
            // Permission value 1 yields revision 3 with high-resolution printing allowed, and with
            // both extraction and other changes refused.
            Assert.Equal(0, plugin.ChangePdfPassword(Pages(), "", enc, "user1", "owner1", 1));
            string shown = Fixtures.Run("qpdf", "--show-encryption --password=user1 " + enc);
            Assert.Contains("R = 3", shown);
            Assert.Contains("print high resolution: allowed", shown);
            Assert.Contains("extract for any purpose: not allowed", shown);
            Assert.Contains("modify other: not allowed", shown);
            Assert.Contains("Supplied password is owner password", Fixtures.Run("qpdf", "--show-encryption --password=owner1 " + enc));
            Assert.Contains("second", Fixtures.Run("pdftotext", "-upw user1 " + enc + " -"));
            // Re-encrypting from the owner password with permission value -1 gives a file where
            // other changes are allowed.
            Assert.Contains("modify other: allowed", Fixtures.Run("qpdf", "--show-encryption --password=u " + Reencrypt(plugin, enc, "owner1", "u", "", -1)));

            // A wrong password for the source makes ChangePdfPassword return 2.
            Assert.Equal(2, plugin.ChangePdfPassword(enc, "wrong", Fixtures.PathOf("enc-wrong.pdf"), "u", "o", -1));
            // With an empty owner password, qpdf accepts the user password as the owner password.
            string ownerOnly = Reencrypt(plugin, enc, "user1", "same", "", 6);
            Assert.Contains("Supplied password is owner password", Fixtures.Run("qpdf", "--show-encryption --password=same " + ownerOnly));
        }

        private static string Reencrypt(PDFSignInterface plugin, string src, string pwd, string user, string owner, int permissions)
        {
            string dst = Fixtures.PathOf("enc" + Guid.NewGuid().ToString("N") + ".pdf");
            Assert.Equal(0, plugin.ChangePdfPassword(src, pwd, dst, user, owner, permissions));
            return dst;
        }

        [Fact]
        public void SetPdfPasswordOpensTheFileForTheReadingJobs()
        {
            PDFSignInterface plugin = new PDFSignImpl();
            string enc = Reencrypt(plugin, Pages(), "", "user1", "owner1", -1);
            // Before SetPdfPassword the encrypted file can't be read, so the page count is 0.
            Assert.Equal(0, plugin.GetPageNum(enc));
            Assert.Equal(1002, plugin.SetPdfPassword("bad", enc));
            // The user password is refused with 1003 and a wrong one with 1002. Only the owner
            // password, or an empty one for a plain file, gives 0, and after that the page count
            // works on the same plugin.
            Assert.Equal(1003, plugin.SetPdfPassword("user1", enc));
            Assert.Equal(0, plugin.SetPdfPassword("", Pages()));
            Assert.Equal(0, plugin.SetPdfPassword("owner1", enc));
            Assert.Equal(3, plugin.GetPageNum(enc));
            Assert.Equal("", plugin.GetAllSignature(enc));

            // files encrypted elsewhere: AES-128 (revision 4) and RC4 40-bit (revision 2)
            foreach (string args in new[] { "--encrypt u o 128 --use-aes=y --", "--allow-weak-crypto --encrypt u o 40 --" })
            {
                string other = Fixtures.PathOf("qpdf" + Guid.NewGuid().ToString("N") + ".pdf");
                // Object streams are generated, so the encrypted file also keeps objects inside
                // compressed streams.
                Fixtures.Run("qpdf", "--object-streams=generate " + args + " " + Pages() + " " + other);
                Assert.Equal(1003, plugin.SetPdfPassword("u", other));
                Assert.Equal(0, plugin.SetPdfPassword("o", other));
                Assert.Equal(3, plugin.GetPageNum(other));
            }
        }

        [Fact]
        public void SigningAnEncryptedFileKeepsItsPasswords()
        {
            PDFSignInterface plugin = new PDFSignImpl();
            string ownerOnly = Reencrypt(plugin, Pages(), "", "", "owner1", -1);
            // A file with only an owner password gives 1003 from SetReader, and one with a user
            // password gives 1002 until that password is passed.
            Assert.Equal(1003, plugin.SetReader(ownerOnly, ""));
            string enc = Reencrypt(plugin, Pages(), "", "user1", "owner1", -1);
            Assert.Equal(1002, new PDFSignImpl().SetReader(enc, ""));
            Assert.Equal(0, plugin.SetReader(enc, "user1"));
            string signed = Fixtures.PathOf("enc-signed.pdf");
            Assert.Equal(0, Fixtures.Seal(plugin, Fixtures.SealXml(Fixtures.CertB64(), 1, "1", 200, 600, ""), signed));
            Assert.Contains("Signature is Valid", Fixtures.Run("pdfsig", "-upw user1 " + signed));
            Fixtures.Run("qpdf", "--check --password=owner1 " + signed);
            // ISO-8859-1 maps each byte to one character, so the raw bytes can be searched as
            // text.
            string text = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(signed));
            // Neither the sid tag nor the ContactInfo value that an unencrypted seal carries may
            // appear in the file bytes.
            Assert.DoesNotContain("<sid>", text);
            Assert.DoesNotContain("/ContactInfo (PFNp", text);
            Assert.Contains("<verify>1</verify>", plugin.GetAllSignature(signed));
        }
    }
}
