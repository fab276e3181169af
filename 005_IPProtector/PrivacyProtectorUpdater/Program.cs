/*
 * Applies a downloaded update while the application is not running. Main checks its four
 * arguments, lets this process find the application's libraries in the application's folder, and
 * hands over to Update. Update logs to the given file, waits for the given process to exit, copies
 * every entry of the updater configuration over its destination, stores Updated or UpdateFail and
 * starts the application again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using IPProtectorCommon.Tools;
using IPProtectorUpdateConfiguration;

namespace PrivacyProtectorUpdater
{
    /// <summary>
    /// Started by the application as: {process id} "{updater config}" "{app exe}" "{log file}".
    /// Waits for the application to end, copies the listed files, records the result in the
    /// updater config and starts the application again.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // With fewer than four arguments only the usage line is printed and nothing is copied.
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: PrivacyProtectorUpdater {process id} \"{updater config}\" \"{app exe}\" \"{log file}\"");
                return;
            }

            // The updater runs from the application's data folder; its libraries stay beside the
            // application.
            string appDir = Path.GetDirectoryName(Path.GetFullPath(args[2]));
            // Called only when normal probing fails: a request for a library such as
            // IPProtectorCommon is answered with IPProtectorCommon.dll from the application's
            // folder, and null lets the load fail as before.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string file = Path.Combine(appDir, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };

            // A non-numeric process id makes int.Parse throw before any update work.
            Update(int.Parse(args[0]), args[1], args[2], args[3]);
        }

        /// <summary>
        /// Kept apart and not inlined so that the libraries it uses load when Update runs, which is
        /// after Main has registered the resolve handler.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Update(int processId, string configFileFullName, string appFileFullName, string logFileFullName)
        {
            Logger.Instance.LogFileFullName = logFileFullName;
            ILogger logger = Logger.Instance;

            logger.LogInfo("Updater: waiting for process " + processId + " to end.");
            try
            {
                // GetProcessById throws ArgumentException when no process has that id.
                Process.GetProcessById(processId).WaitForExit();
            }
            catch (ArgumentException)
            {
                // The process has already ended.
            }

            UConfiguration configuration = new UConfiguration(configFileFullName);
            bool success = true;
            // A failed copy is logged and the loop goes on; one failure is enough to mark the
            // whole update failed.
            foreach (FileElement file in configuration.Files)
            {
                string source = file.SourcePath + file.SourceName;
                string destination = file.DestinationPath + file.DestinationName;
                try
                {
                    // Overwrites an existing destination, which is the file being replaced.
                    File.Copy(source, destination, true);
                    logger.LogInfo("Updater: copied " + source + " to " + destination);
                }
                catch (Exception ex)
                {
                    success = false;
                    logger.LogError("Updater: copying " + source + " failed: " + ex.Message);
                }
            }

            // Written to the file by SaveFiles, where the application can read the outcome.
            configuration.Status = success ? UpdaterConfiguration.State.Updated : UpdaterConfiguration.State.UpdateFail;
            configuration.SaveFiles();
            logger.LogInfo("Updater: status " + configuration.Status + ".");

            try
            {
                // The application is started again whether or not every copy succeeded.
                Process.Start(appFileFullName);
                logger.LogInfo("Updater: started " + appFileFullName);
            }
            catch (Exception ex)
            {
                logger.LogError("Updater: starting " + appFileFullName + " failed: " + ex.Message);
            }
        }
    }
}
