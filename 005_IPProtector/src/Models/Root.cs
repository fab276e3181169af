/*
 * Sets up the application's shared services once at start-up. Init gives the logger its file, then
 * registers the logger, configuration, plugin service, server communication and the updater
 * configuration as single instances in Utils' container, and finally builds the updater's log path
 * from a logger setting.
 */
using IPProtectorCommon.Tools;
using IPProtectorUpdateConfiguration;
using Unity;

namespace IPProtector.Models
{
    /// <summary>
    /// Registers in Utils' container everything the application resolves.
    /// </summary>
    class Root
    {
        private const string UpdaterLogFileKey = "UpdaterLogFile";

        private static Root instance;
        internal static Root Instance
        {
            get
            {
                if (instance == null)
                    instance = new Root();
                return instance;
            }
        }

        private Root() { }

        internal void Init()
        {
            // Set before registering, so anything resolved from the container logs to the file
            // from the start.
            Logger.Instance.LogFileFullName = Utils.AppLogFileFullname;

            Utils.Container.RegisterInstance<ILogger>(Logger.Instance);
            Utils.Container.RegisterInstance<IConfiguration>(Configuration.Instance);
            Utils.Container.RegisterInstance<IPluginService>(PluginService.Instance);
            Utils.Container.RegisterInstance<ICommunication>(new Communication());
            // Registered under its concrete type, so it is resolved as UConfiguration; the file is
            // opened or created here.
            Utils.Container.RegisterInstance(new UConfiguration(Utils.UpdaterConfigFileFullName));

            // The setting's value is joined with no separator, so AppDataDir must end with one.
            Utils.UpdaterLogFilePath = Utils.AppDataDir + Configuration.Instance.LoggerParams[UpdaterLogFileKey].Value;
        }
    }
}
