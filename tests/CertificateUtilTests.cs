/*
 * Checks the certificate helpers: creating a self-signed server certificate, binding it to a port,
 * unbinding it, and looking a subject up in a store. Each test instance gets its own temporary
 * binding table, named through NETSH_SSLCERT_TABLE, so a test sees only the bindings it made, and
 * the file is removed afterwards.
 */
namespace NoahWebIntegrationGUIStart.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.X509;
    using Xunit;

    /// <summary>
    /// The certificate jobs; binding runs netsh through the stand-in stubs/cmd.exe, which must be on PATH.
    /// </summary>
    public class CertificateUtilTests : IDisposable
    {
        private const string AppId = "3aaadb24-0b15-4d11-871f-9dbef14fa482";
        /// <summary>
        /// The name is a fresh GUID per instance, and xUnit makes a new instance for each test, so
        /// no two tests share a table.
        /// </summary>
        private readonly string _table = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tsv");

        public CertificateUtilTests()
        {
            Environment.SetEnvironmentVariable("NETSH_SSLCERT_TABLE", _table);
        }

        public void Dispose()
        {
            File.Delete(_table);
            Environment.SetEnvironmentVariable("NETSH_SSLCERT_TABLE", null);
        }

        private static X509Certificate2 Create()
        {
            // The loopback IP and localhost are the subject alternative names, and server
            // authentication is the only extended key usage. The first test expects them in this
            // order.
            return CertificateUtil.CreateSelfSignedCertificate("CN=NOAH-TEST",
                new[] { new GeneralName(GeneralName.IPAddress, IPAddress.Loopback.ToString()), new GeneralName(GeneralName.DnsName, "localhost") },
                new[] { KeyPurposeID.IdKPServerAuth });
        }

        [Fact]
        public void CreateSelfSignedCertificateMakesAServerCertificateForTenYears()
        {
            var certificate = Create();
            Assert.Equal("CN=NOAH-TEST", certificate.Subject);
            Assert.Equal("CN=NOAH-TEST", certificate.Issuer);
            Assert.True(certificate.HasPrivateKey);
            // Validity runs from midnight UTC of the creation day to the same date ten years on,
            // so both bounds are compared as UTC.
            Assert.Equal(DateTime.UtcNow.Date, certificate.NotBefore.ToUniversalTime());
            Assert.Equal(DateTime.UtcNow.Date.AddYears(10), certificate.NotAfter.ToUniversalTime());
            var parsed = new X509CertificateParser().ReadCertificate(certificate.RawData);
            // Each alternative name comes back as a [tag, value] list, and index 1 takes the
            // value, in the order Create gave them.
            Assert.Equal(new[] { "#7f000001", "localhost" }, parsed.GetSubjectAlternativeNames().Cast<System.Collections.IList>().Select(name => name[1].ToString()));
            Assert.Equal(new[] { KeyPurposeID.IdKPServerAuth.Id }, parsed.GetExtendedKeyUsage().Cast<object>().Select(usage => usage.ToString()));
            // Verify throws if the signature does not check against the certificate's own public
            // key, which is what shows it is self-signed.
            parsed.Verify(parsed.GetPublicKey());
            // A subject without "CN=" gets it added, and null names and usages are accepted.
            Assert.Equal("CN=NOAH-PLAIN", CertificateUtil.CreateSelfSignedCertificate("NOAH-PLAIN", null, null).Subject);
        }

        [Fact]
        public void RebindCertificateReplacesTheBindingOfThePort()
        {
            var certificate = Create();
            Assert.True(CertificateUtil.RebindCertificate(certificate, 9443, StoreName.Root, AppId));
            // Binding the same port twice still succeeds, and the table ends with a single line
            // for it, so the second call replaces the first binding.
            Assert.True(CertificateUtil.RebindCertificate(certificate, 9443, StoreName.Root, AppId));
            Assert.Equal(new[] { $"0.0.0.0:9443\t{certificate.Thumbprint}\tRoot\t{{{AppId}}}" }, File.ReadAllLines(_table));
        }

        [Fact]
        public void UnbindAndBindFailWithoutABindingOrAGuidAppId()
        {
            // A non-GUID app id makes binding fail before anything is written, so no table file
            // appears.
            Assert.False(CertificateUtil.BindCertificate(Create(), 9443, StoreName.Root, "not-a-guid"));
            Assert.False(File.Exists(_table));
            Assert.False(CertificateUtil.UnbindCertificate(9443));
        }

        [Fact]
        public void IsCertificateInstalledIsFalseForASubjectNotInTheStore()
        {
            // A random suffix keeps the subject out of any store.
            Assert.False(CertificateUtil.IsCertificateInstalled("NOAH-NOT-INSTALLED-" + Guid.NewGuid()));
        }
    }
}
