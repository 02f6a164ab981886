/*
 * Signs one input file with a detached CMS (PKCS#7) signature, using a certificate from the
 * current user's personal store or from a password-protected certificate file. Main reads
 * key=value arguments, loads the certificate, builds its chain and then signs, or only builds the
 * chain in certverify mode. Each failure stage ends with its own exit code.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography;
using System.IO;

namespace SyviNix
{
    class Program
    {
        public static X509Certificate2 GetCertFile(string file, string pass)
        {
            // Any load failure, such as a wrong password or a missing file, gives null; Main turns
            // that into exit code 20001.
            try {
                return new X509Certificate2(file, pass);
            } catch{ 
                return null;
            }
        }

        public static X509Certificate2 GetCertTp(string tp)
        {
            try {
                using X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection col = store.Certificates;
                // The true argument keeps only certificates that pass validity checks. With no
                // match, FirstOrDefault gives null and the constructor throws, so the catch
                // returns null.
                X509Certificate2Collection col2 = col.Find(X509FindType.FindByThumbprint, tp, true);
                X509Certificate cert = col2.FirstOrDefault();
                return new X509Certificate2(cert);
            } catch{ 
                return null;
            }
        }

        public static byte[] Sign(byte[] data, X509Certificate2 cert)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (cert == null)
                throw new ArgumentNullException("certificate");
            var content = new ContentInfo(data);
            // The true argument makes the signature detached: the output holds no copy of the
            // data, so a verifier needs the original file as well.
            var signedCms = new SignedCms(content, true);
            // The signer is identified by issuer and serial number, and with EndCertOnly only the
            // signing certificate is embedded, not its chain.
            CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert);

            signer.DigestAlgorithm = new Oid("SHA256");
            signer.IncludeOption = X509IncludeOption.EndCertOnly;

            // With silent set to false, the key provider may show a prompt, for example for a PIN.
            signedCms.ComputeSignature(signer, false);
            return signedCms.Encode();
        }

        public static bool VerifyFile(string filein, string fileout)
        {
            byte[] datain = File.ReadAllBytes(filein);
            byte[] dataout = File.ReadAllBytes(fileout);
            // The detached signature is verified against the original bytes, so both files must be
            // given. Decode is outside the try, so its exceptions reach the caller.
            ContentInfo content = new ContentInfo(datain);
            SignedCms signedCms = new SignedCms(content, true);
            signedCms.Decode(dataout);
            try {
                // With false, the signer certificates are validated as well as the signature. Only
                // a CryptographicException is mapped to false.
                signedCms.CheckSignature(false);
                return true;
            } catch (CryptographicException) {
                return false;
            }
        }

        public static bool VerifyCert(X509Certificate2 cert)
        {
            X509Chain xchain = new X509Chain();
            // Revocation is not checked, so chain building needs no revocation lookups.
            xchain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return xchain.Build(cert);
        }

        static void Main(string[] args)
        {
            Console.WriteLine("Neukončujete tento program (bude ukončen automaticky).");
            Console.WriteLine("Probíhá podepisování souboru.");

            string certtp = null, certfile = null, certpass = null, filein = null, fileout = null;
            bool certverify = false;

            if (args.Length > 0)
            {
                foreach (string arg in args)
                {
                    // Each argument is split at its first '=', so "certpass=a=b" gives the
                    // password "a=b". Keys match as substrings, and a later duplicate overwrites
                    // an earlier value.
                    string[] arr = arg.Split('=', 2);
                    if (arr[0].IndexOf("certtp") > -1)
                    {
                        certtp = arr[1].Trim();
                        continue;
                    }
                    if (arr[0].IndexOf("certfile") > -1)
                    {
                        certfile = arr[1].Trim();
                        continue;
                    }
                    if (arr[0].IndexOf("certpass") > -1)
                    {
                        certpass = arr[1].Trim();
                        continue;
                    }
                    if (arr[0].IndexOf("filein") > -1)
                    {
                        filein = arr[1].Trim();
                        continue;
                    }
                    if (arr[0].IndexOf("fileout") > -1)
                    {
                        fileout = arr[1].Trim();
                        continue;
                    }
                    if (arr[0].IndexOf("certverify") > -1)
                    {
                        certverify = true;
                        continue;
                    }
                }
            }
            // A thumbprint, or both a file and a password, must be given. Unless certverify is
            // set, filein and fileout are also required.
            if (((certtp == null && (certfile == null || certpass == null)) || ((certverify == false) && (filein == null || fileout == null))))
            {
                Environment.ExitCode = 20000;
                return;
            }
            X509Certificate2 cert = null;
            // A thumbprint wins when both certificate sources are given.
            if (certtp != null)
            {
                cert = GetCertTp(certtp);
            } else if (certtp == null && certfile != null && certpass != null)
            {
                cert = GetCertFile(certfile, certpass);
            }
            if (cert == null)
            {
                Environment.ExitCode = 20001;
                return;
            }

            // In certverify mode the run ends after the chain check, and no file is read or
            // written.
            if (certverify)
            {
                if (VerifyCert(cert))
                {
                    Environment.ExitCode = 00;
                    return;
                } else
                {
                    Environment.ExitCode = 20002;
                    return;
                }
            }
            if (!VerifyCert(cert))
            {
                Environment.ExitCode = 20002;
                return;
            }
            byte[] filedata = null;
            if (File.Exists(filein))
            {
                filedata = File.ReadAllBytes(filein);
            } else
            {
                Environment.ExitCode = 20003;
                return;
            }
            // Exceptions from signing and from writing the output both become exit code 20004.
            try{
                byte[] PKCS7 = Sign(filedata, cert);
                File.WriteAllBytes(fileout, PKCS7);
            } catch
            {
                Environment.ExitCode = 20004;
                return;
            }

            Environment.ExitCode = 0;
        }
    }
}
