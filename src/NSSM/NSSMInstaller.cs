/*
 * Installs a Windows service by extracting an nssm.exe embedded in the assembly next to the
 * service executable and driving it from a generated PowerShell script. InstallAsync checks its
 * inputs, extracts the tool and notes whether the service already exists. It then writes the
 * script to a temporary file and runs it, elevated through UAC when the current process is not an
 * administrator. The shell-started process cannot have its output redirected, so the script
 * appends NSSM output to a log file and writes the install and start exit codes to a result file.
 * InstallAsync reads both after the process exits, then tries to delete all three temporary files.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Principal;
using System.ServiceProcess;

namespace Belveza.Development.NSSM
{
    /// <summary>
    /// Extracts the bundled NSSM executable and uses it to install a Windows
    /// service. The service executable and NSSM root stay in place.
    /// </summary>
    public class NSSMInstaller
    {
        /// <summary>
        /// Extracts the architecture-appropriate nssm.exe (embedded resource)
        /// into <paramref name="targetDir"/> and returns its full path.
        /// </summary>
        public string ExtractNssmExe(string targetDir)
        {
            if (string.IsNullOrWhiteSpace(targetDir))
                throw new ArgumentException("targetDir must not be empty", nameof(targetDir));

            if (!Directory.Exists(targetDir))
                Directory.CreateDirectory(targetDir);

            // The choice follows the operating system's bitness, not the process's, so a 32-bit
            // host on 64-bit Windows still gets the x64 build.
            string arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            string ns = typeof(NSSMInstaller).Namespace;

            // Resource names are the type's namespace, the architecture folder and the file name,
            // e.g. Belveza.Development.NSSM.x64.nssm.exe.
            string resourceName = $"{ns}.{arch}.nssm.exe";
            string outputPath = Path.Combine(targetDir, "nssm.exe");

            var asm = typeof(NSSMInstaller).Assembly;

            using var stream = asm.GetManifestResourceStream(resourceName);
            if (stream == null)
                throw new InvalidOperationException($"Embedded NSSM resource '{resourceName}' was not found.");

            // File.Create overwrites an nssm.exe already present in the directory.
            using var fs = File.Create(outputPath);
            stream.CopyTo(fs);

            return outputPath;
        }

        /// <summary>
        /// Installs <paramref name="serviceName"/> to start <paramref name="exePath"/>.
        /// The service is registered via the extracted, architecture-appropriate NSSM
        /// and started; an existing service of that name is stopped and removed first.
        /// The script runs through PowerShell, elevated via UAC when the host does not
        /// already hold Administrator rights.
        /// </summary>
        /// <param name="serviceName">Windows service name.</param>
        /// <param name="exePath">Full path to the executable the service hosts.</param>
        /// <param name="arguments">Optional command-line arguments.</param>
        /// <param name="workingDirectory">Optional working directory.</param>
        /// <param name="displayName">Optional service display name.</param>
        public async Task InstallAsync(
            string serviceName,
            string exePath,
            string arguments = null,
            string workingDirectory = null,
            string displayName = null)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
                throw new ArgumentException("serviceName must not be empty", nameof(serviceName));
            if (string.IsNullOrWhiteSpace(exePath))
                throw new ArgumentException("exePath must not be empty", nameof(exePath));
            if (!File.Exists(exePath))
                throw new FileNotFoundException("The service executable was not found.", exePath);

            // NSSM is placed beside the service executable, and the same directory becomes the
            // script's working directory.
            string nssmDir = Path.GetDirectoryName(exePath);
            string nssmExe = ExtractNssmExe(nssmDir);

            // This is checked here, before any elevation, and decides whether the script stops and
            // removes the old service before installing.
            bool serviceExists = ServiceExists(serviceName);
            // Each temporary file gets its own GUID, so parallel installs do not share files.
            string scriptPath = Path.Combine(Path.GetTempPath(), $"nssm_install_{Guid.NewGuid():N}.ps1");
            string logPath = Path.Combine(Path.GetTempPath(), $"nssm_install_{Guid.NewGuid():N}.log");
            string resultPath = Path.Combine(Path.GetTempPath(), $"nssm_install_{Guid.NewGuid():N}.result");

            File.WriteAllText(
                scriptPath,
                BuildInstallScript(nssmExe, serviceName, exePath, arguments, workingDirectory, displayName, serviceExists, logPath, resultPath));

            try
            {
                // This returns once the PowerShell process exits; its exit code is not examined,
                // so success is judged only from the result file.
                await RunPowerShellScriptAsync(scriptPath, nssmDir);

                (int installExit, int startExit) = ReadResult(resultPath);
                // The NSSM log is appended to the failure messages; Trim drops the trailing space
                // when the log is empty.
                string log = File.Exists(logPath) ? File.ReadAllText(logPath).Trim() : "";
                if (installExit != 0)
                    throw new InvalidOperationException($"nssm install failed with exit code {installExit}. {log}".Trim());

                // When install fails the script leaves startExit at 0, so only the install failure
                // above is reported in that case.
                if (startExit != 0)
                    throw new InvalidOperationException($"nssm start failed with exit code {startExit}. {log}".Trim());
            }
            finally
            {
                // Cleanup also runs when elevation is cancelled or the result file is missing,
                // since both throw inside the try.
                TryDelete(scriptPath);
                TryDelete(logPath);
                TryDelete(resultPath);
            }
        }

        /// <summary>
        /// Every interpolated value goes through EscapePs because each one is placed inside a
        /// single-quoted PowerShell literal.
        /// </summary>
        private static string BuildInstallScript(
            string nssmExe,
            string serviceName,
            string exePath,
            string arguments,
            string workingDirectory,
            string displayName,
            bool serviceExists,
            string logPath,
            string resultPath)
        {
            var script = new System.Text.StringBuilder();
            // Non-terminating errors let the script carry on, so the result line at the end can
            // still be written.
            script.AppendLine("$ErrorActionPreference = 'Continue'");
            script.AppendLine($"$logPath = '{EscapePs(logPath)}'");
            script.AppendLine($"$resultPath = '{EscapePs(resultPath)}'");
            script.AppendLine("$installExit = 0");
            script.AppendLine("$startExit = 0");
            // Invoke-Nssm splats the argument array onto nssm.exe, appends every output stream to
            // the log with *>>, and returns the native exit code.
            script.AppendLine("function Invoke-Nssm([string[]]$NssmArgs) {");
            script.AppendLine($"    & '{EscapePs(nssmExe)}' @NssmArgs *>> $logPath");
            script.AppendLine("    return $LASTEXITCODE");
            script.AppendLine("}");
            script.AppendLine("Add-Content -Path $logPath -Value ('=== ' + (Get-Date -Format o) + ' ===')");

            if (serviceExists)
            {
                // The exit codes of stop and remove are discarded, so a failing stop does not
                // prevent the install attempt.
                script.AppendLine($"Invoke-Nssm @('stop', '{EscapePs(serviceName)}') | Out-Null");
                script.AppendLine($"Invoke-Nssm @('remove', '{EscapePs(serviceName)}', 'confirm') | Out-Null");
            }

            // Missing arguments become an empty string, which is still passed to nssm install as
            // its own parameter.
            script.AppendLine($"$installExit = Invoke-Nssm @('install', '{EscapePs(serviceName)}', '{EscapePs(exePath)}', '{EscapePs(arguments ?? "")}')");
            // The configuration steps and the start run only when install returned 0.
            script.AppendLine("if ($installExit -eq 0) {");
            if (!string.IsNullOrWhiteSpace(workingDirectory))
                script.AppendLine($"    Invoke-Nssm @('set', '{EscapePs(serviceName)}', 'AppDirectory', '{EscapePs(workingDirectory)}') | Out-Null");
            // Without a display name, the service name is used.
            script.AppendLine($"    Invoke-Nssm @('set', '{EscapePs(serviceName)}', 'DisplayName', '{EscapePs(displayName ?? serviceName)}') | Out-Null");
            script.AppendLine($"    Invoke-Nssm @('set', '{EscapePs(serviceName)}', 'Start', 'SERVICE_AUTO_START') | Out-Null");
            script.AppendLine($"    $startExit = Invoke-Nssm @('start', '{EscapePs(serviceName)}')");
            script.AppendLine("}");
            // This writes two KEY=value lines, e.g. INSTALL_EXIT=0 and START_EXIT=5, in the form
            // ReadResult parses.
            script.AppendLine("Set-Content -Path $resultPath -Value @(\"INSTALL_EXIT=$installExit\", \"START_EXIT=$startExit\")");

            return script.ToString();
        }

        /// <summary>
        /// UseShellExecute must be true for the runas verb to take effect, which is also why output
        /// cannot be redirected and files are used instead.
        /// </summary>
        private static async Task RunPowerShellScriptAsync(string scriptPath, string workingDirectory)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{scriptPath}\"",
                WorkingDirectory = workingDirectory,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            // When not already elevated, ask for Administrator rights; when the
            // host already runs elevated, skip the prompt and create the
            // service directly.
            if (!IsElevated())
                psi.Verb = "runas";

            try
            {
                using var process = Process.Start(psi);
                // WaitForExit blocks, so it runs on a pool thread rather than on the caller's
                // thread.
                await Task.Run(() => process.WaitForExit());
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // Only this native error code is turned into the cancelled-elevation message;
                // other start failures propagate as Win32Exception.
                throw new InvalidOperationException("Administrator elevation was cancelled. Installing a Windows service via NSSM requires Administrator rights.", ex);
            }
        }

        /// <summary>
        /// An absent key leaves -1, which InstallAsync treats as failure; a present value that
        /// TryParse rejects sets the code to 0 instead.
        /// </summary>
        private static (int InstallExit, int StartExit) ReadResult(string resultPath)
        {
            // A missing file means the script never reached its last line.
            if (!File.Exists(resultPath))
                throw new InvalidOperationException("The NSSM installation script did not produce a result. It may have been blocked before it could run.");

            int installExit = -1;
            int startExit = -1;

            foreach (var line in File.ReadAllLines(resultPath))
            {
                // Splitting into at most two parts keeps any further '=' inside the value.
                var parts = line.Split(new[] { '=' }, 2);
                if (parts.Length != 2)
                    continue;

                if (parts[0] == "INSTALL_EXIT")
                    int.TryParse(parts[1], out installExit);
                else if (parts[0] == "START_EXIT")
                    int.TryParse(parts[1], out startExit);
            }

            return (installExit, startExit);
        }

        /// <summary>
        /// Any failure while querying the identity counts as not elevated, which leads to a UAC
        /// prompt.
        /// </summary>
        private static bool IsElevated()
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each single quote, including the typographic variants PowerShell also treats as quotes,
        /// is doubled, so it's becomes it''s inside a literal; null becomes empty.
        /// </summary>
        private static string EscapePs(string value) => System.Text.RegularExpressions.Regex.Replace(value ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0");

        private static void TryDelete(string path)
        {
            // Errors are swallowed so that cleanup never replaces the exception raised by the
            // install itself.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Names are compared without regard to case against every installed service.
        /// </summary>
        private static bool ServiceExists(string serviceName)
        {
            foreach (var service in ServiceController.GetServices())
            {
                if (string.Equals(service.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
