// Stand-in for the OPC UA .NET SDK (Opc.Ua.Configuration): written from the program's callers; not the SDK's code.
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Opc.Ua.Server;

namespace Opc.Ua.Configuration
{
    /// <summary>The settings a service installer would register.</summary>
    public class InstalledApplication
    {
        public string ServiceName { get; set; }
        public string ServiceUserName { get; set; }
        public string ServicePassword { get; set; }
    }

    /// <summary>
    /// Hosts a server: loads the configuration named by the application's configuration section
    /// (<c>&lt;section name="…" type="System.Configuration.SingleTagSectionHandler"/&gt;</c>, attribute
    /// FilePath, relative to the application's base folder; without the section,
    /// <c>&lt;ConfigSectionName&gt;.Config.xml</c> there), starts the server in-process or as a service,
    /// and handles the install command line.
    /// </summary>
    public class ApplicationInstance
    {
        public ApplicationInstance()
        {
        }

        public ApplicationType ApplicationType { get; set; }
        public string ConfigSectionName { get; set; }

        /// <summary>The name from the configuration once loaded, else the configuration section's name.</summary>
        public string ApplicationName
        {
            get { return ApplicationConfiguration != null ? ApplicationConfiguration.ApplicationName : ConfigSectionName; }
        }

        /// <summary>The loaded configuration (null before LoadApplicationConfiguration).</summary>
        internal ApplicationConfiguration ApplicationConfiguration { get; private set; }

        /// <summary>The server started by Start or by the service.</summary>
        internal StandardServer Server { get; private set; }

        protected InstalledApplication InstallConfig { get; private set; }

        /// <summary>
        /// Handles /install and /uninstall (there is no service manager here: prints what would be
        /// registered) and returns true; returns false for anything else, no arguments included.
        /// </summary>
        public bool ProcessCommandLine(bool ignoreUnknownArguments)
        {
            string[] args = Environment.GetCommandLineArgs();
            bool install = false;
            bool uninstall = false;

            for (int ii = 1; ii < args.Length; ii++)
            {
                string arg = args[ii].Trim().ToLowerInvariant();
                if (arg == "/install" || arg == "-install")
                {
                    install = true;
                }
                else if (arg == "/uninstall" || arg == "-uninstall")
                {
                    uninstall = true;
                }
            }

            if (!install && !uninstall)
            {
                return false;
            }

            string serviceName = ConfigSectionName;
            try
            {
                if (ApplicationConfiguration == null)
                {
                    LoadApplicationConfiguration(true);
                }
                serviceName = ApplicationName;
            }
            catch (Exception e)
            {
                Utils.Trace("Could not load the configuration: {0}", e.Message);
            }

            string executable = Assembly.GetEntryAssembly() != null ? Assembly.GetEntryAssembly().Location : AppDomain.CurrentDomain.FriendlyName;

            if (uninstall)
            {
                Console.WriteLine("Uninstall: the service '{0}' ({1}) would be removed. There is no service manager here.", serviceName, executable);
                return true;
            }

            InstallConfig = new InstalledApplication() { ServiceName = serviceName };
            OnBeforeInstallService();

            string account = String.IsNullOrEmpty(InstallConfig.ServiceUserName) ? "LocalSystem" : InstallConfig.ServiceUserName;
            Console.WriteLine("Install: the service '{0}' would be registered to run '{1}' under the account '{2}' ({3}). There is no service manager here.",
                InstallConfig.ServiceName,
                executable,
                account,
                String.IsNullOrEmpty(InstallConfig.ServicePassword) ? "no password" : "password given");
            return true;
        }

        /// <summary>Called before the service is installed, with InstallConfig filled in.</summary>
        protected virtual void OnBeforeInstallService()
        {
        }

        /// <summary>Runs the server as a service under ServiceBase.Run (hosted by mono-service here).</summary>
        public void StartAsService(StandardServer server)
        {
            if (server == null) throw new ArgumentNullException(nameof(server));
            ServiceBase.Run(new ServerService(this, server));
        }

        /// <summary>Loads the configuration file named by the configuration section.</summary>
        public void LoadApplicationConfiguration(bool silent)
        {
            string filePath = null;
            if (!String.IsNullOrEmpty(ConfigSectionName))
            {
                IDictionary section = ConfigurationManager.GetSection(ConfigSectionName) as IDictionary;
                if (section != null)
                {
                    filePath = section["FilePath"] as string;
                }
                if (String.IsNullOrEmpty(filePath))
                {
                    filePath = ConfigSectionName + ".Config.xml";
                }
            }

            if (String.IsNullOrEmpty(filePath))
            {
                throw new ServiceResultException(StatusCodes.BadConfigurationError);
            }

            if (!Path.IsPathRooted(filePath))
            {
                filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filePath);
            }

            if (!File.Exists(filePath))
            {
                throw ServiceResultException.Create(StatusCodes.BadConfigurationError, "The configuration file {0} does not exist.", filePath);
            }

            ApplicationConfiguration = ApplicationConfiguration.Load(filePath);
        }

        /// <summary>There is no secure channel here, so there is no application certificate to check.</summary>
        public void CheckApplicationInstanceCertificate(bool silent, int minimumKeySize)
        {
        }

        /// <summary>Starts the server in this process (loading the configuration first if needed).</summary>
        public void Start(StandardServer server)
        {
            if (server == null) throw new ArgumentNullException(nameof(server));
            if (ApplicationConfiguration == null)
            {
                LoadApplicationConfiguration(true);
            }

            server.Start(ApplicationConfiguration);
            Server = server;
        }

        /// <summary>Stops the server started by Start.</summary>
        internal void Stop()
        {
            if (Server != null)
            {
                Server.Stop();
            }
        }

        /// <summary>The service that starts the server in OnStart and stops it in OnStop.</summary>
        private sealed class ServerService : ServiceBase
        {
            private readonly ApplicationInstance m_application;
            private readonly StandardServer m_server;

            public ServerService(ApplicationInstance application, StandardServer server)
            {
                m_application = application;
                m_server = server;
                ServiceName = application.ConfigSectionName ?? "OpcUaServer";
                CanStop = true;
            }

            protected override void OnStart(string[] args)
            {
                try
                {
                    m_application.LoadApplicationConfiguration(true);
                    m_application.CheckApplicationInstanceCertificate(true, 0);
                    m_application.Start(m_server);
                }
                catch (Exception e)
                {
                    Utils.Trace(Utils.TraceMasks.Error, "The server could not start: {0}", e);
                    throw;
                }
            }

            protected override void OnStop()
            {
                m_application.Stop();
            }
        }
    }
}
