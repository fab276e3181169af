/*
 * Describes configuration state: server, file and logger collections plus a files path, persisted
 * through SaveConfiguration.
 */
using System.Reflection;

namespace IPProtector.Models
{
	[Obfuscation(Exclude = true)]
	internal interface IConfiguration
	{
		ServersCollection Servers { get; }

		FilesCollection Files { get; set; }

		FilesCollection UpdatedFiles { get; set; }

		LogConfigCollection LoggerParams { get; }

		string FilesPath { get; set; }

		void SaveConfiguration();
	}
}
