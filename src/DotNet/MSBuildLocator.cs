/*
 * Resolves the path of MSBuild.exe for building projects without an Sdk attribute. It tries, in
 * order: a cached earlier result, the MSBUILD_EXE_PATH environment variable, vswhere.exe from the
 * Visual Studio installer, and a fixed list of install folders. It throws FileNotFoundException if
 * all of these fail. A path that is found is stored in a static field shared by every caller, so
 * later calls skip the search for as long as that file still exists.
 */
using System.Diagnostics;

namespace Belveza.Development.DotNet
{
    public static class MSBuildLocator
    {
        private static string? s_cachedPath;

        public static string Find()
        {
            // The cached file is checked again, so a path that has since been deleted leads to a
            // new search instead of being returned.
            if (!string.IsNullOrWhiteSpace(s_cachedPath) && File.Exists(s_cachedPath))
                return s_cachedPath!;

            string? envPath = Environment.GetEnvironmentVariable("MSBUILD_EXE_PATH");
            if (!string.IsNullOrWhiteSpace(envPath) && File.Exists(envPath))
                return s_cachedPath = envPath!;

            string? viaVsWhere = FindViaVsWhere();
            if (!string.IsNullOrWhiteSpace(viaVsWhere) && File.Exists(viaVsWhere))
                return s_cachedPath = viaVsWhere!;

            string? wellKnown = FindViaWellKnownPaths();
            if (!string.IsNullOrWhiteSpace(wellKnown))
                return s_cachedPath = wellKnown!;

            throw new FileNotFoundException(
                "MSBuild.exe could not be located. " +
                "Checked the MSBUILD_EXE_PATH environment variable, vswhere.exe, and well-known Visual Studio install paths.");
        }

        private static string? FindViaVsWhere()
        {
            string vswhere = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Microsoft Visual Studio", "Installer", "vswhere.exe");

            if (!File.Exists(vswhere))
                return null;

            try
            {
                // Asks for the newest installation, prereleases included, of any product that has
                // the MSBuild component, and has vswhere print the matching MSBuild.exe paths, one
                // per line.
                var psi = new ProcessStartInfo(vswhere)
                {
                    Arguments = @"-latest -prerelease -products * -requires Microsoft.Component.MSBuild -find MSBuild\**\Bin\MSBuild.exe",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (Process? p = Process.Start(psi))
                {
                    // All output is read before the wait, which is capped at 15 seconds. The first
                    // line naming an existing file is returned, trimmed. Any error while starting
                    // or reading, including a null process, is caught below and makes this step
                    // return null.
                    string output = p!.StandardOutput.ReadToEnd();
                    p.WaitForExit(15000);
                    return output.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
                        .FirstOrDefault(line => File.Exists(line.Trim()))?.Trim();
                }
            }
            catch
            {
                return null;
            }
        }

        private static string? FindViaWellKnownPaths()
        {
            // Tries up to 2 base folders × 2 years × 4 editions, in that order. Within a base
            // folder, 2022 is tried before 2019, and Enterprise before Professional, Community and
            // BuildTools. Distinct removes the duplicate when both special folders resolve to the
            // same path.
            string[] bases = [
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
            ];
            string[] years = ["2022", "2019"];
            string[] editions = ["Enterprise", "Professional", "Community", "BuildTools"];

            foreach (string bse in bases.Distinct())
            {
                foreach (string year in years)
                {
                    foreach (string edition in editions)
                    {
                        string candidate = Path.Combine(
                            bse, "Microsoft Visual Studio", year, edition,
                            "MSBuild", "Current", "Bin", "MSBuild.exe");
                        if (File.Exists(candidate))
                            return candidate;
                    }
                }
            }

            return null;
        }
    }
}
