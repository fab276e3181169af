/*
 * Unpacks driver files embedded in this assembly into a Driver folder under the current working
 * directory, choosing the x64 or x86 set by the operating system, then runs the bundled
 * DriverInstalator.exe with -i or -u to install or remove the driver. Install and UnInstall follow
 * one sequence: ExtractFiles pulls each name through Save, GetResource and SaveResource, the tool
 * is started with redirected output, and its printed line decides the result. Clean deletes the
 * unpacked files only when that output was neither OK nor FAILED, or when the tool could not
 * start. Install also copies the wodVPN pair into the system directory before running the tool,
 * and DriverIntallLaucherInstaller hooks both paths into a setup Installer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Configuration.Install;

namespace DriverIntallLaucher
{
    /// <summary>
    /// Holds only static members, and every path is built from Directory.GetCurrentDirectory, so
    /// results depend on the working directory at the time of the call.
    /// </summary>
    class DriverInstaller
    {
        /// <summary>
        /// 获取资源文件
        /// </summary>
        /// <param name="resourceName">资源文件名称</param>
        /// <param name="_assembly">默认为调用程序集</param>
        private static byte[] GetResource(string resourceName, Assembly _assembly = null)
        {
            byte[] resource = null;
            try
            {
                if (_assembly == null)
                {
                    // Save calls this from inside this class, so the calling assembly here is the
                    // one that holds the embedded files.
                    _assembly = Assembly.GetCallingAssembly();
                }

                var names = new List<string>(_assembly.GetManifestResourceNames());
                // Find returns the first manifest name containing resourceName anywhere, so a
                // prefixed name such as Namespace.Files.x64.netsf.inf matches Files.x64.netsf.inf;
                // no match gives null.
                string name = names.Find(_names => _names.Contains(resourceName));

                if (name != null && name != string.Empty)
                {
                    Stream stream = _assembly.GetManifestResourceStream(name);
                    // The whole resource goes into one buffer sized from the stream length.
                    resource = new byte[stream.Length];
                    stream.Read(resource, 0, resource.Length);
                    stream.Close();
                }
            }
            catch (System.Exception)
            {
            }
            // Null means no name matched or some step threw; the exception is swallowed, so
            // callers see only null.
            return resource;
        }

        /// <summary>
        /// 保存资源文件
        /// </summary>
        /// <param name="resourceFullPathName">目标文件完整路径</param>
        /// <param name="bytes">资源文件</param>
        private static bool SaveResource(string resourceFullPathName, byte[] bytes)
        {
            try
            {
                // The test is made on the full file path, so CreateDirectory on the parent runs
                // whenever that path is not itself a folder; creating an existing folder does
                // nothing.
                if (!Directory.Exists(resourceFullPathName))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(resourceFullPathName));
                }
                // FileMode.Create replaces any file of the same name.
                using (var fsObj = new FileStream(resourceFullPathName, FileMode.Create))
                {
                    fsObj.Write(bytes, 0, bytes.Length);
                }
            }
            catch (System.Exception)
            {
                // Any failure reports false, including a null bytes array from a missing resource.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Files unpacked for installation; Install extracts all of them and passes the same list
        /// to Clean.
        /// </summary>
        private static string[] FileList = new[]
                                         { "DriverInstalator.exe",
                                            "msvcr100d.dll",
                                            "NetCfgLib.dll",
                                            "netsf.cat",
                                            "netsf.inf",
                                            "netsf_m.cat",
                                            "netsf_m.inf",
                                            "PPFlt.sys",
                                            "wodVPN.dll",
                                            "wodVPN.ocx"
                                         };

        /// <summary>
        /// Resource keys are built as Files.&lt;arch&gt;.&lt;name&gt;, so for netsf.inf on a 64-bit
        /// OS the key is Files.x64.netsf.inf, saved as netsf.inf in saveDirectory.
        /// </summary>
        private static bool ExtractFiles(string saveDirectory, string[] fileList)
        {
            var driverFiles = new StringBuilder();
            driverFiles.Append("Files.");

            // This tests the OS, not the process, so a 32-bit process on 64-bit Windows still gets
            // the x64 set.
            if (Environment.Is64BitOperatingSystem)
            {
                driverFiles.Append("x64.");
            }
            else
            {
                driverFiles.Append("x86.");
            }

            // Each file is written to the same driver folder. The first file that cannot be saved
            // ends the extraction with false.
            foreach (string file in fileList)
            {
                if (!Save(driverFiles.ToString(), saveDirectory, file))
                {
                    return false;
                }
            }
            return true;
        }
        public static bool Install()
        {
            // For a working directory of C:\App the files go to C:\App\Driver.
            string currentDirectory = Directory.GetCurrentDirectory() + @"\Driver";
            if (!ExtractFiles(currentDirectory, FileList))
            {
                return false;
            }

            // Both copies overwrite existing files in the system directory; an exception from
            // File.Copy is not caught here and leaves this method.
            File.Copy(currentDirectory + @"\wodVPN.ocx", Path.Combine(Environment.SystemDirectory, @"wodVPN.ocx"), true);
            File.Copy(currentDirectory + @"\wodVPN.dll", Path.Combine(Environment.SystemDirectory, @"wodVPN.dll"), true);

            var psInfo = new ProcessStartInfo();
            psInfo.Verb = "runas";
            psInfo.FileName = Path.Combine(currentDirectory, @"DriverInstalator.exe");
            psInfo.Arguments = @"-i";
            psInfo.CreateNoWindow = true;
            // UseShellExecute must be false for the output redirection that the result check below
            // reads.
            psInfo.UseShellExecute = false;
            psInfo.RedirectStandardOutput = true;
            bool started = true;
            try
            {
                using (var proc = Process.Start(psInfo))
                {
                    // ReadToEnd blocks until the tool closes its output. The tool prints its result as
                    // one line; only "OK" or "FAILED" (without the line break) returns here, and those
                    // paths skip Clean, so the unpacked files stay on disk.
                    string result = proc.StandardOutput.ReadToEnd().TrimEnd('\r', '\n');
                    if (result == "OK")
                    {
                        return true;
                    }
                    else if (result == "FAILED")
                    {
                        return false;
                    }

                    // This is reached only when the output was neither exact value. The call then
                    // still ends in Clean and returns true; a tool that cannot be started returns false.
                    proc.WaitForExit();
                }
            }
            catch (Win32Exception)
            {
                // Process.Start throws Win32Exception when the tool cannot be launched; the method
                // then cleans up and returns false.
                started = false;
            }
            Clean(currentDirectory, FileList);
            return started;
        }

        /// <summary>
        /// Uninstalling needs only the tool and its two libraries, so just these three are unpacked
        /// and later deleted.
        /// </summary>
        private static string[] UnInstallFileLisnt = new[]
                                         { "DriverInstalator.exe",
                                            "msvcr100d.dll",
                                            "NetCfgLib.dll"
                                         };

        /// <summary>
        /// Same sequence as Install, with the -u argument and without the system-directory copies.
        /// </summary>
        public static bool UnInstall()
        {
            string currentDirectory = Directory.GetCurrentDirectory() + @"\Driver";
            if (!ExtractFiles(currentDirectory, UnInstallFileLisnt))
            {
                return false;
            }

            var psInfo = new ProcessStartInfo();
            psInfo.Verb = "runas";
            psInfo.FileName = Path.Combine(currentDirectory, @"DriverInstalator.exe");
            psInfo.Arguments = @"-u";
            psInfo.CreateNoWindow = true;
            psInfo.UseShellExecute = false;
            psInfo.RedirectStandardOutput = true;
            bool started = true;
            try
            {
                using (var proc = Process.Start(psInfo))
                {
                    string result = proc.StandardOutput.ReadToEnd().TrimEnd('\r', '\n');
                    if (result == "OK")
                    {
                        return true;
                    }
                    else if (result == "FAILED")
                    {
                        return false;
                    }

                    proc.WaitForExit();
                }
            }
            catch (Win32Exception)
            {
                started = false;
            }

            Clean(currentDirectory, UnInstallFileLisnt);
            return started;
        }

        /// <summary>
        /// Deletes each listed file from the folder, skipping missing ones and ignoring access and
        /// I/O errors; the Driver folder itself remains.
        /// </summary>
        private static void Clean(string currentDirectory, string[] fileList)
        {
            foreach (var file in fileList)
            {
                if (File.Exists(currentDirectory + @"\" + file))
                {
                    try
                    {
                        File.Delete(currentDirectory + @"\" + file);
                    }
                    catch (UnauthorizedAccessException)
                    {

                    }
                    catch (IOException)
                    { }
                }
            }
        }

        /// <summary>
        /// 保存资源文件
        /// </summary>
        /// <param name="resourcePath">资源文件路径 </param>
        /// <param name="savePath">保存到的路径</param>
        /// <param name="fileName">资源文件名(包括后缀)</param>
        public static bool Save(string resourcePath, string savePath, string fileName)
        {
            //保存资源文件
            byte[] resourceFile = GetResource(resourcePath + fileName);
            // A missing resource makes GetResource return null, which SaveResource turns into
            // false.
            return SaveResource(Path.Combine(savePath, fileName), resourceFile);
        }
    }

    /// <summary>
    /// Run by the driver package's setup (installutil): Install unpacks the package and installs
    /// the driver, and fails when the tool reports FAILED; Uninstall removes the driver.
    /// </summary>
    [RunInstaller(true)]
    public class DriverIntallLaucherInstaller : Installer
    {
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // The base Installer step runs first; throwing InstallException afterwards makes the
            // setup treat the install as failed.
            base.Install(stateSaver);

            if (!DriverInstaller.Install())
            {
                throw new InstallException("Driver installation failed.");
            }
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);

            // The result is ignored, so uninstall proceeds even when the tool reports failure or
            // its files cannot be unpacked.
            DriverInstaller.UnInstall();
        }
    }
}
