/*
 * Backs the main window and tray menu as one shared view model. It keeps an appended status log, a
 * progress value, the tray icon and the connect header, and exposes commands for about, connect
 * toggling, exit, code activation and file download. Initialize loads and initializes plugins and
 * reads the license, then either stops after looking at a stored updater configuration or starts a
 * download; a timer repeats the download check later. Code activation and downloads clear one
 * TaskService flag while they work and set it again afterwards, and both commands' CanExecute read
 * that flag. When a download or activation reports new files, RunUpdater launches the external
 * updater and shuts the application down.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using IPProtector.Commands;
using IPProtector.Models;
using IPProtector.Objects;
using IPProtector.Scanner.ViewModels;
using IPProtector.Views;
using IPProtectorCommon;
using IPProtectorCommon.Tools;
using IPProtectorUpdateConfiguration;
using System.Threading.Tasks;

namespace IPProtector.ViewModels
{
    [Obfuscation(Exclude = true)]
    class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Pause in milliseconds between code activation steps. Four pauses always run, plus a
        /// fifth when a description comes back, so each activation adds 6 to 7.5 seconds.
        /// </summary>
        private const int commandTimeSleep = 1500;
        [Obfuscation(Exclude = true)]
        private const string CommonDownloadCommandName = "DownloadFilesSetCode";
        /// <summary>
        /// Key of the TaskService flag that RunUpdater clears. It is assigned once in the
        /// constructor.
        /// </summary>
        private readonly string RunUpdaterCommandName;
        /// <summary>
        /// Drives the periodic download check through OnTimedEvent.
        /// </summary>
        private Timer updateTimer;

        private string tb_code;

        /// <summary>
        /// Holds the code the user typed. SetCodeDownloadFiles checks it with Utils.ValidateCode
        /// before it is sent to the plugin service.
        /// </summary>
        public string TB_Code
        {
            get { return tb_code; }
            set
            {
                tb_code = value;
                OnPropertyChanged("TB_Code");
            }
        }

        /// <summary>
        /// Accumulates every status line for the life of the instance. Nothing here ever clears it.
        /// </summary>
        private System.Text.StringBuilder L_logs;

        public string L_Status
        {
            // Each status line is appended with a line break. The trailing break is trimmed so the
            // text does not end in an empty line.
            // The timer's thread, tasks and the UI thread all set it, so the builder is locked.
            get { lock (L_logs) { return L_logs.ToString().TrimEnd(new char[] { '\n', '\r' }); } }
            // An empty string is ignored and raises no change notification. Any other value adds a
            // new line to the log instead of replacing it.
            set
            {
                if (value != string.Empty)
                {
                    lock (L_logs)
                    {
                        L_logs.AppendLine(value);
                    }
                    OnPropertyChanged("L_Status");
                }
            }
        }

        /// <summary>
        /// Progress of code activation, set from 0 to 100 in fixed steps. It is reset to 0 on
        /// invalid input or failure.
        /// </summary>
        private double upgradeProgress = 0;
        public double UpgradeProgress
        {
            get { return upgradeProgress; }
            set
            {
                upgradeProgress = value;
                OnPropertyChanged("UpgradeProgress");
            }
        }

        /// <summary>
        /// Reads the setting through Utils on every get rather than caching it. Setting the
        /// property writes the setting and then notifies the binding.
        /// </summary>
        public bool IsAutostart
        {
            get { return Utils.IsAutoStartEnabled(); }
            set
            {
                if (value) Utils.SetAutoStart();
                else Utils.UnSetAutoStart();
                OnPropertyChanged("IsAutostart");
            }
        }

        /// <summary>
        /// Depends on PluginLicense, which CheckLicense fills from configuration and from the
        /// plugin service.
        /// </summary>
        internal bool IsPro { get { return PluginLicense.Type == License.Types.PRO;} }

        internal License PluginLicense;

        bool isLatest;
        /// <summary>
        /// Starts true in the constructor. RunUpdater sets it to false as soon as an update is
        /// found.
        /// </summary>
        internal bool IsLatestVersion
        {
            get { return isLatest; }
            private set { isLatest = value; }
        }

        string iconTray;
        public string IconTrayBar
        {
            get { return iconTray; }
            internal set
            {
                iconTray = value;
                OnPropertyChanged("IconTrayBar");
            }
        }

        string connectDisconnectHeader;
        public string ConnectDisconnectHeader
        {
            get { return connectDisconnectHeader; }
            set
            {
                connectDisconnectHeader = value;
                OnPropertyChanged("ConnectDisconnectHeader");
            }
        }

        #region AboutCommand
        DelegateCommand aboutCommand;
        public ICommand AboutCommand
        {
            get
            {
                if (aboutCommand == null)
                    aboutCommand = new DelegateCommand(About);

                return aboutCommand;
            }
        }
        void About()
        {
            var about = new AboutWindowView();
            about.Owner = Application.Current.MainWindow;
            about.ShowDialog();
        }
        #endregion //AboutCommand

        #region ConnectDisconnectCommand
        DelegateCommand connectDisconnectCommand;
        public ICommand ConnectDisconnectCommand
        {
            get
            {
                if (connectDisconnectCommand == null)
                    connectDisconnectCommand = new DelegateCommand(ConnectDisconnect, () => { return !ScannerViewModel.Instance.IsScanning;});

                return connectDisconnectCommand;
            }
        }
        /// <summary>
        /// Acts only on the first registered plugin. A state that is neither Enabled nor Disabled
        /// is left alone, but the header and icon are still refreshed from it.
        /// </summary>
        void ConnectDisconnect()
        {
            if (PluginService.Instance.PluginsNamesList.Count > 0)
            {
                var plg = PluginService.Instance.GetPluginByName(PluginService.Instance.PluginsNamesList[0]);
                if (plg.State == PluginState.Enabled)
                {
                    plg.State = PluginState.Disabled;
                }
                else if (plg.State == PluginState.Disabled)
                {
                    plg.State = PluginState.Enabled;
                }
                // The header names the next action, so an enabled plugin shows "Disconnect". The
                // tray icon switches to the red variant when the plugin is not enabled.
                ConnectDisconnectHeader = plg.State == PluginState.Enabled ? "Disconnect" : "Connect";
                IconTrayBar = plg.State == PluginState.Enabled ? "/Resources/Icons/privacyprotector.ico" : "/Resources/Icons/privacyprotector_red.ico";
            }
        }
        #endregion //ConnectDisconnectCommand

        #region ExitCommand
        DelegateCommand exitCommand;
        public ICommand ExitCommand
        {
            get
            {
                if (exitCommand == null)
                    exitCommand = new DelegateCommand(Exit);

                return exitCommand;
            }
        }
        /// <summary>
        /// Shutdown goes through the dispatcher, so RunUpdater can call this from a background
        /// task.
        /// </summary>
        void Exit()
        {
            Application.Current.Dispatcher.Invoke((Action)delegate()
            {
                Application.Current.Shutdown();
            });
        }
        #endregion //ExitCommand

        #region SetCodeCommand
        DelegateCommand setCodeCommand;
        [Obfuscation(Exclude = true)]
        public ICommand SetCodeCommand
        {
            get
            {
                if (setCodeCommand == null)
                    setCodeCommand = new DelegateCommand(SetCodeDownloadFiles, () => { return TaskService.Instance.CanExecute(CommonDownloadCommandName);});

                return setCodeCommand;
            }
        }
        [Obfuscation(Exclude = true)]
        void SetCodeDownloadFiles()
        {
            if (!Utils.ValidateCode(TB_Code))
            {
                UpgradeProgress = 0;
                L_Status = string.Format("Code value: '{0}' is invalid! Please enter the 6 alphanumeric characters.", this.TB_Code);
            }
            else
            {
                UpgradeProgress = 1;
                try
                {
                    // The task clears the shared flag first and sets it again only at its end.
                    // This keeps both download commands disabled for the whole activation.
                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                    TaskService.Instance.Set(CommonDownloadCommandName, false);
                    UpgradeProgress = 10;
                    L_Status = "Starting code activation procedure!";
                    Logger.Instance.LogInfo(L_Status + " Code: " + this.TB_Code);
                    System.Threading.Thread.Sleep(commandTimeSleep);
                    UpgradeProgress = 25;
                    System.Threading.Thread.Sleep(commandTimeSleep);
                    var cs = PluginService.Instance.SetCodeDownloadFiles(this.TB_Code);
                    UpgradeProgress = 40;
                    System.Threading.Thread.Sleep(commandTimeSleep);
                    UpgradeProgress = 55;
                    // A result without a description skips the completed or failed message. In
                    // that case progress stays at 55 instead of moving to 70.
                    if (cs != null && cs.Description != null)
                    {
                        if (cs.Status == 1)
                        {
                            L_Status = "Code activation completed.";
                        }
                        else
                        {
                            L_Status = "Code activation faild.";
                        }
                        System.Threading.Thread.Sleep(commandTimeSleep);
                        L_Status = cs.Description;
                        Logger.Instance.LogInfo(cs.Description);
                        UpgradeProgress = 70;
                    }
                    System.Threading.Thread.Sleep(commandTimeSleep);
                                        
                    // Progress reaches 100 only when the status is 1 and IsSetCodeSuccess is
                    // present and true. Every other outcome ends at 0.
                    if (cs != null && cs.Status == 1)
                    {
                        if (cs.Values.ContainsKey("IsSetCodeSuccess"))
                        {
                            UpgradeProgress = 75;
                            // Refreshes the license, because a successful code can change its type
                            // or expiration.
                            CheckLicense();
                            UpgradeProgress = 90;
                            
                            if (cs.Values.ContainsKey("IsNewFiles") && (bool)cs.Values["IsNewFiles"]) RunUpdater();

                            UpgradeProgress = (bool)cs.Values["IsSetCodeSuccess"] ? 100 : 0;
                        }
                        else
                        {
                            UpgradeProgress = 0;
                        }
                    }
                    else
                    {
                        UpgradeProgress = 0;
                    }

                    TaskService.Instance.Set(CommonDownloadCommandName, true);
                    });
                }
                catch (Exception err)
                {
                    Logger.Instance.LogError(err.Message);
                }
            }
        }
        #endregion //SetCodeCommand

        #region DownloadFilesCommand
        DelegateCommand<bool> downloadFilesCommand;
        public ICommand DownloadFilesCommand
        {
            get
            {
                if (downloadFilesCommand == null)
                    downloadFilesCommand = new DelegateCommand<bool>(DownloadFiles, (bool IsBlockingMode) => { return TaskService.Instance.CanExecute(CommonDownloadCommandName); });

                return downloadFilesCommand;
            }
        }

        [Obfuscation(Exclude = true)]
        void DownloadFiles(bool IsBlockingMode = false)
        {
            try
            {
                if (IsBlockingMode)
                {
                    downloadFiles();
                }
                else
                {
                    
                    Task.Factory.StartNew(() =>
                    {
                        downloadFiles();
                    });
                }
            }
            catch (Exception err)
            {
                Logger.Instance.LogError(err.Message);
            }
        }

        /// <summary>
        /// Clears the shared flag for the whole check. A non-empty description from the plugin
        /// service is both shown and logged.
        /// </summary>
        void downloadFiles()
        {
            CommandResponses cr = null;
            TaskService.Instance.Set(CommonDownloadCommandName, false);

            L_Status = "Checking updates...";
            Logger.Instance.LogInfo("Checking updates...");

            cr = PluginService.Instance.DownloadFiles();
            if (cr != null)
            {
                if (!string.IsNullOrEmpty(cr.Description))
                {
                    L_Status = cr.Description;
                    Logger.Instance.LogInfo(cr.Description);
                }

                // New files trigger RunUpdater, which may end the application before the flag
                // below is restored.
                if (cr.Values.ContainsKey("IsNewFiles") && (bool)cr.Values["IsNewFiles"])
                    RunUpdater();
            }

            TaskService.Instance.Set(CommonDownloadCommandName, true);
        }

        #endregion //DownloadFilesCommand

        public event Action OnPluginsControlsLoaded;

        private static MainViewModel instance;
        /// <summary>
        /// Created on first access. The constructor is private, so this is the only way to get an
        /// instance.
        /// </summary>
        internal static MainViewModel Instance
        {
            get
            {
                if (instance == null)
                    instance = new MainViewModel();
                return instance;
            }
        }
        
        private MainViewModel()
        {
            L_logs = new System.Text.StringBuilder();
            
            // 72*1E5 is 7,200,000 ms, which is two hours. A System.Timers.Timer repeats by
            // default, so the check recurs every two hours, and Elapsed runs on a thread-pool
            // thread.
            updateTimer = new Timer(72*1E5); // 2 houers for initial calling
            updateTimer.Elapsed += OnTimedEvent;
            updateTimer.Enabled = true;

            // Both flags start set, so the download, activation and updater operations begin
            // enabled.
            TaskService.Instance.Set(CommonDownloadCommandName, true);
            RunUpdaterCommandName = "RunUpdater";
            TaskService.Instance.Set(RunUpdaterCommandName, true);

            ConnectDisconnectHeader = "Connect";
            // Writes the field directly, so no change notification is raised. The red icon matches
            // the initial "Connect" header.
            iconTray = "/Resources/Icons/privacyprotector_red.ico";

            PluginLicense = new Objects.License();
            IsLatestVersion = true;
        }

        /// <summary>
        /// Passes false so the timer never blocks. The download runs only if no other download or
        /// activation holds the flag.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            if (DownloadFilesCommand.CanExecute(false))
                DownloadFilesCommand.Execute(false);
        }

        /// <summary>
        /// Order matters here: Root is initialized before plugins load, plugin controls need the
        /// loaded plugins, and CheckLicense queries the plugin service.
        /// </summary>
        internal void Initialize()
        {
            L_Status = "Initializing...";

            Root.Instance.Init();

            // The version numbers are joined with dots, so for example [1, 2, 3] becomes "1.2.3".
            Application.Current.MainWindow.Title = "BelriTix v. " + string.Join(".", IPProtector.Models.Utils.GetVersionNumber(IPProtector.Models.Utils.AppBaseDir));

            L_Status = "Initialization completed.";

            Utils.Resolve<IPluginService>().LoadPlugins();
            LoadPluginsControls();
            CheckLicense();

            UConfiguration uc = Utils.Resolve<UConfiguration>();
            // When the updater configuration lists files and its status is Unknown or UpdateFail,
            // the method returns without downloading. Only UpdateFail produces a status message.
            if (uc != null && uc.Files.Count > 0)
            {
                if (
                    uc.Status == UpdaterConfiguration.State.Unknown 
                    || 
                    uc.Status == UpdaterConfiguration.State.UpdateFail
                    )
                {
                    switch (uc.Status)
                    {
                        case UpdaterConfiguration.State.Updated: break;
                        case UpdaterConfiguration.State.UpdateFail:
                            L_Status = "Last update was failed. Update program will try next time.";
                            break;
                        case UpdaterConfiguration.State.ToUpdate:
                            RunUpdater();
                            break;
                        default:
                            break;
                    }

                    return;
                }
            }

            // Called without arguments, so the first download check runs on a background task.
            DownloadFiles();
        }

        /// <summary>
        /// Values from the stored configuration are applied first. The plugin service response then
        /// overrides them, and the final values are written back and saved.
        /// </summary>
        internal void CheckLicense()
        {
            if (Configuration.Instance.License != null)
            {
                // The stored type is upper-cased and compared with the name of the PRO enum value.
                // Any other or missing value means FREE.
                if (Configuration.Instance.License["Type"] != null && Configuration.Instance.License["Type"].Value != string.Empty && Configuration.Instance.License["Type"].Value.ToUpper() == License.Types.PRO.ToString())
                {
                    PluginLicense.Type = License.Types.PRO;
                }
                else
                {
                    PluginLicense.Type = License.Types.FREE;
                }

                if (Configuration.Instance.License["ExpirationDate"] != null && Configuration.Instance.License["ExpirationDate"].Value != string.Empty)
                {
                    PluginLicense.ExpirationDate = Configuration.Instance.License["ExpirationDate"].Value;
                }
            }

            CommandResponses cr = PluginService.Instance.CheckLicense();
            // The stored type changes only when the service response includes IsPro.
            if (cr.Values.ContainsKey("IsPro"))
            {
                if ((bool)cr.Values["IsPro"])
                {
                    PluginLicense.Type = License.Types.PRO;
                }
                else
                {
                    PluginLicense.Type = License.Types.FREE;
                }

                Configuration.Instance.License["Type"].Value = PluginLicense.Type.ToString();
            }

            // An empty expiration date in the response leaves the current value unchanged.
            if (cr.Values.ContainsKey("ExpirationDate") && !string.IsNullOrEmpty((string)cr.Values["ExpirationDate"]))
            {
                PluginLicense.ExpirationDate = (string)cr.Values["ExpirationDate"];
                Configuration.Instance.License["ExpirationDate"].Value = PluginLicense.ExpirationDate;
            }

            if (cr != null && !string.IsNullOrEmpty(cr.Description))
            {
                L_Status = cr.Description;
            }

            Configuration.Instance.SaveConfiguration();

            // Hands the same License object to the scanner, so later changes to it are visible
            // there too.
            ScannerViewModel.Instance.PluginLicense = PluginLicense;
        }

        /// <summary>
        /// Each plugin found by name is initialized with the shared PluginHost. Names that resolve
        /// to null are skipped.
        /// </summary>
        internal void LoadPluginsControls()
        {
            IPluginService pgc = Utils.Resolve<IPluginService>();
            if (pgc.PluginsNamesList.Count > 0)
            {
                foreach (string pname in pgc.PluginsNamesList)
                {
                    Logger.Instance.LogInfo("Initialize plugin: " + pname);

                    IPProtectorCommon.Plugin p = pgc.GetPluginByName(pname);
                    if (p != null) p.Init(PluginHost.Instance);
                }
            }

            // Subscribers are notified only when at least one plugin exists.
            if (pgc.PluginsNamesList.Count > 0 && OnPluginsControlsLoaded != null)
                OnPluginsControlsLoaded();
        }

        /// <summary>
        /// Runs on whichever thread called it, usually a background task. Only the message box is
        /// marshalled to the UI thread.
        /// </summary>
        void RunUpdater()
        {
            IsLatestVersion = false;

            int[] curV = IPProtector.Models.Utils.GetVersionNumber(IPProtector.Models.Utils.AppBaseDir);
            int[] newV = IPProtector.Models.Utils.GetVersionNumber(IPProtector.Models.Utils.AppDataTmpDir);
            // Each part of the version is raised to at least the current one, so a current 1.2.5
            // and a downloaded 1.2.3 are shown as 1.2.5. Only as many parts as the current version
            // has are compared.
            for (int i = 0; i < curV.Length; i++)
            {
                if (newV[i] < curV[i]) newV[i] = curV[i];
            }

            L_Status = string.Format("Latest version BelriTix {0} is available!", string.Join(".", newV));

            TaskService.Instance.Set(RunUpdaterCommandName, false);
            L_Status = "Starting update program!";
            Logger.Instance.LogInfo("Starting update program!");

            Process updaterProcess = null;
            try
            {
                IPProtector.Models.PluginService.Instance.PrepareUpdater();                               
                WindowsPrincipal pricipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                bool hasAdministrativeRight = pricipal.IsInRole(WindowsBuiltInRole.Administrator);
                // Administrators, and systems with a major version below 6, are asked first.
                // Cancelling leaves updaterProcess null. Other users start the updater directly
                // with a different fourth RunProcess argument.
                if (Environment.OSVersion.Version.Major < 6 || hasAdministrativeRight)
                {
                    Application.Current.Dispatcher.Invoke((Action)delegate()
                    {
                        if (MessageBox.Show("Do you want to start update now?", "BelriTix", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                        {
                            // The updater gets this process's id followed by three quoted paths:
                            // the updater configuration, the application's main file and the
                            // updater log.
                            updaterProcess = Utility.RunProcess(
                                IPProtector.Models.Utils.UpdaterMainFileFullName,
                                string.Format("{0} \"{1}\" \"{2}\" \"{3}\"", new object[] { 
                                    IPProtector.Models.Utils.AppProcessId, 
                                    IPProtector.Models.Utils.UpdaterConfigFileFullName, 
                                    IPProtector.Models.Utils.AppMainFileFullName,
                                    IPProtector.Models.Utils.UpdaterLogFilePath
                                }),
                            true, false, false, false);
                        }
                    });

                }
                else
                {
                    updaterProcess = Utility.RunProcess(
                                    IPProtector.Models.Utils.UpdaterMainFileFullName,
                                    string.Format("{0} \"{1}\" \"{2}\" \"{3}\"", new object[] { 
                                    IPProtector.Models.Utils.AppProcessId, 
                                    IPProtector.Models.Utils.UpdaterConfigFileFullName, 
                                    IPProtector.Models.Utils.AppMainFileFullName,
                                    IPProtector.Models.Utils.UpdaterLogFilePath
                                }),
                       true, true, false, false);
                }

                // A started updater makes the application exit. A null process is reported as a
                // cancelled update.
                if (updaterProcess != null)
                {
                    L_Status = "Closing application!";
                    Logger.Instance.LogInfo("Closing application!");

                    Exit();
                }
                else
                {
                    L_Status = "Canceled update operation. Try next time.";
                    Logger.Instance.LogInfo("Canceled update operation. Try next time.");
                }
            }
            catch (Exception err)
            {
                L_Status = "Update operation terminated. Error occured, try next time.";
                Logger.Instance.LogError(err.Message);
            }

            TaskService.Instance.Set(RunUpdaterCommandName, false);
        }

        /// <summary>
        /// Builds a one-animation storyboard on the given property path, which defaults to the X
        /// translation of the render transform, and starts it at once.
        /// </summary>
        internal void ShiftAnimation(DependencyObject target, double to, double from = 0, double duration = 0.5, string propertyPath = "RenderTransform.X")
        {
            var story = new System.Windows.Media.Animation.Storyboard();
            var dur = new System.Windows.Duration(TimeSpan.FromSeconds(duration));
            System.Windows.Media.Animation.DoubleAnimation anim;
            // A from value of 0 means "start from the current value". Because of this, an explicit
            // start at 0 cannot be requested.
            if (from != 0)
                anim = new System.Windows.Media.Animation.DoubleAnimation(from, to, dur);
            else
                anim = new System.Windows.Media.Animation.DoubleAnimation(to, dur);

            anim.DecelerationRatio = 0;
            story.Children.Add(anim);
            System.Windows.Media.Animation.Storyboard.SetTarget(anim, target);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(anim, new PropertyPath(propertyPath));
            story.Begin();
        }
    }
}
