/*
 * Declares plugin operations: loading and unloading plugins, lookup by name, and download, license
 * and updater actions, several of which report their outcome as CommandResponses.
 */
using IPProtectorCommon;
using System.Collections.Generic;

namespace IPProtector.Models
{
	internal interface IPluginService
	{
		List<string> PluginsNamesList { get; }

		void LoadPlugins();

		void UnloadPlugins();

		Plugin GetPluginByName(string pluginName);

		CommandResponses SetCodeDownloadFiles(string codeValue);

		CommandResponses DownloadFiles();

		CommandResponses CheckLicense();

		void PrepareUpdater();
	}
}
