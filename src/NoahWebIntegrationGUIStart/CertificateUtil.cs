using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using log4net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace NoahWebIntegrationGUIStart
{
    /// <summary>
    /// Utility for working with an X.509 Certificate.
    /// </summary>
    public static class CertificateUtil
    {
        /// <summary>
        /// Creates a self-signed certificate for use with https.
        /// </summary>
        /// <param name="subjectName">The Common Name that will be used. Do not use any prefixes. Some say this should be the same as the hostname the site will be run from.</param>
        /// <param name="friendlyName">A string to use in the friendly name to distinguish the certificate from others.</param>
        /// <returns>A self-signed certificate.</returns>
        public static X509Certificate2 CreateSelfSignedCertificate(string subjectName, string friendlyName)
        {
            log4net.l.log.InfoFormat("CertificateUtil.CreateSelfSignedCertificate: Creating self signed certificate.");
            // The certificate is valid for IPv4 and IPv6 loopback, "localhost" and this machine's
            // name, so a browser reaching the service by any of these sees a matching name. Server
            // authentication is the only extended usage requested.
            X509Certificate2 ret = CreateSelfSignedCertificate(subjectName, new GeneralName[] { new GeneralName(GeneralName.IPAddress, IPAddress.Loopback.ToString()), new GeneralName(GeneralName.IPAddress, IPAddress.IPv6Loopback.ToString()), new GeneralName(GeneralName.DnsName, "localhost"), new GeneralName(GeneralName.DnsName, Environment.MachineName) }, new KeyPurposeID[] { KeyPurposeID.IdKPServerAuth });
            // FriendlyName is set after conversion; InstallCertificate later matches on it to
            // remove earlier copies, so it should stay distinct and stable between runs.
            ret.FriendlyName = friendlyName;

            log4net.l.log.InfoFormat("CertificateUtil.CreateSelfSignedCertificate: Created self signed certificate.");
            return ret;
        }

        /// <summary>
        /// Determines whether a certificate with the subjectName is installed.
        /// </summary>
        /// <param name="subjectName">The certificate CN.</param>
        /// <returns>True if a certificate with the subjectName is installed, and false if not.</returns>
        public static bool IsCertificateInstalled(string subjectName)
        {
            // Only the LocalMachine Root store is searched, so a certificate installed to another
            // store or to the current user is not counted.
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                // FindBySubjectName matches by substring, so a shorter name can match a longer
                // subject; passing false returns certificates even if their chain does not
                // validate.
                var certCollection = store.Certificates.Find(X509FindType.FindBySubjectName, subjectName, false);
                return certCollection.Count > 0;
            }
        }

        /// <summary>
        /// Creates a self-signed certificate, intended for use by an HTTP server.
        /// </summary>
        /// <param name="subjectName">The certificate CN. Do not use any prefixes. Some say this should be the same as the hostname the site will be run from.</param>
        /// <param name="subjectAlternativeNames">A collection of available alternate CN values so that the above value doesn't have to match where the server will be run from.</param>
        /// <param name="usages">A collection of the certificate purposes.</param>
        /// <returns>A X.509 certificate that can be used for localhost HTTPS, for Encrypting File System and for Server Authentication.</returns>
        public static X509Certificate2 CreateSelfSignedCertificate(string subjectName, GeneralName[] subjectAlternativeNames, KeyPurposeID[] usages)
        {
            // A plain common name, as documented, becomes "CN=..."; a name given in "CN=..." form is kept.
            if (!subjectName.Contains("="))
            {
                subjectName = "CN=" + subjectName;
            }
            // Issuer equals subject and the same key pair signs the certificate, which is what
            // makes it self-signed.
            string issuerName = subjectName;
            SecureRandom random = GetSecureRandom();
            // One SecureRandom instance feeds key generation, the serial number, signing and the
            // PKCS#12 export.
            AsymmetricCipherKeyPair subjectKeyPair = GenerateKeyPair(random, 2048);
            AsymmetricCipherKeyPair issuerKeyPair = subjectKeyPair;
            BigInteger serialNumber = GenerateSerialNumber(random);
            BigInteger issuerSerialNumber = serialNumber;
            Org.BouncyCastle.X509.X509Certificate bouncyCert = GenerateCertificate(random, subjectName, subjectKeyPair, serialNumber, subjectAlternativeNames, issuerName, issuerKeyPair, issuerSerialNumber, false, usages);
            return ConvertCertificate(bouncyCert, subjectKeyPair, random);
        }

        /// <summary>
        /// Creates a SecureRandom instance using the CryptoAPI service Provider.
        /// </summary>
        private static SecureRandom GetSecureRandom()
        {
            CryptoApiRandomGenerator randomGenerator = new CryptoApiRandomGenerator();
            return new SecureRandom(randomGenerator);
        }

        /// <summary>
        /// Generates an asymmetric cipher key pair (random private and public keys) for encryption & decryption.
        /// </summary>
        /// <param name="random">An existing source of secure random numbers.</param>
        /// <param name="strength">The strength or key size.</param>
        /// <returns>An asymmetric cipher key pair (random private and public keys).</returns>
        private static AsymmetricCipherKeyPair GenerateKeyPair(SecureRandom random, int strength)
        {
            KeyGenerationParameters keyGenerationParameters = new KeyGenerationParameters(random, strength);
            RsaKeyPairGenerator keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(keyGenerationParameters);
            return keyPairGenerator.GenerateKeyPair();
        }

        /// <summary>
        /// Generates a random BigInteger for use as a certificate serial number.
        /// </summary>
        /// <param name="random">An existing source of secure random numbers.</param>
        /// <returns>A random BigInteger for use as a certificate serial number.</returns>
        private static BigInteger GenerateSerialNumber(SecureRandom random)
        {
            // The serial is drawn between 1 and Int64.MaxValue, so it is always positive and fits
            // in 8 bytes.
            return BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(Int64.MaxValue), random);
        }

        /// <summary>
        /// Generates a bouncy castle version of an X.509 certificate (Org.BouncyCastle.X509.X509Certificate).
        /// </summary>
        /// <param name="random">An existing source of secure random numbers.</param>
        /// <param name="subjectName">The certificate CN (certificate common name).</param>
        /// <param name="subjectKeyPair">The asymmetric cipher key pair (private/public) for encryption/decryption.</param>
        /// <param name="subjectSerialNumber">The unique certificate serial number.</param>
        /// <param name="subjectAlternativeNames">A collection of available alternate CN values.</param>
        /// <param name="issuerName">The issuer name (Same as the subjectName if this is explicitly a self-signed certificate).</param>
        /// <param name="issuerKeyPair">The issuer's asymmetric cipher key pair (private/public) for verification.</param>
        /// <param name="issuerSerialNumber">The issuer's unique certificate serial number.</param>
        /// <param name="isCertificateAuthority">Whether the certificate is supposed to work as a Certificate Authority that can sign other certificates.</param>
        /// <param name="usages">A collection of the certificate purposes.</param>
        /// <returns>A bouncy castle version of a X.509 certificate (Org.BouncyCastle.X509.X509Certificate).</returns>
        private static Org.BouncyCastle.X509.X509Certificate GenerateCertificate(SecureRandom random, string subjectName, AsymmetricCipherKeyPair subjectKeyPair, BigInteger subjectSerialNumber, GeneralName[] subjectAlternativeNames, string issuerName, AsymmetricCipherKeyPair issuerKeyPair, BigInteger issuerSerialNumber, bool isCertificateAuthority, KeyPurposeID[] usages)
        {
            // Generate the certificate
            X509V3CertificateGenerator certificateGenerator = new X509V3CertificateGenerator();
            certificateGenerator.SetSerialNumber(subjectSerialNumber);

            // Setup the issuer name
            X509Name issuerDN = new X509Name(issuerName);

            // X509Name parses its string as a distinguished name, which CreateSelfSignedCertificate
            // has put in "CN=..." form.
            certificateGenerator.SetIssuerDN(issuerDN);

            // Setup the subject name
            X509Name subjectDN = new X509Name(subjectName);
            certificateGenerator.SetSubjectDN(subjectDN);

            // Setup the validity period
            DateTime notBefore = DateTime.UtcNow.Date;
            // notBefore is truncated to midnight UTC of today, so the certificate is already valid
            // when created; for example, a certificate created on any day of a year expires at
            // midnight UTC on the same day ten years later.
            DateTime notAfter = notBefore.AddYears(10);
            certificateGenerator.SetNotBefore(notBefore);
            certificateGenerator.SetNotAfter(notAfter);

            // Setup the subject's public key
            certificateGenerator.SetPublicKey(subjectKeyPair.Public);

            // Setup the issuer's authority key identifier (so we know the certificate originated from the issuer)
            AddAuthorityKeyIdentifier(certificateGenerator, issuerDN, issuerKeyPair, issuerSerialNumber);

            AddSubjectKeyIdentifier(certificateGenerator, subjectKeyPair);
            AddBasicConstraints(certificateGenerator, isCertificateAuthority);
            // Null or empty arrays skip the extension entirely rather than writing an empty one.
            if (usages != null && usages.Any())
            {
                AddExtendedKeyUsage(certificateGenerator, usages);
            }
            if (subjectAlternativeNames != null && subjectAlternativeNames.Any())
            {
                AddSubjectAlternativeNames(certificateGenerator, subjectAlternativeNames);
            }
            // The issuer's private key signs; here it is the subject's own key, and SHA-256 with
            // RSA matches the 2048-bit RSA pair.
            ISignatureFactory signatureFactory = new Asn1SignatureFactory("SHA256WithRSA", issuerKeyPair.Private, random);
            return certificateGenerator.Generate(signatureFactory);
        }

        /// <summary>
        /// Adds an authority key identifier to a certificate (so we know the certificate originated from the issuer).
        /// </summary>
        /// <param name="certificateGenerator">A certificate in the process of being generated.</param>
        /// <param name="issuerDN">The issuer name.</param>
        /// <param name="issuerKeyPair">The issuer's asymmetric cipher key pair (private/public) for verification.</param>
        /// <param name="issuerSerialNumber">The issuer's unique certificate serial number.</param>
        private static void AddAuthorityKeyIdentifier(X509V3CertificateGenerator certificateGenerator, X509Name issuerDN, AsymmetricCipherKeyPair issuerKeyPair, BigInteger issuerSerialNumber)
        {
            // The identifier carries the issuer key, name and serial; for a self-signed
            // certificate all three describe the certificate itself.
            AuthorityKeyIdentifier authorityKeyIdentifier = new AuthorityKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(issuerKeyPair.Public), new GeneralNames(new GeneralName(issuerDN)), issuerSerialNumber);
            certificateGenerator.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false, authorityKeyIdentifier);
        }

        /// <summary>
        /// Adds a subject key identifier to a certificate (so we know who the certificate is originally for).
        /// </summary>
        /// <param name="certificateGenerator">A certificate in the process of being generated.</param>
        /// <param name="subjectKeyPair">The asymmetric cipher key pair (private/public) for encryption/decryption.</param>
        private static void AddSubjectKeyIdentifier(X509V3CertificateGenerator certificateGenerator, AsymmetricCipherKeyPair subjectKeyPair)
        {
            SubjectKeyIdentifier subjectKeyIdentifier = new SubjectKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(subjectKeyPair.Public));
            certificateGenerator.AddExtension(X509Extensions.SubjectKeyIdentifier.Id, false, subjectKeyIdentifier);
        }

        /// <summary>
        /// Adds a basic constraint to a certificate (to signify whether it is acting as a certificate authority).
        /// </summary>
        /// <param name="certificateGenerator">A certificate in the process of being generated.</param>
        /// <param name="isCertificateAuthority">Whether the certificate is supposed to work as a Certificate Authority that can sign other certificates.</param>
        private static void AddBasicConstraints(X509V3CertificateGenerator certificateGenerator, bool isCertificateAuthority)
        {
            // Basic constraints is marked critical, so clients that do not understand it must
            // reject the certificate.
            certificateGenerator.AddExtension(X509Extensions.BasicConstraints.Id, true, new BasicConstraints(isCertificateAuthority));
        }

        /// <summary>
        /// Adds a collection of purposes to a certificate (explains how/what the certificate can be used for).
        /// </summary>
        /// <param name="certificateGenerator">A certificate in the process of being generated.</param>
        /// <param name="usages">A collection of the certificate purposes.</param>
        private static void AddExtendedKeyUsage(X509V3CertificateGenerator certificateGenerator, KeyPurposeID[] usages)
        {
            certificateGenerator.AddExtension(X509Extensions.ExtendedKeyUsage.Id, false, new ExtendedKeyUsage(usages));
        }

        /// <summary>
        /// Adds subject alternative names to a certificate (so there's no certificate mismatch if the certificate is used to verify an item running from another common name).
        /// </summary>
        /// <param name="certificateGenerator">A certificate in the process of being generated.</param>
        /// <param name="subjectAlternativeNames">A collection of available alternate CN values.</param>
        private static void AddSubjectAlternativeNames(X509V3CertificateGenerator certificateGenerator, IEnumerable<GeneralName> subjectAlternativeNames)
        {
            // The names are wrapped in a DER sequence, which is the encoding the subject
            // alternative name extension expects.
            DerSequence subjectAlternativeNamesExtension = new DerSequence(subjectAlternativeNames.ToArray());
            certificateGenerator.AddExtension(X509Extensions.SubjectAlternativeName.Id, false, subjectAlternativeNamesExtension);
        }

        /// <summary>
        /// Converts a bouncy castle cert to its native X509Certificate2 format.
        /// </summary>
        /// <param name="certificate">A bouncy castle version of a X.509 certificate.</param>
        /// <param name="subjectKeyPair">The asymmetric cipher key pair (private/public) for encryption/decryption.</param>
        /// <param name="random">An existing source of secure random numbers.</param>
        private static X509Certificate2 ConvertCertificate(Org.BouncyCastle.X509.X509Certificate certificate, AsymmetricCipherKeyPair subjectKeyPair, SecureRandom random)
        {
            Pkcs12Store store = new Pkcs12Store();
            string friendlyName = certificate.SubjectDN.ToString();
            X509CertificateEntry certificateEntry = new X509CertificateEntry(certificate);
            store.SetCertificateEntry(friendlyName, certificateEntry);
            // The key entry carries the certificate as its chain so that the imported
            // X509Certificate2 has a private key attached.
            store.SetKeyEntry(friendlyName, new AsymmetricKeyEntry(subjectKeyPair.Private), new X509CertificateEntry[] { certificateEntry });
            // The password only protects the in-memory PKCS#12 bytes between export and import and
            // must match on both calls.
            const string password = "password";
            var stream = new System.IO.MemoryStream();
            store.Save(stream, password.ToCharArray(), random);
            // PersistKeySet keeps the private key after this object is released, which the later
            // store install and HTTP binding need; Exportable allows the key to be exported again.
            return new X509Certificate2(stream.ToArray(), password, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Installs a self-signed certificate into the given local machine store.
        /// </summary>
        public static bool InstallCertificate(X509Certificate2 certificate, StoreName storeName)
        {
            log4net.l.log.InfoFormat("CertificateUtil.InstallCertificate: Installing self signed certificate.");
            // A certificate without a private key cannot serve HTTPS, so installation is refused.
            if (!certificate.HasPrivateKey)
            {
                log4net.l.log.ErrorFormat("CertificateUtil.InstallCertificate: The specified certificate does not have the required private key");
                return false;
            }

            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // Every certificate in the store with the same friendly name is removed before adding,
            // so repeated runs leave a single copy.
            var certificatesEnum = store.Certificates.GetEnumerator();
            while (certificatesEnum.MoveNext())
            {
                var cert = certificatesEnum.Current;
                if (cert.FriendlyName == certificate.FriendlyName)
                {
                    // remove all that have already been added
                    store.Remove(cert);
                }
            }
            try
            {
                store.Add(certificate);
                log4net.l.log.InfoFormat("CertificateUtil.InstallCertificate: Successfully installed the certificate to the local machine store.");
            }
            catch (Exception ex)
            {
                log4net.l.log.ErrorFormat("CertificateUtil.InstallCertificate: Encountered an error during certificate installation: {0}", ex);
                return false;
            }
            finally
            {
                // The store is closed whether the add succeeded or threw.
                store.Close();
            }
            return true;
        }

        /// <summary>
        /// Binds the certificate to the desired port for HTTPS use.
        /// </summary>
        /// <param name="certificate">The SSL certificate to bind.</param>
        /// <param name="port">The port to bind to.</param>
        /// <param name="storeName">The store where the SSL certificate is located. This is typically the Personal store (StoreName.My).</param>
        /// <returns>True upon success and false on failure.</returns>
        public static bool RebindCertificate(X509Certificate2 certificate, int port, StoreName storeName, string appid)
        {
            log4net.l.log.InfoFormat($"CertificateUtil.RebindCertificate: Binding certificate to localhost:{port}.");
            // The result of unbinding is ignored because it fails when nothing is bound yet, which
            // is the normal case on first run.
            UnbindCertificate(port);
            var result = BindCertificate(certificate, port, storeName, appid);
            log4net.l.log.InfoFormat($"CertificateUtil.RebindCertificate: Bound certificate to localhost:{port}.");

            return result;
        }

        /// <summary>
        /// Unbinds the certificate at the port. This typically needs to be called before binding a new SSL certificate (even after the webservice host is already closed).
        /// </summary>
        /// <param name="port">The port that the certificate is bound to. This will almost always be port 443 for HTTPS.</param>
        /// <returns>True upon success and false on failure.</returns>
        public static bool UnbindCertificate(int port)
        {
            return RunNetShCommand($"http delete sslcert ipport=0.0.0.0:{port}") == 0;
        }

        /// <summary>
        /// Binds a specific SSL certificate to the desired port. Before this is called, any previously bound certificates must be unbound.
        /// </summary>
        /// <param name="certificate">The SSL certificate to bind.</param>
        /// <param name="port">The port to bind to.</param>
        /// <param name="storeName">The store where the SSL certificate is located. This is typically the Personal store (StoreName.My).</param>
        /// <returns>True upon success and false on failure.</returns>
        public static bool BindCertificate(X509Certificate2 certificate, int port, StoreName storeName, string appid)
        {
            Guid appGuid;
            // A non-GUID appid returns false before netsh runs, since netsh requires the
            // application ID in GUID form.
            if (!Guid.TryParse(appid, out appGuid))
            {
                return false;
            }
            // The triple braces in the interpolated string produce literal braces, so the appid is
            // passed as "{guid}".
            return RunNetShCommand($"http add sslcert ipport=0.0.0.0:{port} certstorename={storeName} certhash={certificate.Thumbprint} appid={{{appGuid}}}") == 0;
        }

        /// <summary>
        /// Executes the netsh command with the provided argument.
        /// </summary>
        /// <param name="argument">The netsh argument to execute.</param>
        /// <returns>The exit code from the process.</returns>
        private static int RunNetShCommand(string argument)
        {
            // netsh runs through cmd.exe with a hidden window; changing binding usually needs
            // administrative rights, which this method does not request.
            var process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "cmd.exe",
                    Arguments = "/c netsh " + argument,
                }
            };

            process.Start();
            // Waiting ensures the exit code is available and that unbind completes before the
            // following bind.
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
