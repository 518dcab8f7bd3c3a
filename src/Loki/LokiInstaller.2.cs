/*
 * Installs Loki as a Windows service. It checks the options, creates the install and data folders,
 * and downloads the Windows archive into a fresh temporary folder. It then copies the first .exe
 * found there to loki.exe, writes a config file from an embedded template, and hands the
 * executable and config path to NSSMInstaller. Status text and byte counts go to the optional
 * progress sinks. The temporary folder is removed afterwards whether the install succeeds, throws
 * or is cancelled.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using Belveza.Development.NSSM;

namespace Belveza.Development.Loki
{
	public class LokiInstaller
	{
		public const string LOKI_DOWNLOAD_URL_LINUX = "https://github.com/grafana/loki/releases/download/v3.7.7/loki-linux-amd64.zip";
		public const string LOKI_DOWNLOAD_URL_WINDOWS = "https://github.com/grafana/loki/releases/download/v3.7.7/loki-windows-amd64.exe.zip";
		private const string CONFIG_RESOURCE_NAME = "Belveza.Development.Loki.loki-local-config.yaml";
		private const string CONFIG_FILE_NAME = "loki-local-config.yaml";

		public async Task<LokiInstallationResult> InstallAsync(LokiInstallerOptions options, IProgress<string>? statusProgress = null, IProgress<LokiDownloadProgress>? downloadProgress = null, CancellationToken cancellationToken = default)
		{
			if (options == null)
				throw new ArgumentNullException(nameof(options));

			EnsureSupportedPlatform();

			if (string.IsNullOrWhiteSpace(options.InstallDir))
				throw new ArgumentException("An install directory is required.", nameof(options));

			if (string.IsNullOrWhiteSpace(options.ServiceName))
				throw new ArgumentException("A service name is required.", nameof(options));

			// A port of zero or less, or above 65535, is rejected before anything is written to
			// disk.
			if (options.Port <= 0 || options.Port > 65535)
				throw new ArgumentOutOfRangeException(nameof(options), "Port must be between 1 and 65535.");

			string installDir = Path.GetFullPath(options.InstallDir.Trim());
			// A blank DataDir defaults to C:\ProgramData\loki. Both paths are made absolute, so a
			// relative value resolves against the current directory.
			string dataDir = Path.GetFullPath(string.IsNullOrWhiteSpace(options.DataDir) ? @"C:\ProgramData\loki" : options.DataDir.Trim());
			string ipAddress = options.InstallOnAllIPAddresses ? "0.0.0.0" : "127.0.0.1";

			Directory.CreateDirectory(installDir);
			Directory.CreateDirectory(dataDir);
			Directory.CreateDirectory(Path.Combine(dataDir, "chunks"));
			Directory.CreateDirectory(Path.Combine(dataDir, "rules"));

			// A new GUID folder for each run keeps repeated or parallel installs from colliding on
			// loki.zip or the extract folder. ExtractToDirectory without overwrite throws on files
			// that already exist.
			string tempRoot = Path.Combine(Path.GetTempPath(), "Belveza.Development.Loki", Guid.NewGuid().ToString("N"));
			string zipFilePath = Path.Combine(tempRoot, "loki.zip");
			string extractPath = Path.Combine(tempRoot, "extract");

			Directory.CreateDirectory(tempRoot);

			try
			{
				statusProgress?.Report("Downloading Loki...");
				await DownloadFileAsync(LOKI_DOWNLOAD_URL_WINDOWS, zipFilePath, downloadProgress, cancellationToken);

				cancellationToken.ThrowIfCancellationRequested();

				statusProgress?.Report("Extracting Loki...");
				ZipFile.ExtractToDirectory(zipFilePath, extractPath);

				// If the archive holds several executables, whichever one GetFiles lists first is
				// used.
				string extractedExe = Directory.GetFiles(extractPath, "*.exe", SearchOption.AllDirectories).FirstOrDefault()
					?? throw new InvalidOperationException("No executable was found in the downloaded Loki archive.");

				string lokiExePath = Path.Combine(installDir, "loki.exe");
				// Overwrite lets a reinstall replace an existing loki.exe in the install folder.
				File.Copy(extractedExe, lokiExePath, overwrite: true);

				cancellationToken.ThrowIfCancellationRequested();

				statusProgress?.Report("Writing configuration...");
				string configPath = Path.Combine(installDir, CONFIG_FILE_NAME);
				WriteConfig(configPath, options.Port, ipAddress, dataDir);

				statusProgress?.Report("Installing Windows service...");
				var nssm = new NSSMInstaller();
				// No cancellation token is passed here, so cancellation has no effect once this
				// step has started. The config path is quoted so that an install folder containing
				// spaces stays a single argument.
				await nssm.InstallAsync(
					serviceName: options.ServiceName,
					exePath: lokiExePath,
					arguments: $"-config.file=\"{configPath}\"",
					workingDirectory: installDir,
					displayName: $"Loki ({options.ServiceName})");

				statusProgress?.Report($"Loki service \"{options.ServiceName}\" installed and started.");

				return new LokiInstallationResult
				{
					InstallDir = installDir,
					ServiceName = options.ServiceName,
					ConfigPath = configPath,
					DataDir = dataDir,
					Port = options.Port
				};
			}
			finally
			{
				try
				{
					if (Directory.Exists(tempRoot))
						Directory.Delete(tempRoot, recursive: true);
				}
				catch
				{
				}
			}
		}

		public LokiInstallationResult Install(LokiInstallerOptions options)
		{
			// This blocking wrapper passes no progress sinks and no cancellation token, and it
			// waits for the async install on the calling thread.
			return InstallAsync(options).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Reads the embedded template and fills in {Port}, {IPAddress} and {DataDir} by plain text
		/// replacement, then writes the result over any existing file. A missing resource raises
		/// InvalidOperationException before anything is written.
		/// </summary>
		private static void WriteConfig(string configPath, int port, string ipAddress, string dataDir)
		{
			Assembly asm = typeof(LokiInstaller).Assembly;
			string template;

			using (Stream? stream = asm.GetManifestResourceStream(CONFIG_RESOURCE_NAME))
			{
				if (stream == null)
					throw new InvalidOperationException($"Embedded Loki config template '{CONFIG_RESOURCE_NAME}' was not found.");

				using (var reader = new StreamReader(stream))
				{
					template = reader.ReadToEnd();
				}
			}

			// For example, C:\ProgramData\loki becomes C:/ProgramData/loki, so no backslashes
			// reach the YAML text.
			string dataDirForwardSlash = dataDir.Replace('\\', '/');

			string content = template
				.Replace("{Port}", port.ToString())
				.Replace("{IPAddress}", ipAddress)
				.Replace("{DataDir}", dataDirForwardSlash);

			File.WriteAllText(configPath, content);
		}

		/// <summary>
		/// Streams the response to disk in 81920-byte chunks and reports the running total after
		/// each chunk, so the archive is never held in memory all at once. TotalBytes is null when
		/// the response has no Content-Length. A non-success status throws before the destination
		/// file is created.
		/// </summary>
		private static async Task DownloadFileAsync(string downloadUrl, string destinationPath, IProgress<LokiDownloadProgress>? progress, CancellationToken cancellationToken)
		{
			using (var client = CreateHttpClient())
			using (var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
			{
				response.EnsureSuccessStatusCode();

				long? totalBytes = response.Content.Headers.ContentLength;

				using (var inputStream = await response.Content.ReadAsStreamAsync())
				using (var outputStream = File.Create(destinationPath))
				{
					byte[] buffer = new byte[81920];
					long totalRead = 0;
					int read;

					while ((read = await inputStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
					{
						await outputStream.WriteAsync(buffer, 0, read, cancellationToken);
						totalRead += read;

						progress?.Report(new LokiDownloadProgress
						{
							BytesReceived = totalRead,
							TotalBytes = totalBytes
						});
					}
				}
			}
		}

		/// <summary>
		/// A new client is created for each download and disposed by the caller's using block. Each
		/// request carries this library's User-Agent.
		/// </summary>
		private static HttpClient CreateHttpClient()
		{
			var client = new HttpClient();
			client.DefaultRequestHeaders.UserAgent.ParseAdd("Belveza.Development.Loki/1.0");
			return client;
		}

		private static void EnsureSupportedPlatform()
		{
			// This runs after the null check but before the options are validated, so on other
			// platforms even invalid options produce PlatformNotSupportedException.
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				throw new PlatformNotSupportedException("Installing Loki as a Windows service is only supported on Windows.");
		}
	}
}
