/*
 * Lets a WebServiceHost take its service configuration from a file named at run time instead of
 * the process's own config file. The static ConfigFilePath must be set before the constructor
 * runs, because the base constructor calls ApplyConfiguration.
 */
namespace Privevex.Noah.NoahWebIntegrationGUIStart
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Configuration;
    using System.ServiceModel.Description;
    using System.ServiceModel.Web;
    using System.Configuration;
    using log4net;
    using static log4net.l;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
    ReleaseServiceInstanceOnTransactionComplete = true, ConcurrencyMode = ConcurrencyMode.Single)]

    public class NoahWebServiceHost : WebServiceHost
    {
        public static string ConfigFilePath;

        public NoahWebServiceHost(Type serviceType, params Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
        }

        /// <summary>
        /// Opens the file as an exe configuration and loads the first service element whose name
        /// equals the service's configuration name; the base method is not called.
        /// </summary>
        protected override void ApplyConfiguration()
        {
            var fileMap = new ExeConfigurationFileMap
            {
                ExeConfigFilename = ConfigFilePath
            };

            log.DebugFormat("NoahWebServiceHost.ApplyConfiguration: Use file {0} for configuring transmitter", ConfigFilePath);

            var serviceModel = ServiceModelSectionGroup.GetSectionGroup(ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None));

            if (serviceModel == null)
            {
                // A file without a service model section stops the host from being constructed.
                throw new ArgumentException("NoahWebServiceHost.ApplyConfiguration: ServiceModel doesn't exist");
            }
            foreach (ServiceElement el in serviceModel.Services.Services)
            {
                log.DebugFormat("NoahWebServiceHost.ApplyConfiguration: Service element name: {0} this desc: {1}", el.Name, Description.ConfigurationName);
                if (el.Name == Description.ConfigurationName)
                {
                    log.DebugFormat("NoahWebServiceHost.ApplyConfiguration: Attempt to load config settings: {0}", Description.ConfigurationName);
                    LoadConfigurationSection(el);

                    return;
                }
            }
            // Reached when no service element matches, for example when the file lists services
            // under another name; construction then fails with this exception.
            throw new ArgumentException("NoahWebServiceHost.ApplyConfiguration: ServiceElement doesn't exist");
        }
    }
}
