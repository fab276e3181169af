/*
 * Installs and removes a network component through an external native library, logging each step
 * to the Windows Application event log under its own event source. Install takes the configuration
 * write lock with HrGetINetCfg, removes any earlier copy of the component, and installs it from
 * two INF files in the program's base directory. It then asks PPDriver.CheckDriver whether the
 * device opens before releasing the lock. After that it copies two extra files into the system
 * directory and registers them silently with regsvr32. UnInstall runs the reverse order: lock,
 * uninstall, release, unregister, delete.
 */
using System;
using System.Runtime.InteropServices;

namespace DriverInstalator
{
	class Instalator
	{
		/// <summary>
		/// Results are only compared with S_OK; any other code is logged through string
		/// concatenation, which prints the member name for a listed value and the plain number for
		/// an unlisted one.
		/// </summary>
		private enum HRESULT : uint
		{
			S_FALSE = 0x0000001,
			S_OK = 0x0000000,
			E_INVALIDARG = 0x80070057,
			E_OUTOFMEMORY = 0x8007000E,
			RPC_E_CHANGED_MODE = 0x80010106
		}
		/// <summary>
		/// Both callers pass true so the write lock is taken, and the matching HrReleaseINetCfg
		/// calls also pass true.
		/// </summary>
		[DllImport("NetCfgLib.dll", CharSet = CharSet.Auto)]
		private static extern HRESULT HrGetINetCfg(bool fGetWriteLock, string lpszAppName);

		[DllImport("NetCfgLib.dll", CharSet = CharSet.Auto)]
		private static extern HRESULT HrReleaseINetCfg(bool fHasWriteLock);

		[DllImport("NetCfgLib.dll", CharSet = CharSet.Auto)]
		private static extern HRESULT HrInstallNetComponent(string szComponentId, ref Guid pguildClass, string lpszInfFullPath);

		[DllImport("NetCfgLib.dll", CharSet = CharSet.Auto)]
		private static extern HRESULT HrUninstallNetComponent(string szComponentId);

		/// <summary>
		/// The same string serves as the event log source name and as the application name handed
		/// to HrGetINetCfg.
		/// </summary>
		private readonly string appName = "PrivacyProtector Driver Instalator";
		private readonly string componentId = "pp_ppflt";
		private readonly string infDriverName = "netsf.inf";
		private readonly string infMiniportName = "netsf_m.inf";
		private readonly string softKeyName = "Software";
		private readonly string compKeyName = "dalraTra";
		private readonly string cytenoKeyName = "Cyteno";
		private readonly string installerVersionValueName = "driverInstallerVersion";
		private readonly string installerIdValueName = "driverInstallerId";

		/// <summary>
		/// Kept as a mutable field because it is passed by ref to HrInstallNetComponent, which C#
		/// does not allow for a readonly field outside a constructor.
		/// </summary>
		Guid guidClass = new Guid("4D36E974-E325-11CE-BFC1-08002BE10318");
		private string infDriverPath = string.Empty;
		private string infMiniportPath = string.Empty;
		private string driverFilesPath = string.Empty;
		private HRESULT hr;
		private Microsoft.Win32.RegistryKey lm;
		private Microsoft.Win32.RegistryKey soft;
		private Microsoft.Win32.RegistryKey comp;
		private Microsoft.Win32.RegistryKey cyteno;

		/// <summary>
		/// Registers the event source on first use so the later WriteEntry calls have a source to
		/// write under; creating a source needs administrator rights, which Program.Main arranges
		/// before constructing this class.
		/// </summary>
		public Instalator()
		{
			if(!System.Diagnostics.EventLog.SourceExists(appName))
			{
				System.Diagnostics.EventLog.CreateEventSource(appName, "Application");
			}
		}

