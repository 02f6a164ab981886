/*
 * Integration tests that run the built program as a separate dotnet process to sign files or check
 * certificates, then check the resulting signatures in-process with Program.VerifyFile.
 * CertFixture is created once and shared by every test in ProgramTests through IClassFixture. It
 * makes a temp directory and a CA added to the CurrentUser Root store. It also writes PFX files
 * and serves a CRL over HTTP on a loopback port. Dispose stops the listener, removes the CA and
 * deletes the directory. Tests compare exit codes modulo 256.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

namespace SyviNix.Tests
{
    // A test CA trusted through the CurrentUser "Root" store, leaves signed by it and a CRL
    // served on loopback, since VerifyFile checks revocation.
    public class CertFixture : IDisposable
    {
        public const string Pass = "heslo";
        public readonly string Dir = Directory.CreateTempSubdirectory("syvinix").FullName;
        readonly X509Certificate2 ca;
        /// <summary>
        /// Paths of four PFX files: a leaf signed by the CA, a leaf listed on the CRL, a
        /// self-signed certificate, and the leaf certificate without its private key.
        /// </summary>
        public readonly string LeafPfx, RevokedPfx, SelfPfx, NoKeyPfx;
        readonly HttpListener listener = new HttpListener();

        public CertFixture()
        {
            // Port 0 makes the OS pick a free port, read back before the probe is stopped. The CRL
            // URL must be known before the leaves are made, because it is embedded in them.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string crlUrl = "http://127.0.0.1:" + port + "/ca.crl";

            // The GUID gives each fixture's CA a distinct subject name.
            CertificateRequest caReq = new CertificateRequest("CN=SyviNix Test CA " + Guid.NewGuid(), RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a CA with no path length limit; the extension is critical.
            caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
            // Validity starts one day back and runs 30 days ahead, so the CA is already valid when
            // the leaves are issued.
            ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            using (X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                root.Open(OpenFlags.ReadWrite);
                // Only a certificate reloaded from RawData goes into Root, so the store copy holds
                // no private key.
                root.Add(X509CertificateLoader.LoadCertificate(ca.RawData));
            }

            X509Certificate2 leaf = MakeLeaf("CN=SyviNix Signer", crlUrl);
            X509Certificate2 revoked = MakeLeaf("CN=SyviNix Revoked", crlUrl);
            CertificateRequest selfReq = new CertificateRequest("CN=SyviNix Self", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            LeafPfx = Save("leaf.pfx", leaf.Export(X509ContentType.Pfx, Pass));
            RevokedPfx = Save("revoked.pfx", revoked.Export(X509ContentType.Pfx, Pass));
            SelfPfx = Save("self.pfx", selfReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)).Export(X509ContentType.Pfx, Pass));
            // Reloading the leaf from RawData drops its key, so this PFX holds the certificate
            // alone; ErrorCodes expects 20004 for it.
            NoKeyPfx = Save("nokey.pfx", X509CertificateLoader.LoadCertificate(leaf.RawData).Export(X509ContentType.Pfx, Pass));

            CertificateRevocationListBuilder crl = new CertificateRevocationListBuilder();
            // Only the revoked leaf is listed, so the ordinary leaf passes the revocation check.
            crl.AddEntry(revoked);
            // CRL number 1, valid for one day, signed with the CA's key.
            byte[] crlData = crl.Build(ca, 1, DateTimeOffset.UtcNow.AddDays(1), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Every request, whatever its path, gets the same CRL bytes until the listener stops.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx = await listener.GetContextAsync();
                    ctx.Response.OutputStream.Write(crlData);
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>
        /// Each leaf gets its own 2048-bit RSA key and a CRL distribution point naming the loopback
        /// URL. CopyWithPrivateKey attaches the key so the PFX export includes it.
        /// </summary>
        X509Certificate2 MakeLeaf(string subject, string crlUrl)
        {
            RSA key = RSA.Create(2048);
            CertificateRequest req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            req.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { crlUrl }));
            byte[] serial = RandomNumberGenerator.GetBytes(8);
            // Clearing the top bit keeps the serial positive as a DER integer, e.g. a first byte
            // of 0xC3 becomes 0x43.
            serial[0] &= 0x7f;
            return req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10), serial).CopyWithPrivateKey(key);
        }

        public string Save(string name, byte[] data)
        {
            // Returns the full path; an existing file of that name is overwritten.
            string path = Path.Combine(Dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        // Starts the built program as a user does; Linux keeps the low 8 bits of the exit code.
        public int Run(params string[] args)
        {
            // Standard output is redirected and read to the end before WaitForExit, so the child
            // cannot block on a full pipe.
            ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // Runs the assembly that contains Program through the dotnet host, followed by the
            // given arguments.
            psi.ArgumentList.Add(typeof(Program).Assembly.Location);
            foreach (string arg in args)
                psi.ArgumentList.Add(arg);
            using Process p = Process.Start(psi);
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }

        public void Dispose()
        {
            listener.Stop();
            using (X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                root.Open(OpenFlags.ReadWrite);
                root.Remove(ca);
            }
            Directory.Delete(Dir, true);
        }
    }

    public class ProgramTests : IClassFixture<CertFixture>
    {
        readonly CertFixture f;

        public ProgramTests(CertFixture fixture)
        {
            f = fixture;
        }

        string Input(string name)
        {
            // Content is UTF-8 text with a non-ASCII letter plus the name, so each input file
            // differs.
            return f.Save(name, System.Text.Encoding.UTF8.GetBytes("Tržba " + name));
        }

        [Fact]
        public void SignsWithPfxFile()
        {
            // The input path contains '=', and exit code 0 is still expected for "filein="
            // followed by that path.
            string filein = Input("a=1.txt"), fileout = filein + ".p7s";
            Assert.Equal(0, f.Run("certfile=" + f.LeafPfx, "certpass=" + CertFixture.Pass, "filein=" + filein, "fileout=" + fileout));
            Assert.True(Program.VerifyFile(filein, fileout));
            // One extra character must make verification fail, so the signature is bound to the
            // file's content.
            File.AppendAllText(filein, "!");
            Assert.False(Program.VerifyFile(filein, fileout));
        }

        [Fact]
        public void SignsWithThumbprintFromMyStore()
        {
            // The leaf goes into the CurrentUser My store so "certtp=" can find it by thumbprint;
            // finally removes it even when an assertion fails.
            X509Certificate2 cert = X509CertificateLoader.LoadPkcs12FromFile(f.LeafPfx, CertFixture.Pass, X509KeyStorageFlags.Exportable);
            using X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            my.Open(OpenFlags.ReadWrite);
            my.Add(cert);
            try
            {
                string filein = Input("b.txt"), fileout = filein + ".p7s";
                Assert.Equal(0, f.Run("certtp=" + cert.Thumbprint, "filein=" + filein, "fileout=" + fileout));
                Assert.True(Program.VerifyFile(filein, fileout));
            }
            finally
            {
                my.Remove(cert);
            }
        }

        [Fact]
        public void CertVerifyChecksChain()
        {
            Assert.Equal(0, f.Run("certfile=" + f.LeafPfx, "certpass=" + CertFixture.Pass, "certverify"));
            // The self-signed certificate chains to no trusted root; 20002 % 256 is 34, the exit
            // code seen on Linux.
            Assert.Equal(20002 % 256, f.Run("certfile=" + f.SelfPfx, "certpass=" + CertFixture.Pass, "certverify"));
        }

        [Fact]
        public void VerifyFileRejectsRevokedSigner()
        {
            string filein = Input("c.txt"), fileout = filein + ".p7s";
            // Signing with the revoked certificate still exits 0; only VerifyFile, which consults
            // the CRL, rejects it.
            Assert.Equal(0, f.Run("certfile=" + f.RevokedPfx, "certpass=" + CertFixture.Pass, "filein=" + filein, "fileout=" + fileout));
            Assert.False(Program.VerifyFile(filein, fileout));
        }

        [Fact]
        public void ErrorCodes()
        {
            string filein = Input("d.txt"), fileout = filein + ".p7s";
            string certfile = "certfile=" + f.LeafPfx, certpass = "certpass=" + CertFixture.Pass;
            Assert.Equal(20000 % 256, f.Run(certfile, "filein=" + filein, "fileout=" + fileout));
            Assert.Equal(20000 % 256, f.Run(certfile, certpass, "filein=" + filein));
            // A wrong password and a thumbprint of forty zeros found in no store both give 20001.
            Assert.Equal(20001 % 256, f.Run(certfile, "certpass=spatne", "filein=" + filein, "fileout=" + fileout));
            Assert.Equal(20001 % 256, f.Run("certtp=" + new string('0', 40), "filein=" + filein, "fileout=" + fileout));
            // A missing input file gives 20003.
            Assert.Equal(20003 % 256, f.Run(certfile, certpass, "filein=" + Path.Combine(f.Dir, "chybi.txt"), "fileout=" + fileout));
            // A certificate without a private key, and an output path in a missing directory, both
            // give 20004.
            Assert.Equal(20004 % 256, f.Run("certfile=" + f.NoKeyPfx, certpass, "filein=" + filein, "fileout=" + fileout));
            Assert.Equal(20004 % 256, f.Run(certfile, certpass, "filein=" + filein, "fileout=" + Path.Combine(f.Dir, "chybi", "out.p7s")));
        }
    }
}
