/*
 * Tests AddTimestamp against a local time-stamp server run under mono, and against an HTTP
 * listener that refuses. A host signature is timestamped, and each signer of the result must carry
 * a token that validates against the server's certificate and imprints the SHA-1 of the signature
 * value. Empty input, an unused port and a 403 reply each give an empty string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LanvaNia;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Xunit;

namespace PDFSign.Tests
{
    public class TimestampTests
    {
        private static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read and then released for the
            // caller to use.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string HostSignature()
        {
            X509Certificate cert;
            // Signs 20 zero bytes, the length of a SHA-1 hash, with the host key.
            return PDFSignHost.Program.Sign(Fixtures.Pfx(out cert), "secret", Convert.ToBase64String(new byte[20]));
        }

        [Fact]
        public void AddTimestampCarriesATokenOnTheSignatureValue()
        {
            int port = FreePort();
            string server = Path.Combine(Path.GetDirectoryName(typeof(TimestampTests).Assembly.Location), "TSAServer.exe");
            ProcessStartInfo info = new ProcessStartInfo("mono", server + " " + port);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process tsa = Process.Start(info))
            {
                try
                {
                    // The server's first output line is its certificate in Base64, read before any
                    // request so the server is known to be up.
                    X509Certificate tsaCert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(tsa.StandardOutput.ReadLine()));
                    PDFSignInterface plugin = new PDFSignImpl();
                    string p7 = HostSignature();
                    string stamped = plugin.AddTimestamp(p7, "http://127.0.0.1:" + port + "/");
                    CmsSignedData cms = new CmsSignedData(Convert.FromBase64String(stamped));
                    foreach (SignerInformation signer in cms.GetSignerInfos().GetSigners())
                    {
                        // This OID is the time-stamp token attribute among the signer's unsigned
                        // attributes.
                        Org.BouncyCastle.Asn1.Cms.Attribute attr = signer.UnsignedAttributes[new DerObjectIdentifier("1.2.840.113549.1.9.16.2.14")];
                        TimeStampToken token = new TimeStampToken(new CmsSignedData(attr.AttrValues[0].GetEncoded()));
                        token.Validate(tsaCert);
                        // The token's imprint must be the SHA-1 of this signer's signature value.
                        Assert.Equal(DigestUtilities.CalculateDigest("SHA-1", signer.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
                    }
                    Assert.Equal("", plugin.AddTimestamp("", "http://127.0.0.1:" + port + "/"));
                    // A port with no server behind it also gives an empty result.
                    Assert.Equal("", plugin.AddTimestamp(p7, "http://127.0.0.1:" + FreePort() + "/"));
                }
                finally
                {
                    // The server is killed in finally so that a failed assertion doesn't leave it
                    // running.
                    tsa.Kill();
                }
            }
        }

        [Fact]
        public void AServerThatRefusesGivesNothing()
        {
            int port = FreePort();
            HttpListener refuser = new HttpListener();
            refuser.Prefixes.Add("http://127.0.0.1:" + port + "/");
            refuser.Start();
            // Answers a single request with 403 and closes the response.
            Thread answer = new Thread(() =>
            {
                HttpListenerContext context = refuser.GetContext();
                context.Response.StatusCode = 403;
                context.Response.Close();
            });
            answer.Start();
            Assert.Equal("", new PDFSignImpl().AddTimestamp(HostSignature(), "http://127.0.0.1:" + port + "/"));
            // Waits at most 10 seconds, so a request that never arrives can't hang the test.
            answer.Join(10000);
            refuser.Stop();
        }
    }
}
