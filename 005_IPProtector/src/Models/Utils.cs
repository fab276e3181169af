/*
 * Holds process-wide state for the app: a shared Unity container, plus names and paths computed
 * once in the static constructor. These come from the running process and the common
 * application-data folder, which holds the log, config and updater files. Helpers hash files with
 * MD5, check that a file has a trusted Authenticode signature from the same certificate as the
 * running executable, read component versions, validate six-character codes and manage the logon
 * autostart entry. CheckFileSignature depends on appCert, loaded in the static constructor. The
 * autostart helpers mirror the installer's, but default to AppMainFileFullName.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Security.Principal;
using IPProtector.ViewModels;
using IPProtector.Views;
using IPProtectorCommon.Tools;
using Unity;
using Unity.Resolution;
using System.Text.RegularExpressions;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace IPProtector.Models
{
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    class Utils
    {
        /// <summary>
        /// Both values are set once, in the static constructor, before any member of Utils is first
        /// used.
        /// </summary>
        internal static int AppProcessId { get; private set; }
        internal static string UAppId { get; private set; }

        /// <summary>
        /// Shared container behind both Resolve overloads; types must be registered on it before
        /// they are resolved.
        /// </summary>
        internal static IUnityContainer Container;
        //main app data
        internal static string AppMainFile { get; private set; }
        internal static string AppMainFileFullName { get; private set; }
        internal static string AppName { get; private set; }
        internal static string AppNameFile { get; private set; }
        internal static string AppBaseDir { get; private set; }
        internal static string AppDataDirName { get; private set; }
        internal static string AppDataDir { get; private set; }
        internal static string AppDataTmpDir { get; private set; }
        internal static string AppLogFile { get; private set; }
        internal static string AppLogFileFullname { get; private set; }
        internal static string AppConfigFile { get; private set; }
        internal static string AppConfigFileFullName { get; private set; }
        //updater app data
        internal static string UpdaterConfigFile { get; private set; }
        internal static string UpdaterConfigFileFullName { get; private set; }
        internal static string UpdaterMainFile { get; private set; }
        internal static string UpdaterMainFileFullName { get; private set; }
        internal static string UpdaterDllFile { get; private set; }
        internal static string UpdaterDllFileFullName { get; private set; }
        internal static string UpdaterLogFilePath { get; set; }

        //certificate for check signed files
        static X509Certificate appCert;
        //auto start
        private const string REGISTRY_RUN_LOCATION = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string REGISTRY_KEY = "BelriTix";



        //constructor
        static Utils()
        {
            Container = new UnityContainer();

            //get process id of current process
            AppProcessId = Process.GetCurrentProcess().Id;

            //generate user id 
            UAppId = IPProtectorCommon.Tools.Utility.GetUserAppId(false, 16);

            //set up main app data
            AppMainFile = Process.GetCurrentProcess().ProcessName + ".exe";
            // Cuts at the first dot. For process "IPProtector", AppMainFile is "IPProtector.exe",
            // AppName "IPProtector" and AppNameFile "IPProtector.exe". For a process named
            // "my.app", AppMainFile is "my.app.exe" but AppName is "my" and AppNameFile "my.exe".
            // AppNameFile stays null if the only dot is at index 0.
            AppName = AppMainFile;
            if (AppName.IndexOf('.') > 0)
            {
                AppName = AppName.Substring(0, AppName.IndexOf('.'));
                AppNameFile = AppName + ".exe";
            }


            // Directory of the running executable, with a trailing backslash so file names can be
            // appended directly.
            AppBaseDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\";
            AppMainFileFullName = AppBaseDir + AppMainFile;

            AppDataDirName = "IPProtector";
            // Same folder the installer clears on install and uninstall; every derived path below
            // ends inside it.
            AppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + AppDataDirName + "\\";
            AppDataTmpDir = AppDataDir + @"Tmp\";
            AppLogFile = AppName + "Log.txt";
            AppLogFileFullname = AppDataDir + AppLogFile;
            AppConfigFile = AppName + ".config";
            AppConfigFileFullName = AppDataDir + AppConfigFile;

            //set up updater data
            UpdaterConfigFile = "IPProtectorUpdate.config";
            UpdaterConfigFileFullName = AppDataDir + UpdaterConfigFile;
            UpdaterMainFile = "PrivacyProtectorUpdater.exe";
            UpdaterMainFileFullName = AppDataDir + UpdaterMainFile;
            UpdaterDllFile = "IPProtectorUpdateConfiguration.dll";
            UpdaterDllFileFullName = AppDataDir + UpdaterDllFile;

            // Reads the certificate embedded in the running executable. An unsigned or unreadable
            // file leaves appCert null.
            try
            {
                appCert = X509Certificate.CreateFromSignedFile(AppMainFileFullName);
            }
            catch { appCert = null; }
        }


        internal static T Resolve<T>()
        {
            return Container.Resolve<T>();
        }

        internal static T Resolve<T>(string name, params ResolverOverride[] overrides)
        {
            return Container.Resolve<T>(name, overrides);
        }

        /// <summary>
        /// Hashes fileBytes when it is non-empty; otherwise it reads filePath. An empty array with
        /// a valid path therefore hashes the file. Returns 32 uppercase hex characters with the
        /// dashes of BitConverter.ToString removed, such as "D41D8CD9...". Returns null when
        /// neither input is usable. A read failure throws from File.ReadAllBytes before md5 is
        /// disposed.
        /// </summary>
        internal static string GetHash(byte[] fileBytes = null, string filePath = null)
        {

            string result = null;
            byte[] hash = null;

            // step 1, calculate MD5 hash from input
            MD5 md5 = System.Security.Cryptography.MD5.Create();

            //create hash
            if (fileBytes != null && fileBytes.Length > 0)
            {
                hash = md5.ComputeHash(fileBytes);
            }
            else if (filePath != null && filePath != string.Empty)
            {
                hash = md5.ComputeHash(File.ReadAllBytes(filePath));
            }
            md5.Dispose();


            if (hash != null && hash.Length > 0)
            {
                //get string
                result = BitConverter.ToString(hash).Replace("-", String.Empty);
            }

            return result;
        }

        /// <summary>
        /// Managed mirror of the native file-info struct; field order and sequential layout must
        /// match the native definition, with cbStruct holding the marshaled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            public int cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Managed mirror of the native trust-data struct passed to WinVerifyTrust; field order
        /// must stay as is, since the native side reads fields by position. The defaults select no
        /// UI, no revocation checking and a file-based check.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class WinTrustData
        {
            public int cbStruct = Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice = 2; //WTD_UI_NONE
            public int fdwRevocationChecks = 0; //WTD_REVOKE_NONE
            public int dwUnionChoice = 1; //WTD_CHOICE_FILE
            public IntPtr pFile;
            public int dwStateAction = 0; //WTD_STATEACTION_IGNORE
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WinTrustData pWVTData);

        /// <summary>
        /// True when the file's Authenticode signature matches its content and its certificate
        /// chains to a trusted root (WINTRUST_ACTION_GENERIC_VERIFY_V2).
        /// </summary>
        private static bool IsSignatureTrusted(string fileFullName)
        {
            // The file info is marshaled into unmanaged memory because pFile must be a native
            // pointer. The finally block releases the copied path string with DestroyStructure and
            // then the block itself with FreeHGlobal.
            WinTrustData data = new WinTrustData();
            data.pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            Marshal.StructureToPtr(new WinTrustFileInfo() { pcwszFilePath = fileFullName }, data.pFile, false);
            try
            {
                // WinVerifyTrust returns 0 only on success; every non-zero status, including an
                // unsigned file or an untrusted chain, maps to false.
                return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), data) == 0;
            }
            finally
            {
                Marshal.DestroyStructure(data.pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(data.pFile);
            }
        }

        /// <summary>
        /// Verify file signature: it must be valid and trusted, and made with the app's certificate
        /// </summary>
        /// <param name="fileFullName"></param>
        /// <returns></returns>
        internal static bool CheckFileSignature(string fileFullName)
        {
            bool result = false;
            try
            {
                // CreateFromSignedFile throws for an unsigned file; that exception is logged and
                // the method returns false.
                X509Certificate certificate = X509Certificate.CreateFromSignedFile(fileFullName);
                // All four conditions must hold: a trusted signature, plus subject, issuer and
                // public key equal to the running executable's certificate. A file signed by a
                // different trusted certificate fails. When appCert is null, the comparison
                // throws; the exception is logged and the result stays false.
                if (IsSignatureTrusted(fileFullName) && certificate.Subject == appCert.Subject && certificate.Issuer == appCert.Issuer && certificate.GetPublicKeyString() == appCert.GetPublicKeyString())
                {
                    result = true;
                }
            }
            catch(Exception ex)
            {
                Resolve<ILogger>().LogError("(" + ex.GetType().ToString() + ") File: " + fileFullName + " - " + ex.Message);
            }
                
            
            return result;
        }

        public static void CopyFile(string sourcePath, string destPath)
        {
            // Overwrites destPath if it exists.
            File.Copy(sourcePath, destPath, true);
        }

        internal static void CatchUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            // Respond to the error gracefully... 
            Exception exObject = (Exception)args.ExceptionObject;

            // Uses the Logger singleton directly rather than the container, so logging does not
            // depend on container registrations.
            Logger.Instance.LogFatal("UnhandledException - [" + sender.ToString() + "]: " + exObject.ToString() + " stackTrace:" + exObject.StackTrace);

            Thread.Sleep(2000);
            // Exit code 1 ends the whole process, including other threads, after the two-second
            // wait.
            Environment.Exit(1);
        }

        /// <summary>
        /// Same logic as the installer's version, except an empty location defaults to the running
        /// executable's full path rather than the executing assembly's location.
        /// </summary>
        public static void SetAutoStart(string keyName = "", string assemblyLocation = "")
        {
            if (keyName == string.Empty)
            {
                keyName = REGISTRY_KEY;
            }
            if (assemblyLocation == string.Empty)
            {
                assemblyLocation = AppMainFileFullName;
            }

            //set run option
            assemblyLocation += " -autorun";

            using (Microsoft.Win32.RegistryKey rkApp = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REGISTRY_RUN_LOCATION))
            {
                rkApp.SetValue(keyName, assemblyLocation);
            }
        }

        /// <summary>
        /// Returns true only when the Run value exactly equals "&lt;AppMainFileFullName or given
        /// path&gt; -autorun"; a missing key or value returns false.
        /// </summary>
        public static bool IsAutoStartEnabled(string keyName = "", string assemblyLocation = "")
        {
            if (keyName == string.Empty)
            {
                keyName = REGISTRY_KEY;
            }
            if (assemblyLocation == string.Empty)
            {
                assemblyLocation = AppMainFileFullName;
            }

            //set run option
            assemblyLocation += " -autorun";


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

                return result == assemblyLocation;
            }
        }

        /// <summary>
        /// DeleteValue throws when the value is absent, so check IsAutoStartEnabled first when the
        /// entry may not exist.
        /// </summary>
        public static void UnSetAutoStart(string keyName = "")
        {
            if (keyName == string.Empty)
            {
                keyName = REGISTRY_KEY;
            }

            using (Microsoft.Win32.RegistryKey rkApp = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REGISTRY_RUN_LOCATION))
            {
                rkApp.DeleteValue(keyName);
            }
        }

        public static int[] GetVersionNumber(string path)
        {
            
            
            int[] versionArr = new int[4];
            string commonNameFile = "IPProtectorCommon.dll";
            string vpnPluginNameFile = "PPVpnPlugin.dll";
            
            //main app
            if (File.Exists(path + AppNameFile))
            {
                FileVersionInfo appVersionInfo = FileVersionInfo.GetVersionInfo(path + AppNameFile);
                versionArr[0] = appVersionInfo.FileMajorPart;
                versionArr[1] = appVersionInfo.FilePrivatePart;
            }

            //vpnplugin
            if (File.Exists(path + vpnPluginNameFile))
            {
                FileVersionInfo appVersionInfo = FileVersionInfo.GetVersionInfo(path + vpnPluginNameFile);
                versionArr[2] = appVersionInfo.FilePrivatePart;
            }

            //common
            if (File.Exists(path + commonNameFile))
            {
                FileVersionInfo appVersionInfo = FileVersionInfo.GetVersionInfo(path + commonNameFile);
                versionArr[3] = appVersionInfo.FilePrivatePart;
            }

            return versionArr;
        }


        /// <summary>
        /// Accepts exactly six ASCII letters or digits: "ab12CD" passes, while "ab-12C", "abc12"
        /// and null fail. The length test makes the regex's * effectively require six characters.
        /// </summary>
        internal static bool ValidateCode(string code)
        {
            bool result = false;

            if (code != null && code.Length == 6)
            {
                Regex r = new Regex("^[a-zA-Z0-9]*$");

                if (r.IsMatch(code))
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }

            return result;
        }
    }
}
