/*
 * Runs as an installer component: it clears the shared application-data folder on install, and on
 * commit it can register the app to start at logon and launch it. On uninstall it deletes both the
 * data folder and the install folder and removes the logon entry. Choices come from the installer
 * context parameters setautostart, runafterinstall and assemblypath. The autostart helpers read
 * and write one value under the current user's Run key, holding the executable path followed by "
 * -autorun". The check compares against that exact string, so setting and checking must build it
 * the same way.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.Security.Permissions;
using IPProtector.Models;
using Microsoft.Win32;
using System.Threading;
using System.IO;

namespace IPProtector
{
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    [RunInstaller(true)]
    public class IPProtectorInstaller : Installer
    {
        /// <summary>
        /// Per-user Run key under HKEY_CURRENT_USER; Windows starts the command stored in each
        /// value here when that user logs on.
        /// </summary>
        private const string REGISTRY_RUN_LOCATION = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Default value name, used whenever a caller passes an empty keyName.
        /// </summary>
        private const string REGISTRY_KEY = "BelriTix";

        private System.ComponentModel.IContainer components;

        public IPProtectorInstaller()
        {
            InitializeComponent();
            Committed += IPProtectorInstaller_Committed;
        }

        private void IPProtectorInstaller_Committed(object sender, InstallEventArgs e)
        {
        }

        /// <summary>
        /// Deletes CommonApplicationData\IPProtector\ recursively, the same folder Utils.AppDataDir
        /// points to, so config, log and updater files kept there are removed. Any exception, such
        /// as a file still locked, is swallowed so the install or uninstall step keeps going.
        /// </summary>
        private void ClearAppDataFolder()
        {
            try
            {
                //appdata folder
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\IPProtector\\";

                if (Directory.Exists(appDataPath))
                {
                    Directory.Delete(appDataPath, true);
                }
            }
            catch (Exception)
            {
            }
        }
        private void ClearAppFolder()
        {
            try
            {

                // assemblypath is supplied by the installer context; when it is absent the indexer
                // yields null, and GetDirectoryName(null) also yields null.
                string basePath = Path.GetDirectoryName(Context.Parameters["assemblypath"]);


                // The null and empty checks stop a missing parameter or a root path from reaching
                // Directory.Delete. A valid path removes the whole install directory recursively,
                // including files the installer did not place there.
                if (basePath != null && basePath != string.Empty && Directory.Exists(basePath))
                {
                    Directory.Delete(basePath, true);
                }

            }
            catch (Exception)
            {
            }
        }
        [System.Reflection.ObfuscationAttribute(Exclude = true)]
        [SecurityPermission(SecurityAction.Demand)]
        public override void Install(IDictionary stateSaver)
        {
            // The base install work runs first; the data folder is then emptied so a fresh install
            // starts without config or log files from a previous one.
            base.Install(stateSaver);

            //clear app data folder
            ClearAppDataFolder();
            
        }
        
        [System.Reflection.ObfuscationAttribute(Exclude = true)]
        [SecurityPermission(SecurityAction.Demand)]
        public override void Commit(IDictionary savedState)
        {
            // Options are read only after base.Commit has finished. The path is the location of
            // the assembly containing this installer, so both the autostart entry and the launch
            // target that file.
            base.Commit(savedState);

            //Get the value assigned to the parameter
            string path = Assembly.GetExecutingAssembly().Location;

            // Only the exact string "1" turns the option on; a missing parameter or any other
            // value leaves autostart off.
            if (Context.Parameters["setautostart"] != null && Context.Parameters["setautostart"].ToString() == "1")
            {
                // The empty key name makes SetAutoStart fall back to REGISTRY_KEY.
                SetAutoStart("", path);
            }

            // This two-second pause runs whether or not either option is set.
            Thread.Sleep(2000);
            // Like setautostart, only "1" triggers the launch. Process.Start runs the committed
            // executable without the " -autorun" argument.
            if (Context.Parameters["runafterinstall"] != null && Context.Parameters["runafterinstall"].ToString() == "1")
            {
                Process.Start(path);
            }
        }

        /// <summary>
        /// An empty keyName or assemblyLocation falls back to the default value name or this
        /// assembly's location. The stored command becomes "&lt;location&gt; -autorun". For
        /// example, "app.exe" is stored as "app.exe -autorun".
        /// </summary>
        public static void SetAutoStart(string keyName = "", string assemblyLocation = "")
        {
            if (keyName == string.Empty)
            {
                keyName = REGISTRY_KEY;
            }
            if (assemblyLocation == string.Empty)
            {
                assemblyLocation = Assembly.GetExecutingAssembly().Location;
            }

            //set run option
            assemblyLocation += " -autorun";

            // CreateSubKey opens the Run key for writing and creates it if missing; SetValue
            // overwrites any existing value with the same name.
            using (Microsoft.Win32.RegistryKey rkApp = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REGISTRY_RUN_LOCATION))
            {
                rkApp.SetValue(keyName, assemblyLocation);
            }
        }

        /// <summary>
        /// Rebuilds the same "&lt;location&gt; -autorun" string as SetAutoStart and reports true
        /// only when the stored value equals it exactly. An entry under that name pointing to
        /// another path returns false.
        /// </summary>
        public static bool IsAutoStartEnabled(string keyName = "", string assemblyLocation = "")
        {
            if (keyName == string.Empty)
            {
                keyName = REGISTRY_KEY;
            }
            if (assemblyLocation == string.Empty)
            {
                assemblyLocation = Assembly.GetExecutingAssembly().Location;
            }

            //set run option
            assemblyLocation += " -autorun";

            // OpenSubKey without a writable flag opens the key read-only, which is enough here; a
            // missing key yields null.
            using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REGISTRY_RUN_LOCATION))
            {
                if (rk == null)
                {
                    return false;
                }

                string result = (string)rk.GetValue(keyName);
                if (result == null)
                {
                    return false;
                }

                // Ordinal, case-sensitive comparison, so a path differing only in letter case
                // counts as not enabled.
                return result == assemblyLocation;
            }
        }

        /// <summary>
        /// Removes the named Run value. RegistryKey.DeleteValue(string) throws when the value does
        /// not exist, so callers check IsAutoStartEnabled first.
        /// </summary>
        public static void UnSetAutoStart(string keyName = "")
        {
            if (keyName == string.Empty)
            {
                keyName = REGISTRY_KEY;
            }

            // CreateSubKey is used because it returns a writable key, which DeleteValue needs.
            using (Microsoft.Win32.RegistryKey rkApp = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REGISTRY_RUN_LOCATION))
            {
                rkApp.DeleteValue(keyName);
            }
        }

        [System.Reflection.ObfuscationAttribute(Exclude = true)]
        [SecurityPermission(SecurityAction.Demand)]
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        [System.Reflection.ObfuscationAttribute(Exclude = true)]
        [SecurityPermission(SecurityAction.Demand)]
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

        }
        /// <summary>
        /// Only when we unstall the ipprotector, delete the appdata directory
        /// </summary>
        /// <param name="savedState"></param>
        [System.Reflection.ObfuscationAttribute(Exclude = true)]
        [SecurityPermission(SecurityAction.Demand)]
        protected override void OnAfterUninstall(IDictionary savedState)
        {
            // The folders are deleted before the registry check; that check compares only strings,
            // so it still works after the executable's folder is gone.
            base.OnAfterUninstall(savedState);

            //clear all application config files
            ClearAppDataFolder();

            //clear vpn & updater modules
            ClearAppFolder();

            //path to current assembly
            string path = Assembly.GetExecutingAssembly().Location;

            // Removes the entry only when it points at this assembly's path with " -autorun". An
            // entry with the same name but a different path is left in place, and the guard also
            // avoids DeleteValue throwing on a missing value.
            if (IsAutoStartEnabled("", path))
            {
                UnSetAutoStart();
            }
        }
        [System.Reflection.ObfuscationAttribute(Exclude = true)]
        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);

            // Clears the data folder again after install has completed, on top of the clearing
            // done in Install.
            ClearAppDataFolder();

            
            // Opens the page through shell execution, which normally uses the default browser.
            Process.Start("http://vendor.example/en/thank-you/");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
        }
    }
}
