/*
 * Reads a project folder's Properties/launchSettings.json and turns each entry of its profiles
 * object into a RuntimeProfileReference that carries the given project path. Locate returns an
 * empty list if the root directory is blank, the file is missing, or the profiles property is
 * absent or not an object. Any read or parse exception is swallowed, so the list holds only the
 * profiles added before the failure. GetString gives an empty string for any missing or non-string
 * setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Belveza.Development
{
	/// <summary>
	/// Locates the launch profiles (Properties/launchSettings.json) of a solution item, i.e. a Visual Studio solution or a web/project folder.
	/// </summary>
	public class RuntimeProfileLocator
	{
		public string ProjectFilePath { get; }
		public string RootDirectory { get; }

		public RuntimeProfileLocator(string projectFilePath, string rootDirectory)
		{
			this.ProjectFilePath = projectFilePath;
			this.RootDirectory = rootDirectory;
		}

		/// <summary>
		/// Reads the launch profiles from [RootDirectory]/Properties/launchSettings.json.
		/// </summary>
		public List<RuntimeProfileReference> Locate()
		{
			List<RuntimeProfileReference> result = new List<RuntimeProfileReference>();

			if (string.IsNullOrWhiteSpace(this.RootDirectory))
				return result;

			string settingsPath = Path.Combine(this.RootDirectory, "Properties", "launchSettings.json");

			if (!File.Exists(settingsPath))
				return result;

			try
			{
				using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(settingsPath));

				// Only an object-valued profiles property is read, so an array or other value
				// yields no profiles.
				if (!doc.RootElement.TryGetProperty("profiles", out JsonElement profiles) || profiles.ValueKind != JsonValueKind.Object)
					return result;

				foreach (JsonProperty profile in profiles.EnumerateObject())
				{
					JsonElement obj = profile.Value;

					RuntimeProfileReference profileReference = new RuntimeProfileReference
					{
						ProjectFilePath = this.ProjectFilePath,
						ProfileName = profile.Name,
						CommandName = this.GetString(obj, "commandName"),
						CommandLineArgs = this.GetString(obj, "commandLineArgs"),
						WorkingDirectory = this.GetString(obj, "workingDirectory"),
						ExecutablePath = this.GetString(obj, "executablePath"),
						LaunchUrl = this.GetString(obj, "launchUrl"),
						ApplicationUrl = this.GetString(obj, "applicationUrl")
					};

					if (obj.TryGetProperty("environmentVariables", out JsonElement envVars) && envVars.ValueKind == JsonValueKind.Object)
					{
						foreach (JsonProperty envVar in envVars.EnumerateObject())
						{
							// String values are stored without quotes, while numbers, booleans and
							// objects keep their raw JSON text, so true becomes "true". If a name
							// appears twice, the later value overwrites the earlier one.
							profileReference.EnvironmentVariables[envVar.Name] = envVar.Value.ValueKind == JsonValueKind.String
								? envVar.Value.GetString()
								: envVar.Value.ToString();
						}
					}

					result.Add(profileReference);
				}
			}
			catch (Exception)
			{
				// invalid/unreadable launchSettings.json - simply do not list the runtime profiles
			}

			return result;
		}

		private string GetString(JsonElement element, string propertyName)
		{
			// A missing property, a null value or a non-string value all give an empty string, so
			// "commandName": 1 yields "".
			return element.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : "";
		}
	}
}
