using System.Collections.Generic;

namespace Belveza.Development
{
	/// <summary>
	/// Reference to a single 'Service/Project/Debug' launch profile (Properties/launchSettings.json),
	/// i.e. what to start (executable or dotnet command) with which arguments and environment variables.
	/// </summary>
	public class RuntimeProfileReference
	{
		/// <summary>
		/// Name of the launch profile.
		/// </summary>
		public string ProfileName { get; set; }

		/// <summary>
		/// "Project"/"Executable"/"IISExpress"/"Docker"/...
		/// </summary>
		public string CommandName { get; set; }

		/// <summary>
		/// Empty when the profile has no arguments, never null when filled by the locator.
		/// </summary>
		public string CommandLineArgs { get; set; }

		public string WorkingDirectory { get; set; }

		/// <summary>
		/// Executable to run (only relevant for CommandName="Executable").
		/// </summary>
		public string ExecutablePath { get; set; }

		/// <summary>
		/// launch URL (i.e. for web projects).
		/// </summary>
		public string LaunchUrl { get; set; }

		/// <summary>
		/// Kept as the raw text of the profile, which may list several URLs.
		/// </summary>
		public string ApplicationUrl { get; set; }

		public Dictionary<string, string> EnvironmentVariables { get; set; } = new Dictionary<string, string>();

		/// <summary>
		/// Path of the project (or solution) the runtime profile is derived from.
		/// </summary>
		public string ProjectFilePath { get; set; }

		public override string ToString()
		{
			return $"{this.ProfileName} ({this.CommandName})";
		}
	}
}
