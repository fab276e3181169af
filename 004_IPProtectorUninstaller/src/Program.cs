/*
 * Uninstalls the application in two stages, chosen by the first argument, with the MSI product
 * code as the second argument. With -c it copies its own executable into the user's temp folder,
 * launches that copy with -u and the same product code, and exits without waiting. With -u it
 * reads the install directory and an optional driver product code from HKLM. It then runs a quiet
 * msiexec removal for each code that parses as a GUID, and deletes the shared data folder, the
 * company registry tree and the install directory. Each step swallows its exceptions, so a failure
 * only skips that step.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;

namespace IPProtectorUninstaller
{
    class Program
    {
        /// <summary>
        /// Command-line parameters
        /// (Always first param) args[0] - 'c'(only copy), 'u'(only uninstall)
        /// arg[1] - MSI Product Code.
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            // With fewer than two arguments, or a first argument other than -c or -u, nothing
            // happens and the process exits.
            if (args.Length > 1)
            {
                if (args[0] == "-c") // only copy uninstaller to Temp folder and start that process with '-u' argument.
                {
                    string fileName_WOE = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                    // For an assembly named Setup this gives Setup.exe, so the temp copy keeps the
                    // running executable's file name.
                    string fileName = fileName_WOE + ".exe";
                    string tempPath = Path.GetTempPath(); // folder C:\Users\<username>\AppData\Local\Temp\\ for 7, 8; C:\Users\<username>\AppData\Local\Temp for XP.
                    string outFile = Path.Combine(tempPath, fileName);
                    // File.Copy below is called without overwrite and throws if the target exists,
                    // so a leftover copy is removed first. If that delete fails, for example
                    // because an earlier copy is still running, the program quits.
                    if (File.Exists(outFile))
                    {
                        try
                        {
                            File.Delete(outFile);
                        }
                        catch
                        {
                            return;
                        }
                    }

                    try // Copy Uninstaller to Temp folder.
                    {
                        File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location, outFile);
                    }
                    catch
                    {
                        return;
                    }

                    try // Start IPProtectorUninstaller with '-u' argument from Temp folder.
                    {
                        Process newProcess = new Process();
                        // Quotes are stripped from the product code and it is wrapped in one pair,
                        // so it reaches the copy as a single args[1]. For example, {ABC} becomes
                        // -u "{ABC}". The parent process does not wait for the child.
                        newProcess.StartInfo = new ProcessStartInfo(outFile, "-u \"" + args[1].Replace("\"", "") + "\"");
                        newProcess.StartInfo.WorkingDirectory = tempPath;
                        newProcess.Start();
                    }
                    catch
                    {
                    }
                }
                else if (args[0] == "-u") // uninstall IPProtector
                {
                    System.Console.WriteLine("Uninstalling RiccoVPN application...\nDo not close this window please...");

                    #region Find Registry Values
                    string mainSubKey = @"Software";                // HKLM\Software registry folder.
                    string companySubKey = @"dalraTra";             // HKLM\Software\dalraTra   registry folder.
                    string ipProtectorSubKey = @"Ricco";            // HKLM\Software\dalraTra\Ricco  registry folder.
                    string AppBaseDirKey = @"AppBaseDir";           // HKLM\Software\dalraTra\Ricco value name.
                    string drProductCodeKey = @"driverInstallerId"; // HKLM\Software\dalraTra\Ricco value name.
                    string drProductCode = null;                    // Found Driver MSIProduct code.
                    string appBaseDir = null;                       // Found IPProtector base dir.

                    RegistryKey rkHKLM_Software = null; // HKLM\mainSubKey      - Software
                    RegistryKey rkHKLM_Company = null;  // HKLM\Software\companySubKey - dalraTra
                    RegistryKey rkHKLM_Ricco = null;    // HKLM\Software\dalraTra\ipProtectorSubKey - Ricco

                    // Both values are read here, before the company tree is deleted further down.
                    // A missing key makes OpenSubKey return null and the next call throw, which
                    // leaves the value null.
                    try // Find AppBaseDir
                    {
                        rkHKLM_Software = Registry.LocalMachine.OpenSubKey(mainSubKey);
                        rkHKLM_Company = rkHKLM_Software.OpenSubKey(companySubKey);
                        rkHKLM_Ricco = rkHKLM_Company.OpenSubKey(ipProtectorSubKey);
                        // The as cast yields null when the value is absent or is not a string.
                        appBaseDir = rkHKLM_Ricco.GetValue(AppBaseDirKey) as string;
                    }
                    catch (Exception)
                    {
                        appBaseDir = null;
                    }
                    finally
                    {
                        if (rkHKLM_Ricco != null) rkHKLM_Ricco.Close();
                        if (rkHKLM_Company != null) rkHKLM_Company.Close();
                        if (rkHKLM_Software != null) rkHKLM_Software.Close();
                    }

                    // The same key chain is opened a second time so that a missing driver value
                    // cannot cancel the AppBaseDir result above, and the reverse.
                    try // Find Driver Product Code
                    {
                        rkHKLM_Software = Registry.LocalMachine.OpenSubKey(mainSubKey);
                        rkHKLM_Company = rkHKLM_Software.OpenSubKey(companySubKey);
                        rkHKLM_Ricco = rkHKLM_Company.OpenSubKey(ipProtectorSubKey);
                        drProductCode = rkHKLM_Ricco.GetValue(drProductCodeKey) as string;
                    }
                    catch (Exception)
                    {
                        drProductCode = null;
                    }
                    finally
                    {
                        if (rkHKLM_Ricco != null) rkHKLM_Ricco.Close();
                        if (rkHKLM_Company != null) rkHKLM_Company.Close();
                        if (rkHKLM_Software != null) rkHKLM_Software.Close();
                    }
                    #endregion Find Registry Values

                    // The driver code, when present, goes in first, so the driver is removed
                    // before the main product. args[1] is always added, even when it is empty.
                    System.Collections.Generic.List<string> productCodes = new System.Collections.Generic.List<string>();

                    if (!String.IsNullOrEmpty(drProductCode))
                    {
                        productCodes.Add(drProductCode); // Add OpenVPN WinTAP Driver MSI product Code.
                    }
                    productCodes.Add(args[1]); // Add IPProtector MSI product Code.

                    #region Uninstall IPProtector & OpenVPN WinTAP Driver
                    foreach (string productCode in productCodes)
                    {
                        Guid parsedProductCode;
                        // Only codes that parse as a GUID, with or without braces, reach the
                        // msiexec command line. Anything else is skipped without a message.
                        if (!Guid.TryParse(productCode, out parsedProductCode))
                        {
                            continue;
                        }

                        Process msiexec = new Process();
                        // /qn runs the removal with no user interface and /x uninstalls the given
                        // product. The exit code is not checked, so a failed removal still lets
                        // the deletions below run.
                        msiexec.StartInfo = new ProcessStartInfo("msiexec", "/qn /x " + productCode);
                        try
                        {
                            msiexec.Start();
                            // Waiting keeps the removals one at a time and finished before the
                            // files and registry keys are deleted below.
                            msiexec.WaitForExit();
                        }
                        catch(Exception)
                        {
                        }  
                    }
                    #endregion Uninstall IPProtector & OpenVPN WinTAP Driver

                    #region Delete IPProtector/Driver MSI files
                    string CommonAppDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                    string mainBackUpFolder = Path.Combine(CommonAppDataFolder, "IPProtector");
                    // Recursive delete removes the folder and everything under it. A locked file
                    // makes it throw, which can leave part of the folder behind.
                    if (Directory.Exists(mainBackUpFolder))
                    {
                        try
                        {
                            Directory.Delete(mainBackUpFolder, true);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    #endregion Delete IPProtector/Driver MSI files

                    #region Delete IPProtector Info Registry folders

                    #region Delete IPProtector SubKey from 'Software' registry folder.
                    try
                    {
                        // The key is opened writable because DeleteSubKeyTree needs write access
                        // on the parent. This removes the whole dalraTra tree, including the Ricco
                        // values read above.
                        rkHKLM_Software = Registry.LocalMachine.OpenSubKey(mainSubKey, true);
                        rkHKLM_Software.DeleteSubKeyTree(companySubKey);
                    }
                    catch(Exception)
                    {
                    }
                    finally
                    {
                        if (rkHKLM_Software != null) rkHKLM_Software.Close();
                    }
                    #endregion Delete IPProtector SubKey from 'Software' registry folder.

                    #endregion Delete IPProtector Info Registry folders

                    #region Delete IPProtector Folder in 'Program files' folder.
                    // appBaseDir was read from the registry earlier, so this still works after the
                    // registry tree is gone. A null, empty or nonexistent path skips the delete.
                    if (!string.IsNullOrEmpty(appBaseDir) && Directory.Exists(appBaseDir))
                    {
                        try
                        {
                            // If the executable running this code sits inside appBaseDir, it holds
                            // that file open. Running from the temp copy made by -c avoids that.
                            Directory.Delete(appBaseDir, true);
                        }
                        catch(Exception)
                        {
                        }
                    }
                    #endregion Delete IPProtector Folder in 'Program files' folder.
                }
            }
        } // Main()
    }
}
