/*
 * Runs as a Noah extension that starts and stops the local web service. The static constructor
 * configures log4net from a config file, preferring the shared ConfigFiles folder and falling back
 * to the file next to the assembly. Start reads the endpoint addresses from the shared file,
 * installs a self-signed certificate bound to the single https port, then opens a
 * NoahWSIGUIStartHost on those addresses. Stop and Dispose close that host. As a
 * MarshalByRefObject with no lease expiry, the instance can be called across app domains.
 */
namespace Privevex.Noah.NoahWebIntegrationGUIStart
{
    using Privevex.Noah.NoahAPI;
    using log4net;
    using log4net.Config;
    using static log4net.l;
    using global::NoahWebIntegrationGUIStart;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.ServiceModel.Configuration;

    /// <summary>
    /// Manages Privevex.Noah.NoahWSIGUIStartHost
    /// </summary>
    public class NoahWSIGUIStartManager : MarshalByRefObject, INoahExtension, IDisposable
    {
        private NoahWSIGUIStartHost _host;

        /// <summary>
        /// The full path of this assembly plus ".config"; for example, C:\App\Ext.dll gives
        /// C:\App\Ext.dll.config.
        /// </summary>
        private static string ConfigFileName
        {
            get
            {
                return Assembly.GetExecutingAssembly().Location + ".config";
            }
        }
        
        /// <summary>
        /// The same file name under the common application data folder, for example
        /// CommonApplicationData\PRIVEVEX\Noah\ConfigFiles\Ext.dll.config, with {0} filled by the
        /// platform's separator.
        /// </summary>
        private static string ConfigFilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    string.Format("PRIVEVEX{0}Noah{0}ConfigFiles{0}{1}", Path.DirectorySeparatorChar, Path.GetFileName(ConfigFileName)));
            }
        }

        /// <summary>
        /// Gets the current logger
        /// </summary>
        private static readonly ILog _log;

        /// <summary>
        /// Creates a new instance of NoahWSIGUIStartManager and configures the log4net ProcessID
        /// </summary>
        static NoahWSIGUIStartManager()
        {
            // Set before log4net is configured, so log layouts can reference the ProcessID
            // property.
            GlobalContext.Properties["ProcessID"] = Process.GetCurrentProcess().Id.ToString();

            var logConfigFileInfo = new FileInfo(ConfigFilePath);
            if (!logConfigFileInfo.Exists)
            {
                logConfigFileInfo = new FileInfo(ConfigFileName);
            }

            // ConfigureAndWatch re-reads the file when it changes. If neither file exists, log4net
            // stays unconfigured and the logger is still created.
            if (logConfigFileInfo.Exists)
            {
                XmlConfigurator.ConfigureAndWatch(LogManager.GetRepository(), logConfigFileInfo);
            }

            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            _log.InfoFormat("------------------------------------------------------------------------------------");
        }

        /// <summary>
        /// Attempts to start the service
        /// </summary>
        public void Start()
        {
            try
            {
                _log.DebugFormat("NoahWSIGUIStartManager.NoahWSIGUIStartManager: Enter");
                // Only the shared config path is read for endpoints; the file next to the assembly
                // is not used here.
                var uris = GetServicePorts(ConfigFilePath);
                // Single throws unless exactly one https address is present, for example when the
                // config file is missing and no URIs come back. The catch below then logs it, and
                // neither the certificate step nor the web service runs.
                NoahWSIGUICertificate.InstallSelfSignedCertificate(uris.Single(o => o.Scheme == "https").Port);
                StartWebService(uris);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("NoahWSIGUIStartManager.Start: Exception caught: {0}", ex);
            }
        }

        public void Stop()
        {
            Dispose();
        }

        /// <summary>
        /// Re-initializes the _host and starts the service
        /// </summary>
        /// <param name="uris">WCF ports ie. http://localhost:9090/</param>
        public void StartWebService(Uri[] uris)
        {
            // Each call creates a new host and overwrites _host, and StopWebService closes only
            // the latest host.
            _host = new NoahWSIGUIStartHost(uris, ConfigFilePath);
            _host.Open();
        }

        /// <summary>
        /// A null lease makes the remoting lifetime infinite, so the proxy does not expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // Lifetime of this object should not expire
            return null;
        }

        /// <summary>
        /// Stops the hosting service and sets it to null
        /// </summary>
        public void StopWebService()
        {
            // The null check and the reset make a second stop do nothing.
            if (_host != null)
            {
                _host.Close();
            }
            _host = null;
        }

        /// <summary>
        /// Stops hosting servie
        /// </summary>
        public void Dispose()
        {
            StopWebService();
        }

        /// <summary>
        /// Returns base uris ie. http://localhost:9090
        /// </summary>
        /// <param name="configFilePath"></param>
        /// <returns></returns>
        private Uri[] GetServicePorts(string configFilePath)
        {
            log.DebugFormat("Privevex.Noah.NoahWebIntegrationGUIStart::GetServicePorts: Enter");

            WindowsEventLog.WriteEventToWindowsLog("NoahWebIntegrationGUIStart", "Getting Service port");

            var uris = new List<Uri>();

            if (File.Exists(configFilePath))
            {
                var fileMap = new ExeConfigurationFileMap
                {
                    ExeConfigFilename = configFilePath
                };
                var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

                // If the file has no services section, the cast gives null and the loop throws,
                // which Start catches.
                var servicesSection = config.GetSection("system.serviceModel/services") as ServicesSection;

                foreach (ServiceElement ses in servicesSection.Services)
                {
                    foreach (ServiceEndpointElement endpoint in ses.Endpoints)
                    {
                        // Every endpoint address of every configured service is collected in file
                        // order, duplicates included; for example, one http and one https endpoint
                        // give two URIs.
                        uris.Add(endpoint.Address);
                        WindowsEventLog.WriteEventToWindowsLog("NoahWebIntegrationGUIStart", string.Format("Address: {0}", endpoint.Address));

                    }
                }
            }
            else
            {
                log.ErrorFormat("Privevex.Noah.NoahWebIntegrationGUIStart::GetServicePorts: Config file was not found: {0}",
                configFilePath);
                WindowsEventLog.WriteEventToWindowsLog("NoahWebIntegrationGUIStart", "Config file was not found: " + configFilePath);
            }

            return uris.ToArray();

        }
    }
}
