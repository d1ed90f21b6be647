/*
 * Hosts the NoahWSIGUIStart service, either as a Windows service or from another process through
 * Open and Close. Starting builds a NoahWebServiceHost on the given base URIs, configured from the
 * given file, and stopping closes that host.
 */
namespace Privevex.Noah.NoahWebIntegrationGUIStart
{
    using log4net;
    using static log4net.l;
    using global::NoahWebIntegrationGUIStart;
    using System;
    using System.Linq;
    using System.ServiceModel.Configuration;
    using System.ServiceModel.Web;
    using System.ServiceProcess;

    /// <summary>
    /// Manages Privevex.Noah.NoahWSIGUIStartService
    /// </summary>
    public class NoahWSIGUIStartHost : ServiceBase
    {
        private WebServiceHost _serviceHost;
        private readonly Uri[] _uris;
        private readonly string _configFilePath;

        public NoahWSIGUIStartHost(Uri[] uris, string configFilePath)
        {
            _uris = uris;
            _configFilePath = configFilePath;
        }

        /// <summary>
        /// Starts Privevex.Noah.NoahWSIGUIStartService
        /// </summary>
        public void Open()
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Privevex.Noah.NoahWebIntegrationGUIStart::Open: Enter ");
            }
            // Passes null arguments, which OnStart does not read.
            OnStart(null);
        }

        /// <summary>
        /// Attempts to start the service
        /// </summary>
        /// <param name="args">The optional arguments.</param>
        protected override void OnStart(string[] args)
        {
            try
            {
                log.DebugFormat("NoahWSIGUIStartHost.OnStart: ");

                log.DebugFormat("NoahWSIGUIStartHostt::OnStart: Using config file: {0}", _configFilePath);

                // With no URIs, no host is created and _serviceHost stays null.
                if (_uris.Any())
                {
                    // Set before the host is constructed, because the base constructor reads its
                    // configuration from this static path through ApplyConfiguration.
                    NoahWebServiceHost.ConfigFilePath = _configFilePath;

                    _serviceHost = new NoahWebServiceHost(typeof(NoahWSIGUIStart), _uris);
                    _serviceHost.Open();
                }
            }
            catch (Exception ex)
            {
                // Start failures go to the Windows event log and to log4net and are not rethrown,
                // so the caller is not told that the service did not start.
                WindowsEventLog.WriteEventToWindowsLog("NoahWebIntegrationGUIStart", "OnStart Exception: " + ex);
                log.ErrorFormat("Privevex.Noah.NoahWebIntegrationGUIStart::OnStart Exception: {0}", ex);
            }
        }

        /// <summary>
        /// Attempts to stop the service
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                // If OnStart created no host, the resulting exception is caught and logged here.
                _serviceHost.Close();
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Privevex.Noah.NoahWebIntegrationGUIStart::OnStop Exception: {0}", ex);
            }
        }

        /// <summary>
        /// Stops Privevex.Noah.NoahWSIGUIStartService
        /// </summary>
        public void Close()
        {
            OnStop();
        }
    }

}
