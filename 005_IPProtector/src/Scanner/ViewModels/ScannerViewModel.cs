/*
 * Builds and runs a fixed list of status checks, each reporting its own state, a problem count and
 * a short result text for binding. A lazily created single instance owns the check list, the
 * current plugin license and the report, progress and scanning-flag values that the view reads.
 * ScanCommand resets every check on the calling thread, then runs them one after another on a
 * background task, feeding each the connected flag, the license and a latest-version flag.
 * Progress moves up in equal steps per top-level check, and the problem counts are summed into the
 * final report text. Reset has to come before a run, because the run adds to the progress value
 * without clearing it.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

using System.Reflection;
using System.Runtime.CompilerServices;

using System.Windows;

using IPProtector.Commands;
using Unity;
using IPProtectorCommon;
using IPProtectorCommon.Tools;
using IPProtector.Scanner.DPI;

using IPProtector.ViewModels;
using IPProtector.Models;
using IPProtector.Scanner.Models;
using IPProtector.Scanner.Objects;




namespace IPProtector.Scanner.ViewModels
{
    [Obfuscation(Exclude=true)]
    class ScannerViewModel : ViewModelBase
    {

        /// <summary>
        /// Backing field for the shared instance; it stays null until Instance is first read.
        /// </summary>
        private static ScannerViewModel instance = null;
        internal static ScannerViewModel Instance
        {
            // Creates the instance on first read and returns the same one afterwards; the
            // constructor is private, so this getter is the only way to obtain one.
            get
            {
                if (instance == null)
                    instance = new ScannerViewModel();
                return instance;
            }
        }

        /// <summary>
        /// Being an internal field, it can be assigned directly, but that skips the
        /// TB_VersionHeader change notification that the property setter raises.
        /// </summary>
        internal IPProtector.Objects.License pluginLicense;

        internal IPProtector.Objects.License PluginLicense
        {
            private get { return pluginLicense; }
            // The header text is derived from the license, so replacing the license raises a
            // change for TB_VersionHeader rather than for this property.
            set
            {
                pluginLicense = value;
                OnPropertyChanged("TB_VersionHeader");
            }
        }
       
        ScannerModel sm;

        // COLLECTIONS
        private List<ScannerObject> scannerObjectCollection;
        /// <summary>
        /// Holds only the top-level checks, with grouped checks kept in their parents' Children; it
        /// is assigned once by the constructor.
        /// </summary>
        public List<ScannerObject> ScannerObjectCollection
        {
            get { return scannerObjectCollection; }
            private set { scannerObjectCollection = value; }
        }

        /// <summary>
        /// Reads PluginLicense without a null check, which relies on the constructor always
        /// assigning a license before any binding reads the header.
        /// </summary>
        public string TB_VersionHeader { get { return "BelriTix " + PluginLicense.SType; } }

        // SCANNER REPORT TEXT
        private string scanReport;
        /// <summary>
        /// Moves through three texts per scan: the reset text, the in-progress text and the final
        /// problem count.
        /// </summary>
        public string ScanReport
        {
            get { return scanReport; }
            set { scanReport = value; OnPropertyChanged("ScanReport"); }
        }
        private string scanReportColor;
        public string ScanReportColor
        {
            get { return scanReportColor; }
            internal set { scanReportColor = value; OnPropertyChanged("ScanReportColor"); }
        }
        private string scanProLink;
        public string ScanProLink
        {
            get { return scanProLink; }
            set { scanProLink = value; OnPropertyChanged("ScanProLink"); }
        }

        private double scanProgress;
        /// <summary>
        /// Percentage from 0 to 100 that RunScanner raises in equal steps; only ResetScanner sets
        /// it back to zero.
        /// </summary>
        public double ScanProgress
        {
            get { return scanProgress; }
            set { scanProgress = value; OnPropertyChanged("ScanProgress"); }
        }
        /// <summary>
        /// Sum of ThreatsCount over the top-level checks in the latest run; RunScanner zeroes it
        /// first, so repeated scans do not add up.
        /// </summary>
        private int allThreatsCount;

        /// <summary>
        /// Captured once in the constructor and used as the divisor for each progress step; with an
        /// empty list the loop never runs, so the division is never used.
        /// </summary>
        int scannerObjectsCount = 0;

        /// <summary>
        /// Set by Scan for the whole length of a background run and read by the command's
        /// CanExecute to keep a second scan from starting.
        /// </summary>
        internal bool IsScanning;
        internal bool IsInternet;

        #region ScanCommand
        DelegateCommand scanCommand;
        /// <summary>
        /// Creates the command on first access and reuses it; it can execute only while IsScanning
        /// is false.
        /// </summary>
        public ICommand ScanCommand
        {
            get
            {
                if (scanCommand == null)
                    scanCommand = new DelegateCommand(Scan, () => { return !IsScanning; });

                return scanCommand;
            }
        }
        /// <summary>
        /// Resets the checks and runs them off the UI thread; connected means the first plugin is
        /// Enabled. IsScanning holds the connect command back until the scan ends.
        /// </summary>
        void Scan()
        {
            // Raised before any work starts, so the command reports it cannot execute while the
            // reset and the background task are still pending.
            IsScanning = true;
            // Runs on the calling thread before the task is queued, so the report and progress
            // values are back at their start values before the first check runs.
            ResetScanner();
            // The checks sleep and make network calls, so the run is moved off the calling thread;
            // the number of problems RunScanner returns is discarded here.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    IPluginService plugins = PluginService.Instance;
                    // The && short-circuit means the plugin list is indexed only when it holds at
                    // least one name; with no plugins the flag is false and every check behaves as
                    // disconnected.
                    bool isConnected = plugins.PluginsNamesList.Count > 0 && plugins.GetPluginByName(plugins.PluginsNamesList[0]).State == PluginState.Enabled;
                    RunScanner(ref isConnected, MainViewModel.Instance.IsLatestVersion);
                }
                finally
                {
                    // Clearing the flag in finally keeps the command usable again even if a check
                    // throws partway through the run.
                    IsScanning = false;
                }
            });
        }
        #endregion //ScanCommand

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ScannerViewModel()
        {
            // Builds the check list before anything reads the count or the header.
            sm = new ScannerModel();
            ScannerObjectCollection = CreateScannerObjectCollection();

            // Nine top-level checks are added by CreateScannerObjectCollection, so each progress
            // step is 100/9, about 11.11.
            scannerObjectsCount = ScannerObjectCollection.Count;

            // A fresh license is assigned here so TB_VersionHeader and the license checks never
            // see a null license before a real one is set.
            PluginLicense = new IPProtector.Objects.License();
            // The type is set after the property assignment, so the header notification raised by
            // the setter fires before the type is FREE.
            PluginLicense.Type = IPProtector.Objects.License.Types.FREE;

            ScanReportColor = "#FF0000";
        }

        // RESET ALL OBJECTS
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ResetScanner()
        {
            // Works only on the top-level list; whatever Reset does with children depends on
            // ScannerObject itself.
            List<ScannerObject> obj = ScannerObjectCollection;
            // Progress and report go through Instance, which is this same object once construction
            // has finished.
            ScannerViewModel.Instance.ScanProgress = 0;

            ScannerViewModel.Instance.ScanReport = "Not scanned!";

            // Each top-level check is reset with a null argument before the next run.
            foreach (ScannerObject g in obj)
                g.Reset(null);
        }

        // RUN ALL OBJECTS
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal int RunScanner(ref bool IsP2PVpnON, bool IsLatestVersion)
        {
            // The collection is read through Instance, which refers to this object, so the checks
            // that run are the ones built in the constructor.
            List<ScannerObject> coll = ScannerViewModel.Instance.ScannerObjectCollection;

            // Zeroed at the start so the total reflects only this run.
            allThreatsCount = 0;

            // Shown while the loop runs; it is replaced by the problem count once every check has
            // finished.
            ScannerViewModel.Instance.ScanReport = "Scanning, please wait...";

            foreach(ScannerObject scannerObject in coll)
            {
                // Pauses 300 ms before each top-level check, so nine checks take at least about
                // 2.7 seconds no matter how quickly they finish.
                Thread.Sleep(300);
                // Passes the connected flag, the current license and the latest-version flag in
                // that order; the handlers below read the first two as p[0] and p[1].
                scannerObject.Update(IsP2PVpnON, PluginLicense, IsLatestVersion);

                // Each check's count is added after its Update, so a count set inside the handler
                // is included in the total.
                allThreatsCount += scannerObject.ThreatsCount;
                // Adds 100/scannerObjectsCount per check: with nine checks the value goes 11.11,
                // 22.22 and so on up to about 100 after the last one, counting from whatever
                // ResetScanner left.
                ScannerViewModel.Instance.ScanProgress += ((1.0 / scannerObjectsCount) * 100);
            }

            // Example: if the internet check and the connection-state check each report one
            // problem and all others report none, the text ends in 2.
            ScannerViewModel.Instance.ScanReport = "Number of problems found: " + allThreatsCount.ToString();

            return allThreatsCount;
        }

        //****************************************************************************************
        //
        //  CREATE OBJECTS TO SCAN AND RELATED EVENT HANDLER
        //
        //***************************************************************************************
        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<ScannerObject> CreateScannerObjectCollection()
        {
            // Builds the fixed list of checks. Each handler runs on Update, receives its object as
            // s and sets CurrentState and ThreatsCount, and in most branches PostTitle. The order
            // of scannerObjects.Add is the order shown and scanned.
            ScannerObject obj = null;
            // Reused for every child check; each one is added to its parent's Children before the
            // variable is overwritten with the next child.
            ScannerObject subobj = null;
            List<ScannerObject> scannerObjects = new List<ScannerObject>();


            #region RISK ANALYSIS

            #region STATUS

            #region INTERNET CONNECTION
            // Every check is created with the same first argument and the OK state, and the
            // handler then replaces the state on each run.
            string internet = "Internet conncection";
            obj = new ScannerObject(0,
                                    internet,
                                    ScannerObject.ScannState.OK);

            obj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                ScannerObject o = s as ScannerObject;

                // Probes two well-known public hosts, and a non-null Uri means at least one of
                // them answered, which counts as online.
                Uri site = Utility.GetServerOnline(new string[2] { "google.com", "facebook.com" });
                if (site != null)
                {
                    o.CurrentState = ScannerObject.ScannState.OK;
                    o.ThreatsCount = 0;
                    o.PostTitle = "YES";
                }
                else
                {
                    o.CurrentState = ScannerObject.ScannState.PROBLEM;
                    // Offline counts as one problem, so it adds one to the total in RunScanner.
                    o.ThreatsCount = 1;
                    o.PostTitle = "NO";
                }

            });

            scannerObjects.Add(obj);
            #endregion


            #region CONNECTION STATE
            string connStatus = "BelriTix state";
            obj = new ScannerObject(0,
                                    connStatus,
                                    ScannerObject.ScannState.OK);

            // The state is simply p[0] mirrored: false gives Disconnected with one problem, and
            // true gives Connected with none.
            obj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                ScannerObject o = s as ScannerObject;

                // p[0] bool
                if (!(bool)p[0])
                {
                    o.CurrentState = ScannerObject.ScannState.PROBLEM;
                    o.ThreatsCount = 1;
                    o.PostTitle = "Disconnected";
                }
                else
                {
                    o.CurrentState = ScannerObject.ScannState.OK;
                    o.ThreatsCount = 0;
                    o.PostTitle = "Connected";
                }
            });

            scannerObjects.Add(obj);
            #endregion

            #region IP ADDRESS
            string ipA = "Your IP address";
            obj = new ScannerObject(0,
                                   ipA,
                                    ScannerObject.ScannState.OK);

            obj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {

                // The address is requested on every run, before the connected flag is checked, so
                // the call happens even when the result goes unused.
                APIScanServer scanServer = new APIScanServer();
                string result = scanServer.HandleRequest(APIScanServer.ApiServerCommand.ip);
                ScannerObject o = s as ScannerObject;

                // p[0] bool is connected
                if (!(bool)p[0])
                {
                    // While disconnected, a non-empty reply is shown and counted as a problem,
                    // because the exposed address is visible.
                    if (result != null && result != "")
                    {
                        o.CurrentState = ScannerObject.ScannState.PROBLEM;
                        o.ThreatsCount = 1;
                        o.PostTitle = result;
                    }
               
                    else if (result == null)
                    {
                        o.CurrentState = ScannerObject.ScannState.NOT_SCANNED;
                        o.ThreatsCount = 0;
                    }
                    else
                    {
                        o.CurrentState = ScannerObject.ScannState.OK;
                        o.ThreatsCount = 0;
                        o.PostTitle = "";
                    }
                }
                else
                {
                    // While connected, the state is always OK whatever the reply, and the reply
                    // text is appended after the "Changed - " prefix.
                    o.CurrentState = ScannerObject.ScannState.OK;
                    o.ThreatsCount = 0;
                    o.PostTitle = "Changed - " +result;
                  
                }

            });

            scannerObjects.Add(obj);
            #endregion

            #region LOCATION
            string loc = "Your ISP location";
            obj = new ScannerObject(0,
                                    loc,
                                    ScannerObject.ScannState.OK);

            obj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                // p[0] bool is connected
                APIScanServer scanServer = new APIScanServer();
                // Follows the same three-way rule as the address check (non-empty, null, empty),
                // this time with the city command.
                string result = scanServer.HandleRequest(APIScanServer.ApiServerCommand.city);
                ScannerObject o = s as ScannerObject;

                if (!(bool)p[0])
                {
                    if (result != null && result != "")
                    {
                        o.CurrentState = ScannerObject.ScannState.PROBLEM;
                        o.ThreatsCount = 1;
                        o.PostTitle = result;
                    }
                  
                    else if (result == null)
                    {
                        o.CurrentState = ScannerObject.ScannState.NOT_SCANNED;
                        o.ThreatsCount = 0;
                    }
                    else
                    {
                        o.CurrentState = ScannerObject.ScannState.OK;
                        o.ThreatsCount = 0;
                        o.PostTitle = ""; 
                    }
                }
                else
                {
                    o.CurrentState = ScannerObject.ScannState.OK;
                    o.ThreatsCount = 0;
                    o.PostTitle = "Changed - " + result;
                }
            });

            scannerObjects.Add(obj);
            #endregion

            #region INTERNET ACTIVITY
            string internetActivity = "Your internet activity";
            obj = new ScannerObject(0,
                                    internetActivity,
                                    ScannerObject.ScannState.OK);

            obj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                APIScanServer scanServer = new APIScanServer();

                // p[0] bool is connected
                string result = scanServer.HandleRequest(APIScanServer.ApiServerCommand.ports);
                ScannerObject o = s as ScannerObject;

                if (!(bool)p[0])
                {
                    if (result != null && result != "")
                    {
                        o.CurrentState = ScannerObject.ScannState.PROBLEM;
                        o.ThreatsCount = 1;
                        // Example: while disconnected, any non-empty reply for the ports command
                        // gives "At risk" and adds one problem.
                        o.PostTitle = "At risk";
                    }
                 
                    else if (result == null)
                    {
                        o.CurrentState = ScannerObject.ScannState.NOT_SCANNED;
                        o.ThreatsCount = 0;
                    }
                    else
                    {
                        o.CurrentState = ScannerObject.ScannState.OK;
                        o.ThreatsCount = 0;
                        o.PostTitle = "Not found";
                    }
                }
                else
                {
                    // When connected, the reply is ignored and the check reports Secured with no
                    // problem.
                    o.CurrentState = ScannerObject.ScannState.OK;
                    o.ThreatsCount = 0;
                    o.PostTitle = "Secured";
                }
                
            });

            scannerObjects.Add(obj);
            #endregion

            #region CONNECTION PRIVACY
            string connPrivacy = "Connection privacy";
            // The parent has no OnUpdate handler of its own; its three children (local address,
            // provider, open connections) carry the checks.
            obj = new ScannerObject(0,
                                    connPrivacy,
                                    ScannerObject.ScannState.OK);

            string local = "Local IP address";
            subobj = new ScannerObject(0,
                                       local,
                                        ScannerObject.ScannState.OK);

            subobj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                // The local addresses are shown as they are and never count as a problem, whether
                // connected or not.
                string result = Utility.GetLocalIPs();
                ScannerObject o = s as ScannerObject;

                o.CurrentState = ScannerObject.ScannState.OK;
                o.ThreatsCount = 0;
                o.PostTitle = result;

            });

            obj.Children.Add(subobj);

            string provider = "Internet Service Provider";
            subobj = new ScannerObject(0,
                                       provider,
                                        ScannerObject.ScannState.OK);

            subobj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                // p[0] bool is connected

                APIScanServer scanServer = new APIScanServer();
                // Follows the same rule as the address check, using the provider name instead of
                // the address.
                string result = scanServer.HandleRequest(APIScanServer.ApiServerCommand.isp);
                ScannerObject o = s as ScannerObject;

                if (!(bool)p[0])
                {
                     if (result != null && result != "")
                     {
                            o.CurrentState = ScannerObject.ScannState.PROBLEM;
                            o.ThreatsCount = 1;
                            o.PostTitle = result;
                     }
                 
                     else if (result == null)
                     {
                            o.CurrentState = ScannerObject.ScannState.NOT_SCANNED;
                            o.ThreatsCount = 0;
                     }
                     else
                     {
                            o.CurrentState = ScannerObject.ScannState.OK;
                            o.ThreatsCount = 0;
                            o.PostTitle = "";
                     }
                }
                else
                {
                    o.CurrentState = ScannerObject.ScannState.OK;
                    o.ThreatsCount = 0;
                    o.PostTitle = "Changed - " + result;
                }
            });

            obj.Children.Add(subobj);

            string openTcp = "Open network connections";
            subobj = new ScannerObject(0,
                                       openTcp,
                                        ScannerObject.ScannState.OK);

            subobj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                ScannerObject o = s as ScannerObject;

                // p[0] bool is connected
                if (!(bool)p[0])
                {
                    // ThreatsCount briefly holds the raw number of active TCP connections, and
                    // both branches below replace it with 0 or 1.
                    o.ThreatsCount = Utility.GetActiveTcpConnections();

                    // More than five counts as one problem: 7 connections give "Many" and
                    // ThreatsCount 1, while 5 give "Few" and 0.
                    if (o.ThreatsCount > 5)
                    {
                        o.CurrentState = ScannerObject.ScannState.PROBLEM;
                        o.PostTitle = "Many";

                        o.ThreatsCount = 1;
                    }
                    else
                    {
                        o.CurrentState = ScannerObject.ScannState.OK;
                        o.PostTitle = "Few";
                        o.ThreatsCount = 0;
                    }
                    
                }
                else
                {
                    // While connected, the connection count is not read at all.
                    o.CurrentState = ScannerObject.ScannState.OK;
                    o.ThreatsCount = 0;
                    o.PostTitle = "All connections secured";
                }
            });

     
            obj.Children.Add(subobj);
            scannerObjects.Add(obj);
            #endregion
         

            #region BELRITIX FREE FEATURES
            string freeFeaturesTitle = "BelriTix Free Features";
            // Parent of four feature checks, each of which mirrors p[0] the same way: false gives
            // NOT SET with one problem, and true gives OK with none.
            obj = new ScannerObject(0,
                                    freeFeaturesTitle,
                                    ScannerObject.ScannState.OK);

            string ipAddressConceal = "Concealing Your IP address";
            subobj = new ScannerObject(0,
                                       ipAddressConceal,
                                        ScannerObject.ScannState.OK);

            // The title is the only thing that tells these four feature checks apart; their
            // handlers are identical.
            subobj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                ScannerObject o = s as ScannerObject;

                // p[0] bool
                if (!(bool)p[0])
                {
                    o.CurrentState = ScannerObject.ScannState.PROBLEM;
                    o.ThreatsCount = 1;
                    o.PostTitle = "NOT SET";
                }
                else
                {
                    o.CurrentState = ScannerObject.ScannState.OK;
                    o.ThreatsCount = 0;
                    o.PostTitle = "OK";
                }
            });

            obj.Children.Add(subobj);


            string p2Pon = "Privacy Network active, internet access protected";
            subobj = new ScannerObject(0,
                                       p2Pon,
                                        ScannerObject.ScannState.OK);

            subobj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                ScannerObject o = s as ScannerObject;

                // p[0] bool
                if (!(bool)p[0])
                {
                    o.CurrentState = ScannerObject.ScannState.PROBLEM;
                    o.ThreatsCount = 1;
                    o.PostTitle = "NOT SET";
                }
                else
                {
                    o.CurrentState = ScannerObject.ScannState.OK;
                    o.ThreatsCount = 0;
                    o.PostTitle = "OK";
                }
            });

            obj.Children.Add(subobj);


            string ipRestrictions = "Lifted IP-based access restrictions";
            subobj = new ScannerObject(0,
                                       ipRestrictions,
                                        ScannerObject.ScannState.OK);


            subobj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                ScannerObject o = s as ScannerObject;

                // p[0] bool
                if (!(bool)p[0])
                {
                    o.CurrentState = ScannerObject.ScannState.PROBLEM;
                    o.ThreatsCount = 1;
                    o.PostTitle = "NOT SET";
                }
                else
                {
                    o.CurrentState = ScannerObject.ScannState.OK;
                    o.ThreatsCount = 0;
                    o.PostTitle = "OK";
                }
            });

            obj.Children.Add(subobj);


            string lan = "Local and external network traffic separation";
            subobj = new ScannerObject(0,
                                       lan,
                                        ScannerObject.ScannState.OK);

            subobj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                ScannerObject o = s as ScannerObject;

                // p[0] bool
                if (!(bool)p[0])
                {
                    o.CurrentState = ScannerObject.ScannState.PROBLEM;
                    o.ThreatsCount = 1;
                    o.PostTitle = "NOT SET";
                }
                else
                {
                    o.CurrentState = ScannerObject.ScannState.OK;
                    o.ThreatsCount = 0;
                    o.PostTitle = "OK";
                }
            });

            obj.Children.Add(subobj);

            
            scannerObjects.Add(obj);
            #endregion

            #region BELRITIX PRO FEATURES
            string feat = "BelriTix Pro Features";
            // Parent of the paid feature checks; only the first of them depends on the inputs, and
            // the rest report fixed values.
            obj = new ScannerObject(0,
                                    feat,
                                    ScannerObject.ScannState.OK);

            string prov = "Unlimited Privacy Network access";
            subobj = new ScannerObject(0,
                                       prov,
                                        ScannerObject.ScannState.OK);

            subobj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                ScannerObject o = s as ScannerObject;

                // Needs both the connected flag and a PRO license; the p[1] null test comes before
                // the cast, so a null license falls into the else branch and is never
                // dereferenced.
                if ((bool)p[0]  && p[1] != null
                    && ((IPProtector.Objects.License)p[1]).Type == IPProtector.Objects.License.Types.PRO)
                {
                    o.CurrentState = ScannerObject.ScannState.OK;
                    o.ThreatsCount = 0;
                    o.PostTitle = "OK";
                }
                else
                {
                    o.CurrentState = ScannerObject.ScannState.PROBLEM;
                    o.ThreatsCount = 1;
                    o.PostTitle = "NOT SET";
                }
            });

            obj.Children.Add(subobj);

            string ipCountry = "Choosing your country IP address";
            subobj = new ScannerObject(0,
                                       ipCountry,
                                        ScannerObject.ScannState.OK);

            subobj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                // available in the future
                ScannerObject o = s as ScannerObject;

                // The command is assigned again on every run; invoking it looks up an Action<bool>
                // registered under the name MainView_ShiftRight and calls it with false.
                o.executeCommand = new DelegateCommand(delegate()
                {
                    Action<bool> shiftRight = Utils.Resolve<Action<bool>>("MainView_ShiftRight");
                    // If nothing is registered under that name, invoking the command does nothing.
                    if (shiftRight != null)
                        shiftRight(false);
                });

                // Reported as not available and never counted as a problem, whatever the connected
                // flag or license.
                o.CurrentState = ScannerObject.ScannState.NOT_AVAILABLE;
                o.ThreatsCount = 0;
                o.PostTitle = "Soon - details";

                o.SelectableIPWith = 50;
            });

            obj.Children.Add(subobj);



            string conceal = "Disguising your operation system and browser";
            subobj = new ScannerObject(0,
                                       conceal,
                                        ScannerObject.ScannState.OK);

            // This and the next four checks ignore p entirely and always report NOT_AVAILABLE with
            // "Soon" and no problem.
            subobj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                //  feature not available
                ScannerObject o = s as ScannerObject;
                o.CurrentState = ScannerObject.ScannState.NOT_AVAILABLE;
                o.ThreatsCount = 0;
                o.PostTitle = "Soon";
            });

            obj.Children.Add(subobj);


            string gamesNetwork = "Private games network creation";
            subobj = new ScannerObject(0,
                                       gamesNetwork,
                                        ScannerObject.ScannState.OK);

            subobj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                //  feature not available
                ScannerObject o = s as ScannerObject;
                o.CurrentState = ScannerObject.ScannState.NOT_AVAILABLE;
                o.ThreatsCount = 0;
                o.PostTitle = "Soon";

            });

            obj.Children.Add(subobj);




            string timerBasedAutochange = "Time-based IP address autochange";
            subobj = new ScannerObject(0,
                                       timerBasedAutochange,
                                        ScannerObject.ScannState.OK);


            subobj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                 ScannerObject o = s as ScannerObject;
                 o.CurrentState = ScannerObject.ScannState.NOT_AVAILABLE;
                 o.ThreatsCount = 0;
                 o.PostTitle = "Soon";

            });

            obj.Children.Add(subobj);


            string video =  "Streaming video optimalization";

            subobj = new ScannerObject(0,
                                       video,
                                        ScannerObject.ScannState.OK);

            subobj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                ScannerObject o = s as ScannerObject;
                o.CurrentState = ScannerObject.ScannState.NOT_AVAILABLE;
                o.ThreatsCount = 0;
                o.PostTitle = "Soon";

            });

            obj.Children.Add(subobj);

            string encryptFolder = "EnCrypt - hidden files container";

            subobj = new ScannerObject(0,
                                       encryptFolder,
                                        ScannerObject.ScannState.OK);

            subobj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                //available in the future
                ScannerObject o = s as ScannerObject;
                o.CurrentState = ScannerObject.ScannState.NOT_AVAILABLE;
                o.ThreatsCount = 0;
                o.PostTitle = "Soon";

            });

            obj.Children.Add(subobj);


            scannerObjects.Add(obj);
            #endregion

            #region BELRITIX PRO LICENSE
            string proLicense = "Your BelriTix PRO license";

            obj = new ScannerObject(0,
                                    proLicense,
                                    ScannerObject.ScannState.OK);

            // Starts from Valid/OK and changes to a problem only when the license is missing or is
            // not PRO.
            obj.OnUpdate += new ScanPropertyEventHandler(delegate(object s, object[] p)
            {
                ScannerObject o = s as ScannerObject;

                o.PostTitle = "Valid";
                o.CurrentState = ScannerObject.ScannState.OK;
                o.ThreatsCount = 0;

                // A PRO license keeps the OK result; the expiry date is not checked on this path.
                if (p[1] != null && ((IPProtector.Objects.License)p[1]).Type == IPProtector.Objects.License.Types.PRO)
                {
                    o.CurrentState = ScannerObject.ScannState.OK;
                    o.ThreatsCount = 0;
                    o.PostTitle = "Valid";
                }
                else
                {
                    // Only non-PRO licenses get a command, and it calls the same resolved action
                    // with true instead of false.
                    o.executeCommand = new DelegateCommand(delegate()
                    {
                        Action<bool> shiftRight = Utils.Resolve<Action<bool>>("MainView_ShiftRight");
                        if (shiftRight != null)
                            shiftRight(true);
                    });

                    // Example: a null license ends here as Invalid with one problem and skips the
                    // expiry check below, because p[1] is null.
                    o.CurrentState = ScannerObject.ScannState.PROBLEM;
                    o.ThreatsCount = 1;
                    o.PostTitle = "Invalid";

                    // Only a FREE license can change the title to Expired; any other non-PRO type
                    // stays Invalid.
                    if (p[1] != null && ((IPProtector.Objects.License)p[1]).Type == IPProtector.Objects.License.Types.FREE)
                    {
                        DateTime expDate = DateTime.MaxValue;
                        // The expiration date is stored as a string and parsed with the current
                        // culture's date rules.
                        DateTime.TryParse(((IPProtector.Objects.License)p[1]).ExpirationDate, out expDate);

                        // Example: an expiration date that parses to a day before today changes
                        // the title from Invalid to Expired, and the state stays PROBLEM with one
                        // problem.
                        if (expDate < DateTime.Now)
                        {
                            o.PostTitle = "Expired";
                        }
                    }
                }
            });

            scannerObjects.Add(obj);
        #endregion

        #endregion

        #endregion

            // The list goes back to the constructor, which stores it and takes its count as the
            // progress divisor.
            return scannerObjects;
        }

    }
}
