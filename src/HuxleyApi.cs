/*
 * Hosts a self-hosted API as a Windows service, or as a console program when run interactively. In
 * a console session Main calls OnStart directly, waits for input, then calls OnStop; otherwise it
 * hands the instance to Run. OnStart reads the address, installation context and message size
 * limit from app settings, builds an execution context with API-key authentication and starts
 * ApiSelfHost, while OnStop stops it. Every event log entry goes through one static EventLog whose
 * source and log the constructor sets, so the constructor must run before WriteEntry. The
 * Installer class registers the service for manual start under the local system account.
 */
using System;
using System.Configuration;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading.Tasks;
using VALNEVIK.AccountRight.API.Core.Hosting;

namespace VALNEVIK.AccountRight.API.WindowsServiceHost
{
    public class HuxleyApiService : ServiceBase
    {
        private const string EventSource = "VALNEVIKAccountRightEventSource";
        private const string ServiceEventLog = "MyLog";
        /// <summary>
        /// Static so that the static WriteEntry can reach it; it can only write once a constructor
        /// has set Source and Log.
        /// </summary>
        private static readonly EventLog HuxleyEventLog = new EventLog();

        public HuxleyApiService()
        {
            ServiceName = "MYOBAPIService";

            // The source is registered against the custom log only once; later constructions find
            // it and skip creation.
            if (!EventLog.SourceExists(EventSource))
            {
                EventLog.CreateEventSource(EventSource, ServiceEventLog);
            }

            HuxleyEventLog.Source = EventSource;
            HuxleyEventLog.Log = ServiceEventLog;
        }

        private static void Main(string[] args)
        {
            var huxleyApiService = new HuxleyApiService();

            // True in a console session and false under the service control manager, which picks
            // between a manual start/stop cycle and Run.
            if (Environment.UserInteractive)
            {
                huxleyApiService.OnStart(args);
                // OnStart returns before the server is up, so this prompt can appear before the
                // start is logged.
                Console.WriteLine("Press any key to stop program");
                Console.Read();
                huxleyApiService.OnStop();
            }
            else
                Run(huxleyApiService);
        }

        private static void WriteEntry(string message)
        {
            HuxleyEventLog.WriteEntry(message);
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);

            // Startup runs on a worker task so OnStart returns promptly to the service control
            // manager; configuration errors therefore never fail the start request itself.
            // The worker logs a failure to start and stops the service instead.
            Task.Run(async () =>
                        {
                            try
                            {
                                var address = ConfigurationManager.AppSettings["InstallationAddress"];
                                var installationContextSetting = ConfigurationManager.AppSettings["InstallationContext"];

                                InstallationContext installationContext;

                                // Parsing ignores case, and a missing or unrecognised value falls
                                // back to Private because TryParse returns false on null.
                                if (!Enum.TryParse(installationContextSetting, true, out installationContext))
                                {
                                    installationContext = InstallationContext.Private;
                                }
                                var maxReceivedMessageSize = ConfigurationManager.AppSettings["MaxReceivedMessageSize"];
                                var maxReceivedMessageSizeValue = 0L;
                                // A missing or non-numeric setting falls back to 1048576 bytes (1
                                // MiB), while a value such as "0" parses and is passed on
                                // unchanged.
                                if (!long.TryParse(maxReceivedMessageSize, out maxReceivedMessageSizeValue))
                                {
                                    maxReceivedMessageSizeValue = 1048576L;
                                }

                                var apiContext = new ApiExecutionContext
                                {
                                    InstallationContext = installationContext,
                                    AuthenticationMode = AuthenticationMode.ApiKey
                                };

                                // The exception thrown here goes to the catch below, which logs it
                                // a second time and stops the service.
                                if (string.IsNullOrEmpty(address))
                                {
                                    WriteEntry("Installation Address can not be empty");
                                    throw new ConfigurationErrorsException("Installation Address can not be empty, please provide the installationAddress in configuration file and start the service again");
                                }

                                WriteEntry(string.Format("Starting Server @ {0} ", address));
                                // This handler is attached only after the address check passes, so
                                // unhandled exceptions raised before this point are not logged by
                                // it.
                                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                                    {
                                       WriteEntry("An Unhandled Exception Occurred:" + e.ExceptionObject);
                                    };
                                // A failure to open the server lands in the catch below.
                                await ApiSelfHost.Start(address
                                    , apiContext,
                                    (c, s) =>
                                    {
                                        // The callback ignores both of its arguments and logs only
                                        // the configured address.
                                        WriteEntry("Service Started @ " + address);
                                    }, maxReceivedMessageSizeValue, HostNameComparisonMode.StrongWildcard);
                            }
                            catch (Exception ex)
                            {
                                WriteEntry(string.Format("Exception Occurred {0}", ex));
                                // Stop asks the service to stop, which runs OnStop and
                                // ApiSelfHost.Stop even though the host never opened.
                                Stop();
                            }
                        });
        }

        protected override void OnStop()
        {
            base.OnStop();

            // This runs whether or not ApiSelfHost.Start completed.
            ApiSelfHost.Stop();
        }
    }

    /// <summary>
    /// RunInstaller(true) lets installation tools such as installutil find and run this class.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        public Installer()
        {
            // Instantiate installers for process and services.
            var serviceProcessInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new System.ServiceProcess.ServiceInstaller();

            // The services run under the system account.
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

            // The services are started manually.
            serviceInstaller.DisplayName = "VALNEVIK AccountRight API Service";
            serviceInstaller.StartType = ServiceStartMode.Manual;
            serviceInstaller.ServiceName = "HuxleyAPIService";

            // Add installers to collection. Order is not important.
            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
