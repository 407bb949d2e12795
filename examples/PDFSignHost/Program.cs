// PDFSignHost: the host's part, in place of the COM host these machines lack. It creates PDFSignImpl as
// PDFSignInterface and, for each line of standard input (a method name and its arguments, tab-separated;
// $_ stands for the previous result), calls that method and prints the result. As the host's own signer,
// "#sign<TAB>pfx<TAB>password<TAB>hashB64" prints the base64 PKCS#7 (content = the hash) made with the PFX.
using System;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using LanvaNia;

namespace PDFSignHost
{
    public class Program
    {
        public static string Sign(string pfxPath, string password, string hashB64)
        {
            using (X509Certificate2 cert = new X509Certificate2(pfxPath, password, X509KeyStorageFlags.Exportable))
            {
                // Attached CMS whose content is the decoded hash bytes, signed with the PFX key,
                // embedding only the end certificate.
                SignedCms cms = new SignedCms(new ContentInfo(Convert.FromBase64String(hashB64)), false);
                CmsSigner signer = new CmsSigner(cert);
                signer.IncludeOption = X509IncludeOption.EndCertOnly;
                cms.ComputeSignature(signer, false);
                return Convert.ToBase64String(cms.Encode());
            }
        }

        /// <summary>Runs one line against the plug-in; returns what it prints.</summary>
        public static string Call(PDFSignInterface plugin, string line, string previous)
        {
            string[] parts = line.Split('\t');
            for (int i = 1; i < parts.Length; i++)
            {
                if (parts[i] == "$_") parts[i] = previous;
            }
            // #sign is checked after $_ substitution, so its arguments may take the previous
            // result. Fewer than three arguments raise IndexOutOfRangeException, reported like any
            // other failure.
            if (parts[0] == "#sign") return Sign(parts[1], parts[2], parts[3]);
            // Overloaded names make GetMethod throw AmbiguousMatchException. Each line needs
            // exactly one argument per parameter, converted with the invariant culture.
            MethodInfo method = typeof(PDFSignInterface).GetMethod(parts[0]);
            if (method == null) throw new ArgumentException("no such method: " + parts[0]);
            ParameterInfo[] types = method.GetParameters();
            if (types.Length != parts.Length - 1) throw new ArgumentException(parts[0] + " takes " + types.Length + " arguments");
            object[] args = new object[types.Length];
            for (int i = 0; i < types.Length; i++)
            {
                args[i] = Convert.ChangeType(parts[i + 1], types[i].ParameterType, CultureInfo.InvariantCulture);
            }
            object result = method.Invoke(plugin, args);
            return Convert.ToString(result, CultureInfo.InvariantCulture);
        }

        public static int Main(string[] argv)
        {
            PDFSignInterface plugin = new PDFSignImpl();
            string previous = "";
            string line;
            int failures = 0;
            while ((line = Console.In.ReadLine()) != null)
            {
                // Blank lines print nothing and leave $_ unchanged.
                if (line.Trim().Length == 0) continue;
                try
                {
                    previous = Call(plugin, line, previous);
                    Console.WriteLine(previous);
                }
                catch (Exception e)
                {
                    failures++;
                    Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    Console.Error.WriteLine("error: " + inner.Message);
                    // An empty stdout line keeps output at one line per input line, and $_ becomes
                    // empty after a failure.
                    Console.WriteLine();
                    previous = "";
                }
            }
            // Exit code is 1 if any line failed.
            return failures == 0 ? 0 : 1;
        }
    }
}
