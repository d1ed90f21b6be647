namespace NoahWebIntegrationGUIStart
{
    using System;
    using Privevex.Noah.NoahWebIntegrationGUIStart;
    using System.Security.Cryptography.X509Certificates;
    using static log4net.l;

    internal static class NoahWSIGUICertificate
    {
        /// <summary>
        /// Default certificate name.
        /// </summary>
        private const string _subjectName = "CN=NOAH-SS";
        /// <summary>
        /// Default certificate friendly name.
        /// </summary>
        private const string _friendlyName = "NOAH WSI GUI";

        private const string _appId = "3aaadb24-0b15-4d11-871f-9dbef14fa482";

        /// <summary>
        /// Installs the self signed certificate and binds it to the https endpoint
        /// </summary>
        /// <param name="port">The https endpoint port</param>
        public static void InstallSelfSignedCertificate(int port)
        {
            // The lookup takes the subject without its "CN=" prefix; Substring(3) drops those
            // three characters, so "CN=NOAH-SS" is checked as "NOAH-SS". A certificate that is
            // already installed skips both creation and binding.
            if (CertificateUtil.IsCertificateInstalled(_subjectName.Substring(3)))
            {
                log.Info("NoahWSIGUICertificate.InstallSelfSignedCertificate: Certificate is already installed.");
                return;
            }
            var certificate = CertificateUtil.CreateSelfSignedCertificate(_subjectName, _friendlyName);

            // Installing and binding both use the Root store. Either failure throws, and the
            // caller's catch then skips starting the web service.
            if (!CertificateUtil.InstallCertificate(certificate, StoreName.Root)) throw new InvalidOperationException("Failed to install certificate.");

            if (!CertificateUtil.RebindCertificate(certificate, port, StoreName.Root, _appId)) throw new InvalidOperationException("Failed to bind certificate.");
        }
    }
}
