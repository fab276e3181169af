/*
 * Manages plugin assemblies: it checks configured and newly downloaded files, loads each accepted
 * plugin into its own AppDomain, and exchanges protocol messages to set a code, check a license
 * and fetch new files. LoadPlugins first calls preLoadPlugins. That method tests files in a
 * throwaway domain, promotes accepted updated files into the Files section, saves the
 * configuration and returns the paths that are then loaded for real. Downloaded files go to a
 * temporary directory and are registered in both the updater configuration and the UpdatedFiles
 * section, so the next check pass handles them. PrepareUpdater picks an updater file from the
 * downloaded files, the existing copy, the app files or an embedded resource, in that order. The
 * service is a lazily created singleton reached through Instance.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using IPProtector.Properties;
using IPProtectorCommon;
using IPProtectorCommon.Protocol;
using IPProtectorUpdateConfiguration;
using IPProtectorCommon.Tools;
using System.Text;
using System.Security.Cryptography;

namespace IPProtector.Models
{
    /// <summary>
    /// Result of one command exchange: Description holds the last status text read, and Values
    /// carries named results such as "IsSetCodeSuccess", "IsNewFiles" or the license parameters
    /// copied by CheckLicense.
    /// </summary>
    internal class CommandResponses
    {
        internal string Description;
        internal short Status; // 0 - failed get any response, 1 - success
        internal Dictionary<string, object> Values;
    }

    /// <summary>
    /// Singleton implementation of IPluginService; it keeps the loaded plugins, the AppDomains that
    /// host them and the names of dependencies that have already been checked.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    internal class PluginService : IPluginService
    {
        /// <summary>
        /// Loaded plugins keyed by the simple name of the assembly they came from; when one
        /// assembly has two Plugin subclasses, the one created last replaces the first under that
        /// key.
        /// </summary>
        Dictionary<string, Plugin> pluginList;
        static PluginService instance = null;
        /// <summary>
        /// Domains that host at least one plugin; UnloadPlugins unloads every domain here and
        /// empties the list.
        /// </summary>
        private List<AppDomain> pluginsAppDomains;
        /// <summary>
        /// Full names of referenced assemblies already visited by checkAssemblyDependencies; the
        /// list is never cleared, so an assembly checked once is skipped on every later walk.
        /// </summary>
        private List<string> checkedAssemblies;

        #region IPluginService Members
        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public static IPluginService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new PluginService();
                }
                return instance;
            }
        }

        public List<string> PluginsNamesList
        {
            get
            {
                // Returns a new list of the keys, so changing it does not touch pluginList; its
                // order is the dictionary's enumeration order, which SetPro depends on when it
                // takes the first entry.
                return pluginList.Keys.ToList();
            }
        }
        #endregion

        /// <summary>
        /// Private, so instances come only from Instance; all three collections start empty.
        /// </summary>
        private PluginService()
        {
            checkedAssemblies = new List<string>();
            pluginList = new Dictionary<string, Plugin>();
            pluginsAppDomains = new List<AppDomain>();
        }

        /// <summary>
        /// Tests configured files in a temporary domain and returns the full paths of plugin
        /// assemblies that passed. Updated files that pass are merged into the Files section
        /// through SetElement, and both sections are saved before returning, even when nothing was
        /// tested.
        /// </summary>
        private List<string> preLoadPlugins()
        {

            IConfiguration configuration = Utils.Resolve<IConfiguration>();
            FilesCollection filesConfig = configuration.Files;
            FilesCollection updatedFilesConfig = configuration.UpdatedFiles;
            
            // Create check domain =============================================================
            List<string> pluginFilePathsToLoad = new List<string>();
            // The check domain is built only when at least one section has entries; otherwise an
            // info message is logged and an empty list is returned.
            if (
                (updatedFilesConfig != null && updatedFilesConfig.Count > 0) ||
                (filesConfig != null && filesConfig.Count > 0)
                )
            {
                AppDomainSetup checkDomainSetup = new AppDomainSetup();
                // Loading by AssemblyName in this domain probes from the current directory, so
                // plugin files must be reachable from there.
                checkDomainSetup.ApplicationBase = System.Environment.CurrentDirectory;

                AppDomain checkDomain = AppDomain.CreateDomain("PluginsTestDomain", AppDomain.CurrentDomain.Evidence, checkDomainSetup);

                Assembly assemblyToLoad = null;
                AssemblyName assemblyNameToLoad = null;
                string pluginFullFileName = null;
                // Assemblies accepted in the updated-files pass, keyed by simple name, so the
                // Files pass can reuse them instead of testing and loading them again.
                Dictionary<string, Assembly> alredyLoadedAssmblies = new Dictionary<string, Assembly>();
                
                // Test updated assemblies ==================================================
                foreach (FileElement fileOfUpdatedFileConfig in updatedFilesConfig)
                {
                    try
                    {
                        // Updated files are tested first, so an accepted file replaces its entry
                        // in Files before the Files pass below reads that section.
                        pluginFullFileName = configuration.FilesPath + fileOfUpdatedFileConfig.FileName;
                        if (File.Exists(pluginFullFileName))
                        {
                            switch (fileOfUpdatedFileConfig.LogicType)
                            {
                                case (int)DictionaryLogicType.Assembly:
                                    assemblyNameToLoad = AssemblyName.GetAssemblyName(pluginFullFileName);
                                    // The signature check is off and the checksum check is on, so
                                    // a file passes only when its hash equals the Hash stored in
                                    // its config entry; a null Hash fails.
                                    if (checkAssembly(null, assemblyNameToLoad, fileOfUpdatedFileConfig, false, true))
                                    {
                                        assemblyToLoad = checkDomain.Load(assemblyNameToLoad);
                                        // An assembly file must also export a Plugin subclass to
                                        // be promoted; otherwise its entry stays only in
                                        // UpdatedFiles.
                                        if (checkAssemblyType(assemblyToLoad))
                                        {
                                            alredyLoadedAssmblies[assemblyNameToLoad.Name] = assemblyToLoad;

                                            // Update new file in file section
                                            filesConfig.SetElement(fileOfUpdatedFileConfig);
                                        }
                                    }
                                    break;
                                // Files of any other logic type are tested by path with the same
                                // checksum rule and promoted without being loaded.
                                default:
                                    // Update new file in file section
                                    if (checkAssembly(pluginFullFileName, null, fileOfUpdatedFileConfig, false, true))
                                    {
                                        filesConfig.SetElement(fileOfUpdatedFileConfig);
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            Logger.Instance.LogError("File (from updatedFilesConfig): " + pluginFullFileName + " dosen`t exsit!");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are caught per entry, so one unreadable or rejected file does
                        // not stop the rest of the list.
                        Logger.Instance.LogError(ex.Message);
                    }
                }

                // Test normal assemblies ===================================================
                foreach (FileElement fileOfFilesConfig in filesConfig)
                {
                    try
                    {
                        pluginFullFileName = configuration.FilesPath + fileOfFilesConfig.FileName;
                        if (File.Exists(pluginFullFileName))
                        {
                            // If this Files entry has the same Name as an entry still listed in
                            // UpdatedFiles, RemoveElement is called with it, so the pending update
                            // is not processed again on the next run.
                            if (updatedFilesConfig.GetElementByBame(fileOfFilesConfig.Name) != null)
                            {
                                updatedFilesConfig.RemoveElement(fileOfFilesConfig);
                            }

                            // Only entries with the Assembly logic type become plugin candidates;
                            // every other logic type is skipped here.
                            switch (fileOfFilesConfig.LogicType)
                            {
                                case (int)DictionaryLogicType.Assembly:
                                    assemblyToLoad = null;
                                    assemblyNameToLoad = AssemblyName.GetAssemblyName(pluginFullFileName);
                                    // Example: if "Foo" was accepted in the updated pass, the
                                    // Files entry for Foo reuses that Assembly object and skips
                                    // checkAssembly.
                                    if (alredyLoadedAssmblies.ContainsKey(assemblyNameToLoad.Name))
                                    {
                                        assemblyToLoad = alredyLoadedAssmblies[assemblyNameToLoad.Name];
                                    }
                                    else
                                    {
                                        if (checkAssembly(null, assemblyNameToLoad, fileOfFilesConfig, false, true))
                                        {
                                            assemblyToLoad = checkDomain.Load(assemblyNameToLoad);
                                            if (!checkAssemblyType(assemblyToLoad))
                                            {
                                                Logger.Instance.LogError("Invalid plugin assembly: " + assemblyNameToLoad.Name + " - loded from: " + pluginFullFileName);
                                                assemblyToLoad = null;
                                            }
                                        }
                                    }
                                    // A null here means the checksum failed or no Plugin subclass
                                    // was exported; only a non-null result adds the path.
                                    if (assemblyToLoad != null)
                                    {
                                        pluginFilePathsToLoad.Add(pluginFullFileName);
                                    }
                                    else
                                    {
                                        Logger.Instance.LogError("Invalid assembly: " + fileOfFilesConfig.Name);
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            Logger.Instance.LogError("File (from filesConfig): " + pluginFullFileName + " dosen`t exsit!");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogError(ex.Message);
                    }
                }

                alredyLoadedAssmblies.Clear();
                // Unloading the check domain drops the assemblies loaded for testing; LoadPlugins
                // loads each accepted file again in a domain of its own.
                AppDomain.Unload(checkDomain);
            }
            else
            {
                Logger.Instance.LogInfo("Nie można załadować pluginów - lista plików jest pusta!");
            }
            
            // Save changes ===========================================================
            configuration.Files = filesConfig;
            // Both sections are written back even when the check domain was skipped, so the
            // removals and promotions above are persisted by SaveConfiguration.
            configuration.UpdatedFiles = updatedFilesConfig;
            configuration.SaveConfiguration();

            return pluginFilePathsToLoad;
        }

        /// <summary>
        /// Walks referenced assemblies recursively in the given domain and returns false at the
        /// first dependency that fails. A dependency passes when its own references pass and its
        /// file either has a valid signature per Utils.CheckFileSignature or has a hash equal to
        /// the Hash of some entry in registeredFiles.
        /// </summary>
        private bool checkAssemblyDependencies(Assembly assembly, FilesCollection registeredFiles, AppDomain domaninForTest)
        {
            bool result = true;
            string fileHash;
            string referencedFileName = null;
            Assembly referencedAssembly;
            var assemblyNames = assembly.GetReferencedAssemblies();
            foreach (AssemblyName assemblyName in assemblyNames)
            {
                referencedAssembly = domaninForTest.Load(assemblyName);
                // A reference without a CodeBase, or whose file is missing, is not checked and
                // leaves result true.
                if (referencedAssembly.CodeBase != null && referencedAssembly.CodeBase != string.Empty)
                {
                    referencedFileName = referencedAssembly.Location;
                    if (File.Exists(referencedFileName) == true)
                    {
                        // The full name is recorded before recursing, which stops a cycle between
                        // assemblies from recursing forever.
                        if (!checkedAssemblies.Contains(referencedAssembly.FullName))
                        {
                            checkedAssemblies.Add(referencedAssembly.FullName);
                            // Children are checked before this assembly's own signature, so a
                            // failure deeper in the tree ends the walk without hashing this file.
                            result = checkAssemblyDependencies(referencedAssembly, registeredFiles, domaninForTest);
                            if (!result)
                            {
                                break;
                            }
                            else if (!Utils.CheckFileSignature(referencedFileName))
                            {
                                fileHash = Utils.GetHash(null, referencedFileName);
                                if (!registeredFiles.OfType<FileElement>().Any(f => f.Hash == fileHash))
                                {
                                    result = false;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Runs each enabled check and combines the results with AND: the signature check sets
        /// result outright, and the checksum, version and interface checks can then only turn it
        /// false. Example: checkSignature false and checkChecksum true with a matching hash gives
        /// true; the same call with a null Hash in fileConfigObject leaves isValidChecksum false
        /// and returns false.
        /// </summary>
        private bool checkAssembly(string assemblyFilePath = null, AssemblyName assemblyName = null, FileElement fileConfigObject = null, bool checkSignature = true, bool checkChecksum = true, bool checkVersion = false, bool checkInterface = false)
        {
            bool isValidSignature = false;
            bool isValidChecksum = false;
            bool isValidVersionNr = false;
            bool isValidType = false;
            bool result = true;

            // Without a usable file path, the path is taken from the CodeBase URI of assemblyName,
            // which is what lets preLoadPlugins pass only a name.
            if (
                (assemblyFilePath == null || assemblyFilePath == string.Empty || !File.Exists(assemblyFilePath))
                )
            {
                if (assemblyName != null)
                {
                    if (assemblyName.CodeBase != null && assemblyName.CodeBase != string.Empty)
                    {
                        assemblyFilePath = new Uri(assemblyName.CodeBase).LocalPath;
                    }
                    else
                    {
                        assemblyFilePath = null;
                    }
                }
            }

            // Check signature
            if (checkSignature && assemblyFilePath != null)
            {
                if (Utils.CheckFileSignature(assemblyFilePath))
                {
                    isValidSignature = true;
                }
                else
                {
                    isValidSignature = false;
                    Utils.Resolve<ILogger>().LogInfo("File: " + assemblyFilePath + " has invalid signature!");
                }
            }

            // Check checksum
            if (checkChecksum && assemblyFilePath != null && fileConfigObject != null && fileConfigObject.Hash != null)
            {
                // The stored Hash must match the string from Utils.GetHash exactly, including case
                // and format.
                string checkSum = Utils.GetHash(null, assemblyFilePath);

                isValidChecksum = fileConfigObject.Hash == checkSum;
                if (isValidChecksum)
                {
                    Logger.Instance.LogInfo("File: " + assemblyFilePath + " has valid checksum.");
                }
                else
                {
                    Logger.Instance.LogError("File: " + assemblyFilePath + " has invalid checksum: " + checkSum);
                }
            }


            // Check others
            if (checkVersion || checkInterface)
            {
                // The version and interface checks need an AssemblyName; if none was given and the
                // path is unusable, result is set to false.
                if (assemblyName == null)
                {
                    if (assemblyFilePath != null && assemblyFilePath != string.Empty && File.Exists(assemblyFilePath))
                    {
                        assemblyName = AssemblyName.GetAssemblyName(assemblyFilePath);
                    }
                    else
                    {
                        result = false;
                    }
                }
            }

            if (assemblyName != null)
            {
                // Check Version
                if (checkVersion && fileConfigObject != null)
                {
                    isValidVersionNr = (assemblyName.Version.ToString() == fileConfigObject.VersionNr);
                }

                // Check interface
                if (checkInterface)
                {
                    // The interface check loads the assembly into a short-lived domain and unloads
                    // that domain right after reading its exported types.
                    AppDomainSetup checkDomainSetup = new AppDomainSetup();
                    checkDomainSetup.ApplicationBase = System.Environment.CurrentDirectory;

                    AppDomain checkDomain = AppDomain.CreateDomain("CheckAssemblyInterfaceDomain", AppDomain.CurrentDomain.Evidence, checkDomainSetup);

                    Assembly checkAssembly = checkDomain.Load(assemblyName);

                    isValidType = checkAssemblyType(checkAssembly);

                    AppDomain.Unload(checkDomain);
                }
            }

            // Without checkSignature, result keeps its earlier value (true, or false from the
            // missing-name case) as the start of the AND chain.
            if (checkSignature)
            {
                result = isValidSignature;
            }

            if (checkChecksum)
            {
                result = (result == false ? false : isValidChecksum);
            }

            if (checkVersion)
            {
                result = (result == false ? false : isValidVersionNr);
            }

            if (checkInterface)
            {
                result = (result == false ? false : isValidType);
            }

            return result;
        }

        /// <summary>
        /// True when any exported type derives from Plugin, directly or further down; Plugin itself
        /// does not count, because IsSubclassOf excludes the type itself.
        /// </summary>
        private bool checkAssemblyType(Assembly assembly)
        {
            bool isValid = false;
            Type assemblyType = typeof(Plugin);

            try
            {
                foreach (Type type in assembly.GetExportedTypes())
                {
                    if (type.IsSubclassOf(assemblyType))
                    {
                        isValid = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors while listing exported types, such as a dependency that cannot be
                // resolved, are logged and the assembly counts as invalid.
                Logger.Instance.LogError(ex.Message);
            }

            return isValid;
        }

        /// <summary>
        /// Loads every path returned by preLoadPlugins into a separate AppDomain named after the
        /// assembly, creates one instance of each exported Plugin subclass and stores it in
        /// pluginList. When the returned list is empty, nothing happens and pluginList keeps its
        /// content.
        /// </summary>
        public void LoadPlugins()
        {
            List<string> pluginPathFilesToLoad = preLoadPlugins();
            if (pluginPathFilesToLoad != null && pluginPathFilesToLoad.Count > 0)
            {
                AssemblyName PluginAssemblyName = null;
                Assembly CreatedAssembly = null;
                Type assemblyType = typeof(Plugin);

                // Cleared only after preLoadPlugins has returned paths; pluginsAppDomains is left
                // as it is here.
                pluginList.Clear();

                AppDomainSetup domaininfo = new AppDomainSetup();
                domaininfo.ApplicationBase = System.Environment.CurrentDirectory;

                AppDomain PluginDomain;

                foreach (string pluginFilePath in pluginPathFilesToLoad)
                {
                    Logger.Instance.LogInfo("Creating assembly from file: " + pluginFilePath);
                    PluginDomain = null;

                    try
                    {
                        PluginAssemblyName = AssemblyName.GetAssemblyName(pluginFilePath);
                        
                        //Create new domain for plugin and load assembly into it
                        PluginDomain = AppDomain.CreateDomain(PluginAssemblyName.Name + "Domain", AppDomain.CurrentDomain.Evidence, domaininfo);
                        // Unhandled exceptions raised inside the plugin domain are routed to
                        // Utils.CatchUnhandledException.
                        PluginDomain.UnhandledException += new UnhandledExceptionEventHandler(Utils.CatchUnhandledException);
                        CreatedAssembly = PluginDomain.Load(PluginAssemblyName);

                        foreach (Type assemblyObject in CreatedAssembly.GetExportedTypes())
                        {
                            if (assemblyObject.IsSubclassOf(assemblyType))
                            {
                                // A domain is added once, even when the assembly exports several
                                // Plugin subclasses.
                                if (!pluginsAppDomains.Contains(PluginDomain))
                                {
                                    pluginsAppDomains.Add(PluginDomain);
                                }
                                // The instance is created by the name returned from ToString();
                                // the "as" cast stores null under the key if the object cannot be
                                // treated as a Plugin.
                                pluginList[PluginAssemblyName.Name] = (CreatedAssembly.CreateInstance(assemblyObject.ToString()) as Plugin);

                                Logger.Instance.LogInfo("Added assembly to pluginList: " + PluginAssemblyName.Name);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Logs the full exception text, then continues with the next file.
                        Logger.Instance.LogError(e.ToString());
                    }

                    // A domain that holds no plugin is not kept.
                    if (PluginDomain != null && !pluginsAppDomains.Contains(PluginDomain))
                    {
                        // Also reached after a failure partway through loading: a domain created
                        // before the failure is unloaded here unless it was already registered,
                        // and PluginDomain stays null if GetAssemblyName threw.
                        AppDomain.Unload(PluginDomain);
                    }
                }
            }
        }

        /// <summary>
        /// Passes the flag, boxed as object, to the first plugin in PluginsNamesList; with no
        /// plugins loaded it does nothing.
        /// </summary>
        private void SetPro(bool state, string pluginName = "")
        {
            if (Instance.PluginsNamesList.Count > 0)
            {
                Instance.GetPluginByName(PluginService.Instance.PluginsNamesList[0]).SetPro((object)state);
            }
        }

        /// <summary>
        /// Unloads every hosting domain and empties the list; entries in pluginList are not
        /// removed.
        /// </summary>
        public void UnloadPlugins()
        {
            foreach (AppDomain pluginAppDomain in pluginsAppDomains)
            {
                AppDomain.Unload(pluginAppDomain);
            }
            pluginsAppDomains.Clear();
        }

        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        public Plugin GetPluginByName(string pluginName)
        {
            if (this.pluginList.Keys.Contains(pluginName) == true)
            {
                return this.pluginList[pluginName];
            }
            else
            {
                return null;
            }
        }
        
        /// <summary>
        /// Sends a "setCode" request and a "getFiles" request in one protocol message and reads
        /// each response by its id. Status becomes 1 only when the setCode response reports
        /// Success, and each of IsSetCodeSuccess and IsNewFiles is set only when its response is
        /// present.
        /// </summary>
        public CommandResponses SetCodeDownloadFiles(string codeValue)
        {

            CommandResponses commandResponse = new CommandResponses() { Description = "", Status = 0, Values = new Dictionary<string, object> () };

            // ----------------------------------
            // 1.  Lets create protocols Requests
            // ----------------------------------
            Protocol commFilesProtocol = new Protocol();

            // Set code
            Protocol.Request setCodeRequest = new Protocol.Request("setCode", "SetCode");
            setCodeRequest.Params.AddParam(new Protocol.Param("codeValue", codeValue));
            commFilesProtocol.AddRequest(setCodeRequest);

            // Get new plugin assemblies
            commFilesProtocol.AddRequest(prepareDownloadFilesRequest());

            // ***************************************************************
            // lets send protocol requests and let `s see what response we get
            // ***************************************************************
            Protocol commFilesResponseProtocol = Utils.Resolve<ICommunication>().SendReciveMessage(commFilesProtocol);
            // ***************************************************************

            if (commFilesResponseProtocol != null)
            {
                // Description starts from the protocol-level status and is replaced by the setCode
                // status text when that response exists.
                commandResponse.Description = commFilesResponseProtocol.ProtocolStatus.Description;

                // process received set code response
                Protocol.Response response = commFilesResponseProtocol.GetResponse("setCode");
                if (response != null)
                {
                    commandResponse.Description = response.Status.Description;
                    if (response.Status.State == Protocol.State.Success)
                    {
                        commandResponse.Values["IsSetCodeSuccess"] = true;
                        commandResponse.Status = 1;
                    }
                    else
                    {
                        commandResponse.Values["IsSetCodeSuccess"] = false;
                    }
                }

                // process received files response
                response = commFilesResponseProtocol.GetResponse("getFiles");
                if (response != null)
                {
                    // IsNewFiles is true when the response carries at least one value, even if
                    // none of those values is saved later.
                    if (response.Values != null && response.Values.Count > 0)
                    {
                        commandResponse.Values["IsNewFiles"] = true;
                    }
                    else
                    {
                        commandResponse.Values["IsNewFiles"] = false;
                    }
                    // Files are saved whether or not the code was accepted.
                    saveFilesFromResponse(response);
                }
            
            }

            return commandResponse;
        }

        /// <summary>
        /// Copies the parameters of the first value in the "checkLicense" response into Values by
        /// name; if one of them is "IsPro", it is cast to bool and passed on through SetPro. An
        /// exception while reading the response, such as an IsPro value that is not a bool, is
        /// logged, and the partly filled result is returned.
        /// </summary>
        public CommandResponses CheckLicense()
        {
            CommandResponses commandResponse = new CommandResponses() { Description = "", Status = 0, Values = new Dictionary<string, object>() };

            // ----------------------------------
            // 1.  Lets create protocol request
            // ----------------------------------
            Protocol protocol = new Protocol();

            Protocol.Request request = new Protocol.Request("checkLicense", "CheckLicense");
            protocol.AddRequest(request);

            Protocol commandResponseProtocol = Utils.Resolve<ICommunication>().SendReciveMessage(protocol);
            try
            {
                if (commandResponseProtocol != null)
                {
                    commandResponse.Description = commandResponseProtocol.ProtocolStatus.Description;

                    // process received responses
                    Protocol.Response response = commandResponseProtocol.GetResponse("checkLicense");
                    if (response != null)
                    {
                        commandResponse.Description = response.Status.Description;
                        if (response.Values != null && response.Values.Count > 0)
                        {
                            // Only the first value is read; any further values are ignored.
                            Protocol.Value value = response.Values.First<Protocol.Value>();
                            foreach (Protocol.Param param in value.Params.Values)
                            {
                                commandResponse.Values[param.Name] = param.Value;
                            }

                            if (commandResponse.Values.ContainsKey("IsPro"))
                            {
                                SetPro((bool)commandResponse.Values["IsPro"]);
                            }
                        }
                    }

                }
            }
            catch (System.Exception ex) 
            {
                Logger.Instance.LogError(ex.Message);
            }

            return commandResponse;
        }

        /// <summary>
        /// Asks for new files by sending the hashes of files already held; Status stays 0 here, and
        /// the outcome is reported through Description and IsNewFiles.
        /// </summary>
        public CommandResponses DownloadFiles()
        {
            CommandResponses commandResponse = new CommandResponses() { Description = "", Status = 0, Values = new Dictionary<string, object>() };

            // ----------------------------------
            // 1.  Lets create protocol request
            // ----------------------------------
            Protocol commFilesProtocol = new Protocol();
            Protocol.Request getFilesRequest = prepareDownloadFilesRequest();
            commFilesProtocol.AddRequest(getFilesRequest);

            Protocol commFilesResponseProtocol = Utils.Resolve<ICommunication>().SendReciveMessage(commFilesProtocol);

            if (commFilesResponseProtocol != null)
            {
                commandResponse.Description = commFilesResponseProtocol.ProtocolStatus.Description;

                // process received responses
                Protocol.Response response = commFilesResponseProtocol.GetResponse("getFiles");
                if (response != null)
                {
                    if (response.Values.Count > 0)
                    {
                        commandResponse.Values["IsNewFiles"] = true;
                    }
                    else
                    {
                        commandResponse.Values["IsNewFiles"] = false;
                    }
                    // Description ends with the getFiles status text, which replaces the
                    // protocol-level text.
                    commandResponse.Description = response.Status.Description;
                    saveFilesFromResponse(response);
                }
            }

            return commandResponse;
        }

        /// <summary>
        /// Builds the "getFiles" request. Its "filesHashes" parameter lists, joined by "$$", the
        /// stored Hash of every Files and UpdatedFiles entry whose file exists under FilesPath.
        /// Example: hashes A and B build "$$A$$B" in the loops, and removing the leading divider
        /// leaves "A$$B"; with no existing files the parameter is an empty string.
        /// </summary>
        private Protocol.Request prepareDownloadFilesRequest()
        {
            Protocol.Request getFilesRequest = new Protocol.Request("getFiles", "GetFiles");

            // Create hashes query
            string divider = "$$";
            StringBuilder hashesString = new StringBuilder();

            IConfiguration configuration = Utils.Resolve<IConfiguration>();
            string fullFileName;
            foreach (FileElement pluginFile in configuration.Files)
            {
                fullFileName = configuration.FilesPath + pluginFile.FileName;
                if (File.Exists(fullFileName))
                {
                    hashesString.Append(string.Format("{0}{1}", divider, pluginFile.Hash));
                }
            }

            foreach (FileElement updatingFile in configuration.UpdatedFiles)
            {
                fullFileName = configuration.FilesPath + updatingFile.FileName;
                if (File.Exists(fullFileName))
                {
                    hashesString.Append(string.Format("{0}{1}", divider, updatingFile.Hash));
                }
            }

            if (hashesString.Length > 0)
            {
                // Only the leading divider is removed; a hash present in both sections appears
                // twice.
                hashesString.Remove(0, divider.Length);
            }

            getFilesRequest.Params["filesHashes"] = hashesString.ToString();
            return getFilesRequest;
        }

        /// <summary>
        /// Writes each received file into the temporary directory. If at least one file was
        /// written, it replaces the updater's file list (status ToUpdate, destination the app base
        /// directory) and the UpdatedFiles section, and points FilesPath at the base directory.
        /// </summary>
        private bool saveFilesFromResponse(Protocol.Response response)
        {
            bool result = false;
            // Nothing is written when the application data directory does not exist.
            if (Directory.Exists(Utils.AppDataDir))
            {
                DirectoryInfo tmpDir = System.IO.Directory.CreateDirectory(Utils.AppDataTmpDir);
                if (response != null && tmpDir.Exists)
                {
                   
                    string fileVersionNr = null, tmpFileName = null, fileName = null, fileHash = null;
                    int fileDistributionType, fileLogicType;
                    byte[] fileData = null;
                    IPProtectorUpdateConfiguration.FilesCollection filesToUpdate = new IPProtectorUpdateConfiguration.FilesCollection();
                    FilesCollection updatedFiles = new FilesCollection();

                    IPProtectorUpdateConfiguration.FileElement fileElem;
                    FileElement updatedFileElem;
                    // tmpRoot ends with exactly one separator, so the prefix test below rejects a
                    // sibling directory such as "Tmp2" that only shares the leading characters.
                    string tmpRoot = tmpDir.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (Protocol.Value value in response.Values)
                    {
                        if (value.Params["fileName"] != null && value.BytesValue != null)
                        {
                            fileName = value.Params["fileName"] as string;
                            if (string.IsNullOrEmpty(fileName))
                            {
                                Utils.Resolve<ILogger>().LogError("Received file without a valid name.");
                                continue;
                            }
                            // GetFullPath resolves ".." segments, so a name such as "..\x.dll"
                            // lands outside tmpRoot and is skipped.
                            tmpFileName = Path.GetFullPath(Path.Combine(tmpDir.FullName, fileName));
                            if (!tmpFileName.StartsWith(tmpRoot, StringComparison.OrdinalIgnoreCase))
                            {
                                Utils.Resolve<ILogger>().LogError("Received file name points outside of Tmp dir: " + fileName);
                                continue;
                            }
                            fileVersionNr = value.Params["fileVersionNr"] as string;
                            // These direct int casts throw when a parameter is missing or is not a
                            // boxed int; the method has no catch, so the exception reaches its
                            // caller.
                            fileDistributionType = (int)value.Params["fileDistributionTypeId"];
                            fileLogicType = (int)value.Params["fileLogicTypeId"];
                            fileHash = value.Params["fileHash"] as string;

                            fileData = value.GetValue(value.IsCompressed);

                            Utility.SaveResource(tmpFileName, fileData);

                            // Only files that exist after SaveResource are registered; a failed
                            // write leaves the file out of both lists.
                            if (File.Exists(tmpFileName))
                            {
                                // files data for updater bridge
                                fileElem = new IPProtectorUpdateConfiguration.FileElement();
                                // The updater entry copies from the temporary directory into the
                                // base directory under the same name.
                                fileElem.SourcePath = tmpDir.FullName;
                                fileElem.SourceName = fileName;
                                fileElem.DestinationPath = AppDomain.CurrentDomain.BaseDirectory;
                                fileElem.DestinationName = fileName;

                                fileElem.LogicType = fileLogicType;
                                filesToUpdate.AddElement(fileElem);

                                // files data for Configuration
                                updatedFileElem = new FileElement();
                                // Name and FileName both hold the received name, so the lookups by
                                // Name in preLoadPlugins match this entry.
                                updatedFileElem.Name = fileName;
                                updatedFileElem.VersionNr = fileVersionNr;
                                updatedFileElem.FileName = fileName;
                                updatedFileElem.Hash = fileHash;
                                updatedFileElem.LogicType = fileLogicType;
                                updatedFiles.AddElement(updatedFileElem);
                            }
                        }
                    }

                    // When no file was written, both configurations keep their previous content.
                    if (filesToUpdate.Count > 0)
                    {
                        UConfiguration updaterConfiguration = Utils.Resolve<UConfiguration>();
                        updaterConfiguration.Files = filesToUpdate;
                        updaterConfiguration.Status = UpdaterConfiguration.State.ToUpdate;
                        updaterConfiguration.SaveFiles();


                        IConfiguration configuration = Utils.Resolve<IConfiguration>();
                        // UpdatedFiles is replaced, not merged, so entries from an earlier
                        // download that were still pending drop out.
                        configuration.UpdatedFiles = updatedFiles;
                        // FilesPath now points at the base directory, the updater's destination,
                        // so preLoadPlugins looks for the files there.
                        configuration.FilesPath = AppDomain.CurrentDomain.BaseDirectory;
                        configuration.SaveConfiguration();
                    }
                }
                else
                {
                    Utils.Resolve<ILogger>().LogError("Can`t create Tmp dir - " + Utils.AppDataTmpDir);
                    result = false;
                }
            }

            return result;
        }

        #region Updater methods 
        /// <summary>
        /// Makes sure an updater file exists at Utils.UpdaterMainFileFullName by trying sources in
        /// order: the downloaded starter, the existing file, the copy under FilesPath, then the
        /// embedded resource. Each hashed source must match the Hash of the Starter entry in its
        /// section, and each stage catches and logs its own errors so the next stage still runs.
        /// </summary>
        public void PrepareUpdater()
        {
            bool success = false;
            string hash = string.Empty;

            FileElement starterFileElement = null;

            try
            {
                // The first stage needs a Starter entry both in UpdatedFiles and in the updater
                // configuration read from its file; the source file named there is hashed and
                // compared with the UpdatedFiles Hash.
                if(Configuration.Instance.UpdatedFiles.OfType<FileElement>().Any(f => f.LogicType == (int)DictionaryLogicType.Starter))
                {
                    starterFileElement = Configuration.Instance.UpdatedFiles.OfType<FileElement>().First(f => f.LogicType == (int)DictionaryLogicType.Starter);

                    // Check config file
                    UConfiguration updaterConfig = new UConfiguration(Utils.UpdaterConfigFileFullName);
                    IPProtectorUpdateConfiguration.FileElement updConfFile = null;
                    if (updaterConfig.Files.OfType<IPProtectorUpdateConfiguration.FileElement>().Any(f => f.LogicType == (int)DictionaryLogicType.Starter))
                    {
                        updConfFile = updaterConfig.Files.OfType<IPProtectorUpdateConfiguration.FileElement>().First(f => f.LogicType == (int)DictionaryLogicType.Starter);
                        if (File.Exists(updConfFile.SourcePath + updConfFile.SourceName))
                        {
                            hash = Utils.GetHash(null, updConfFile.SourcePath + updConfFile.SourceName);

                            if (starterFileElement.Hash == hash)
                            {
                                Utils.CopyFile(updConfFile.SourcePath + updConfFile.SourceName, Utils.UpdaterMainFileFullName);
                                success = true;

                                Logger.Instance.LogInfo("Updater copied from updating files.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("Fail to trying set updater file (from UpdatedFiles): " + ex.Message);
            }

            // The second stage uses the Starter entry of the Files section instead.
            if (!success)
            {
                try
                {
                    FileElement filesElement = null;
                    if (Configuration.Instance.Files.OfType<FileElement>().Any(f => f.LogicType == (int)DictionaryLogicType.Starter))
                    {
                        filesElement = Configuration.Instance.Files.OfType<FileElement>().First(f => f.LogicType == (int)DictionaryLogicType.Starter);

                        // Check exist in app folder
                        if (File.Exists(Utils.UpdaterMainFileFullName))
                        {
                            // If the current updater file already has the expected hash, it is
                            // kept and nothing is copied.
                            hash = Utils.GetHash(null, Utils.UpdaterMainFileFullName);
                            if (filesElement.Hash == hash)
                            {
                                success = true;
                                Logger.Instance.LogInfo("Updater accepted without changing.");
                            }
                        }

                        // Check normal files config
                        if (!success && File.Exists(Configuration.Instance.FilesPath + filesElement.FileName))
                        {
                            // Otherwise the copy under FilesPath is hashed and copied over the
                            // updater file when it matches.
                            hash = Utils.GetHash(null, Configuration.Instance.FilesPath + filesElement.FileName);
                            if (filesElement.Hash == hash)
                            {
                                Utils.CopyFile(Configuration.Instance.FilesPath + filesElement.FileName, Utils.UpdaterMainFileFullName);
                                success = true;

                                Logger.Instance.LogInfo("Updater copied from app files.");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError("Fail trying to set updater file (from Files): " + ex.Message);
                }
            }

            if (!success)
            {
                try
                {
                    // Last resort, written without a hash check; a failure here is only logged,
                    // and the updater file stays as it was.
                    Utility.SaveResource(Utils.UpdaterMainFileFullName, IPProtector.Properties.Resources.PrivacyProtectorUpdater);
                    Logger.Instance.LogInfo("Updater restored from app.");
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError("Fail trying to set updater file (from Resources): " + ex.Message);
                }

            }
        }
        #endregion
    }

}
