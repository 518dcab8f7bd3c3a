/*
 * Plain data holders: options for an install, the resulting directories, service name and port,
 * and download progress with a percentage derived from byte counts.
 */
using System.IO;

namespace Belveza.Development.Loki
{
    public sealed class LokiInstallerOptions
    {
        public string InstallDir { get; set; } = @"C:\Loki";
        public bool InstallOnAllIPAddresses { get; set; }
        public string ServiceName { get; set; } = "loki";

        // Port Loki listens on (default 3100, user can choose a different one).
        public int Port { get; set; } = 3100;
        public string DataDir { get; set; } = @"C:\ProgramData\loki";
    }

    public sealed class LokiInstallationResult
    {
        public string InstallDir { get; set; } = "";
        /// <summary>
        /// Computed on each read, so it follows later changes to InstallDir; an empty InstallDir
        /// yields just "loki.exe".
        /// </summary>
        public string LokiExePath => Path.Combine(InstallDir, "loki.exe");
        public string ServiceName { get; set; } = "";
        public string ConfigPath { get; set; } = "";
        public string DataDir { get; set; } = "";
        public int Port { get; set; }
    }

    public sealed class LokiDownloadProgress
    {
        public long BytesReceived { get; set; }
        public long? TotalBytes { get; set; }
        /// <summary>
        /// Null when the total is unknown or not positive, which avoids dividing by zero; e.g. 512
        /// of 2048 bytes gives 25.0.
        /// </summary>
        public double? PercentComplete =>
            TotalBytes is > 0 ? (double)BytesReceived / TotalBytes.Value * 100.0 : null;
    }
}