		internal bool Install()
		{
			// BaseDirectory ends with a separator, so GetDirectoryName only strips it: "C:\App\"
			// gives "C:\App", and infDriverPath then becomes "C:\App\netsf.inf".
			driverFilesPath = System.IO.Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
			infDriverPath = System.IO.Path.Combine(driverFilesPath, infDriverName);
			infMiniportPath = System.IO.Path.Combine(driverFilesPath, infMiniportName);

			try
			{
				// A result other than S_OK is only logged and the steps below still run; only an
				// exception ends Install here.
				hr = HrGetINetCfg(true, appName);
				if(hr != HRESULT.S_OK)
				{
					System.Diagnostics.EventLog.WriteEntry(appName, "Installer - COM initialize error: " + hr, System.Diagnostics.EventLogEntryType.Error);
				}
				else
				{
					System.Diagnostics.EventLog.WriteEntry(appName, "Installer - COM initialize: OK.", System.Diagnostics.EventLogEntryType.SuccessAudit);
				}
			}
			catch(Exception e)
			{
				System.Diagnostics.EventLog.WriteEntry(appName, "Installer - COM initialize exception: " + e.Message + "\nStackTrace:\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
				return false;
			}


			try
			{
				// Removes any earlier copy so the install starts fresh; both the result and any
				// exception are ignored, so a missing component does not stop the install.
				hr = HrUninstallNetComponent(componentId);
			}
			catch(Exception)
			{
			}

			try
			{
				// The driver INF goes in first, then the miniport INF under the same component id
				// and class; a bad HRESULT is logged, while an exception makes Install return
				// false.
				hr = HrInstallNetComponent(componentId, ref guidClass, infDriverPath);
				if(hr != HRESULT.S_OK)
				{		 
					System.Diagnostics.EventLog.WriteEntry(appName, "Installer - Driver install error: " + hr, System.Diagnostics.EventLogEntryType.Error);
				}
				else
				{
					System.Diagnostics.EventLog.WriteEntry(appName, "Installer - Driver install: OK.", System.Diagnostics.EventLogEntryType.SuccessAudit);
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.EventLog.WriteEntry(appName, "Installer - Driver install exception: " + e.Message + "\nStackTrace:\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
				return false;
			}

			try
			{
				hr = HrInstallNetComponent(componentId, ref guidClass, infMiniportPath);
				if(hr != HRESULT.S_OK)
				{
					System.Diagnostics.EventLog.WriteEntry(appName, "Installer - Miniport install error: " + hr, System.Diagnostics.EventLogEntryType.Error);
				}
				else
				{
					System.Diagnostics.EventLog.WriteEntry(appName, "Installer - Miniport install: OK.", System.Diagnostics.EventLogEntryType.SuccessAudit);
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.EventLog.WriteEntry(appName, "Installer - Miniport install exception: " + e.Message + "\nStackTrace:\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
				return false;
			}

			// If the device does not open, the component is uninstalled again, the write lock is
			// released and Install reports failure.
			if(false == SetupActions.PPDriver.PPDriver.CheckDriver())
			{
				System.Diagnostics.EventLog.WriteEntry(appName, "Checking driver. FAILED", System.Diagnostics.EventLogEntryType.Error);
				try
				{
					hr = HrUninstallNetComponent(componentId);
					HrReleaseINetCfg(true);
				}
				catch(Exception)
				{
				}
				return false;
			}
			else
			{
				System.Diagnostics.EventLog.WriteEntry(appName, "Checking driver. PASSED", System.Diagnostics.EventLogEntryType.SuccessAudit);
			}

			try
			{
				// After a passed driver check the write lock is released here.
				hr = HrReleaseINetCfg(true);
				if(hr != HRESULT.S_OK)
				{
					System.Diagnostics.EventLog.WriteEntry(appName, "Installer - COM unitialize error: " + hr, System.Diagnostics.EventLogEntryType.Error);
				}
				else
				{
					System.Diagnostics.EventLog.WriteEntry(appName, "Installer - COM unitialize: OK.", System.Diagnostics.EventLogEntryType.SuccessAudit);
				}
			}
			catch(Exception e)
			{
				System.Diagnostics.EventLog.WriteEntry(appName, "Installer - COM unitialize exception: " + e.Message + "\nStackTrace:\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
				return false;
			}
			// File.Copy without the overwrite flag throws when the target already exists; that
			// exception is swallowed, so existing files stay in place and registration still runs.
			try
			{
				System.IO.File.Copy(System.IO.Path.Combine(driverFilesPath, "wodVpn.ocx"),
					System.Environment.SystemDirectory + "\\wodVPN.ocx");
				System.IO.File.Copy(System.IO.Path.Combine(driverFilesPath, "wodVpn.dll"),
					System.Environment.SystemDirectory + "\\wodVPN.dll");
			}
			catch
			{
			}
			System.Diagnostics.Process process;
			try
			{
				// The /s switch suppresses dialogs, and WaitForExit keeps the two registrations in
				// sequence; the exit code is not read, so only a failure to start regsvr32 returns
				// false.
				process = System.Diagnostics.Process.Start("regsvr32","/s " + System.Environment.SystemDirectory + "\\wodVPN.ocx");
				process.WaitForExit();
			}
			catch(Exception e)
			{
				System.Diagnostics.EventLog.WriteEntry(appName, "Installer - register ocx: " + e.Message + "\nStackTrace:\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
				return false;
			}

			try
			{
				process = System.Diagnostics.Process.Start("regsvr32", "/s " + System.Environment.SystemDirectory + "\\wodVPN.dll");
				process.WaitForExit();
			}
			catch (Exception e)
			{
				System.Diagnostics.EventLog.WriteEntry(appName, "Installer - register dll: " + e.Message + "\nStackTrace:\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
				return false;
			}
			// End of installation
			return true;
		}

		/// <summary>
		/// HRESULT failures are only logged and a release exception does not stop the run, while a
		/// failure to start regsvr32 returns false. File.Delete does nothing for a missing file, so
		/// a second run still returns true.
		/// </summary>
		internal bool UnInstall()
		{
			try
			{
				hr = HrGetINetCfg(true, appName);
				if(hr != HRESULT.S_OK)
				{
					System.Diagnostics.EventLog.WriteEntry(appName, "Uninstaller - COM unitialize error: " + hr, System.Diagnostics.EventLogEntryType.Error);
				}
				else
				{
					System.Diagnostics.EventLog.WriteEntry(appName, "Uninstaller - COM unitialize: OK.", System.Diagnostics.EventLogEntryType.SuccessAudit);
				}
			}
			catch(Exception e)
			{
				System.Diagnostics.EventLog.WriteEntry(appName, "Uninstaller - COM unitialize exception: " + e.Message + "\nStackTrace:\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
				return false;
			}

			try
			{
				hr = HrUninstallNetComponent(componentId);
				if(hr != HRESULT.S_OK)
				{
					System.Diagnostics.EventLog.WriteEntry(appName, "Uninstaller - Driver uninstall error: " + hr, System.Diagnostics.EventLogEntryType.Error);
				}
				else
				{
					System.Diagnostics.EventLog.WriteEntry(appName, "Uninstaller - Driver uninstall: OK.", System.Diagnostics.EventLogEntryType.SuccessAudit);
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.EventLog.WriteEntry(appName, "Uninstaller - Driver uninstall exception: " + e.Message + "\nStackTrace:\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
				return false;
			}

			try
			{
				hr = HrReleaseINetCfg(true);
				if(hr != HRESULT.S_OK)
				{
					System.Diagnostics.EventLog.WriteEntry(appName, "Uninstaller - COM unitialize error: " + hr, System.Diagnostics.EventLogEntryType.Error);
				}
				else
				{
					System.Diagnostics.EventLog.WriteEntry(appName, "Uninstaller - COM unitialize: OK.", System.Diagnostics.EventLogEntryType.SuccessAudit);
				}
			}
			catch(Exception e)
			{
				System.Diagnostics.EventLog.WriteEntry(appName, "Uninstaller - COM unitialize exception: " + e.Message + "\nStackTrace:\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
			}

			try
			{
				// Unregistering must finish before the files are deleted below.
				System.Diagnostics.Process.Start(System.IO.Path.Combine(Environment.SystemDirectory, "regsvr32.exe"),
					"/u /s " + System.Environment.SystemDirectory + "\\wodVPN.ocx").WaitForExit();
			}
			catch(Exception e)
			{
				System.Diagnostics.EventLog.WriteEntry(appName, "Uninstaller - unregister ocx: " + e.Message + "\nStackTrace:\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
				return false;
			}

			try
			{
				// Uses the full path to regsvr32.exe inside the system directory rather than a
				// bare name as Install does.
				System.Diagnostics.Process.Start(System.IO.Path.Combine(Environment.SystemDirectory, "regsvr32.exe"),
					"/u /s " + System.Environment.SystemDirectory + "\\wodVPN.dll").WaitForExit();
			}
			catch(Exception e)
			{
				System.Diagnostics.EventLog.WriteEntry(appName, "Uninstaller - unregister dll: " + e.Message + "\nStackTrace:\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
				return false;
			}

			try
			{
				// Deletion errors are logged but do not change the result, so true can be returned
				// with the file still present.
				System.IO.File.Delete(System.Environment.SystemDirectory + "\\wodVPN.ocx");
			}
			catch(Exception e)
			{
				System.Diagnostics.EventLog.WriteEntry(appName, "Uninstaller - removing ocx: " + e.Message + "\nStackTrace:\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
			}

			try
			{
				System.IO.File.Delete(System.Environment.SystemDirectory + "\\wodVPN.dll");
			}
			catch(Exception e)
			{
				System.Diagnostics.EventLog.WriteEntry(appName, "Uninstaller - removing dll: " + e.Message + "\nStackTrace:\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
			}
			return true;
		}
	}
}
