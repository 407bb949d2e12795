// stubs/TSAServer: a small RFC 3161 timestamp server standing in for the real one (which this project cannot
// have). At start it makes a TSA key and certificate of its own (critical extended key usage timeStamping),
// prints the certificate (base64) on its first line, and answers HTTP POSTs of application/timestamp-query on
// 127.0.0.1 at the port given on its command line with BouncyCastle's TSP response generator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace TSAServer
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: TSAServer PORT");
                return 2;
            }
            RsaKeyPairGenerator keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keys = keyGen.GenerateKeyPair();
            X509V3CertificateGenerator certGen = new X509V3CertificateGenerator();
            X509Name name = new X509Name("CN=Local Timestamp Authority");
            certGen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            certGen.SetIssuerDN(name);
            certGen.SetSubjectDN(name);
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certGen.SetPublicKey(keys.Public);
            certGen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            X509Certificate cert = certGen.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));

            TimeStampTokenGenerator tokenGen = new TimeStampTokenGenerator(keys.Private, cert, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
            tokenGen.SetCertificates(CollectionUtilities.CreateStore(new List<X509Certificate> { cert }));
            TimeStampResponseGenerator responseGen = new TimeStampResponseGenerator(tokenGen, TspAlgorithms.Allowed);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine(Convert.ToBase64String(cert.GetEncoded()));
            Console.Out.Flush();
            long serial = 1;
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    if (context.Request.HttpMethod != "POST" || context.Request.ContentType != "application/timestamp-query")
                    {
                        context.Response.StatusCode = 400;
                        continue;
                    }
                    MemoryStream body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    TimeStampRequest request = new TimeStampRequest(body.ToArray());
                    byte[] reply = responseGen.Generate(request, BigInteger.ValueOf(serial++), DateTime.UtcNow).GetEncoded();
                    context.Response.ContentType = "application/timestamp-reply";
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    context.Response.StatusCode = 400;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }
    }
}
