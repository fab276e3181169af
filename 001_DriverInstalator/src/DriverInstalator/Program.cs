/*
 * Console entry point that makes sure the process runs as administrator and then dispatches on the
 * first argument to Instalator.Install or UnInstall, printing OK or FAILED. When the process is
 * not elevated, it relaunches its own assembly with the runas verb, forwarding every argument, and
 * exits with code 0 without waiting for the new process.
 */
using System;
using System.Linq;
using System.Text;

namespace DriverInstalator
{
	class Program
	{
		static void Main(string[] args)
		{
			System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
			System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);

			bool isElevated = principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

			if (false == isElevated)
			{
				StringBuilder argsBuilder = new StringBuilder();
				// Each argument is passed on quoted and followed by a space.
				foreach (string arg in args)
				{
					// Quoting keeps arguments with spaces whole: ["-i", "a b"] becomes "\"-i\" \"a
					// b\" ".
					argsBuilder.Append("\"" + arg + "\" ");
				}
    
				RunElevated(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase, argsBuilder.ToString());
				Environment.Exit(0);
			}


			if(args.Length > 0)	
			{
				// Lower-casing lets "-I" and "-U" match; only args[0] is read, and any later
				// arguments are ignored by both install and uninstall.
				switch(args[0].ToLower())
				{
					case "-i":
						Instalator i = new Instalator();
						if(i.Install())
						{
							System.Console.WriteLine("OK");
						}
						else
						{
							System.Console.WriteLine("FAILED");
						}
						break;
					case "-u":
						Instalator u = new Instalator();
						if(u.UnInstall())
						{
							System.Console.WriteLine("OK");
						}
						else
						{
							System.Console.WriteLine("FAILED");
						}
						break;
					default:
						// Arguments are joined without separators, so ["-x", "y"] prints as "-xy".
						StringBuilder options = new StringBuilder();
						foreach (string arg in args)
						{
							options.Append(arg);
						}
						System.Console.WriteLine("Theris no " + options.ToString() + " option. Use -i or -u to install/uninstall driver");
						System.Console.WriteLine(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase + " " + options.ToString());
						break;
				}
			}
			else
			{
				System.Console.WriteLine("No arguments. Use -i or -u to install/uninstall driver");
			}
		}

		/// <summary>
		/// A Win32Exception from Process.Start, such as when elevation is refused, is swallowed,
		/// and the caller exits anyway.
		/// </summary>
		private static void RunElevated(string fileName, string args)
		{
			System.Diagnostics.ProcessStartInfo processInfo = new System.Diagnostics.ProcessStartInfo();
			processInfo.Verb = "runas";
			processInfo.FileName = fileName;
			processInfo.Arguments = args;
			try
			{
				System.Diagnostics.Process.Start(processInfo);
			}
			catch (System.ComponentModel.Win32Exception)
			{
				return;
			}
		}
	}
}
