/*
 * Searches a directory tree for .exe and .dll files whose base name equals the project name, and
 * describes each hit as a BuildOutputReference. Locate checks its inputs and starts a recursive,
 * depth-limited scan at RootDirectory. ScanDirectory collects matches in the current folder and
 * then descends into subfolders, skipping tool and cache folders. For each match, the
 * configuration and target framework are inferred from the folder path relative to the root, and
 * the file's version info is read where possible. All matches go into one list that is passed down
 * through the recursion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Belveza.Development
{
    public class BuildOutputLocator
    {
        /// <summary>
        /// Deepest level scanned. The root is depth 0, so folders up to six levels below it are
        /// visited and anything deeper is ignored.
        /// </summary>
        private const int MAX_DEPTH = 6;

        /// <summary>
        /// Folder names that are never entered, compared case-insensitively under current-culture
        /// rules. The root itself is also skipped if its own name is in this set.
        /// </summary>
        private static readonly HashSet<string> SkipDirs = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase)
        {
            ".git", ".svn", ".vs", "obj", "node_modules", "packages"
        };

        /// <summary>
        /// Path segments treated as platform names. GuessConfigAndTfm keeps them from being taken
        /// as a target framework and falls back to them only when no other segment is left.
        /// </summary>
        private static readonly HashSet<string> PlatformSegments = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "x64", "x86", "Win32", "ARM64", "ARM", "AnyCPU"
        };

        public BuildOutputLocator(string projectFilePath, string projectName, string rootDirectory)
        {
            ProjectFilePath = projectFilePath;
            ProjectName = projectName;
            RootDirectory = rootDirectory;
        }

        public string ProjectFilePath { get; }

        public string ProjectName { get; }

        public string RootDirectory { get; }

        /// <summary>
        /// Returns an empty list instead of throwing when the root or project name is blank or the
        /// root folder does not exist.
        /// </summary>
        public List<BuildOutputReference> Locate()
        {
            var results = new List<BuildOutputReference>();

            if (string.IsNullOrWhiteSpace(RootDirectory) || string.IsNullOrWhiteSpace(ProjectName))
                return results;

            if (!Directory.Exists(RootDirectory))
                return results;

            ScanDirectory(new DirectoryInfo(RootDirectory), 0, results);

            return results;
        }

        // ---------------- Private Methods ----------------

        private void ScanDirectory(DirectoryInfo di, int depth, List<BuildOutputReference> results)
        {
            if (depth > MAX_DEPTH || SkipDirs.Contains(di.Name))
                return;

            // An access-denied or vanished folder silently ends the scan of that folder and its
            // subfolders. Matches already added from it stay in the results, and each nested call
            // catches its own errors.
            try
            {
                foreach (var file in di.EnumerateFiles("*.*", SearchOption.TopDirectoryOnly))
                {
                    bool isExe = file.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase);
                    bool isDll = file.Extension.Equals(".dll", StringComparison.OrdinalIgnoreCase);

                    if (!(isExe || isDll))
                        continue;

                    // Matching ignores case and looks only at the part before the last extension.
                    // Project "App" matches "app.DLL" but not "App.Core.dll", whose base name is
                    // App.Core.
                    if (!Path.GetFileNameWithoutExtension(file.Name).Equals(ProjectName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var (config, tfm) = GuessConfigAndTfm(RootDirectory, di.FullName);

                    // A failed version lookup gives null, so FileVersion and ProductVersion fall
                    // back to empty strings.
                    var versionInfo = SafeGetVersionInfo(file.FullName);

                    results.Add(new BuildOutputReference
                    {
                        ProjectFilePath = ProjectFilePath,
                        ProjectName = ProjectName,
                        FullName = file.FullName,
                        Configuration = config,
                        TargetFramework = tfm,
                        IsExecutable = isExe,
                        FileVersion = versionInfo?.FileVersion ?? string.Empty,
                        ProductVersion = versionInfo?.ProductVersion ?? string.Empty,
                        LastWriteTimeUtc = file.LastWriteTimeUtc
                    });
                }

                foreach (var subDir in di.EnumerateDirectories())
                {
                    ScanDirectory(subDir, depth + 1, results);
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// Any exception raised while reading the version resource is swallowed and reported as
        /// null.
        /// </summary>
        private static FileVersionInfo? SafeGetVersionInfo(string path)
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Example: root C:\src and file folder C:\src\bin\Release\net8.0\x64 give the relative
        /// path bin/Release/net8.0/x64/. Dropping bin leaves Release, net8.0 and x64, so the
        /// configuration is Release and the framework is net8.0, the first segment that is neither
        /// the configuration nor a platform. Any such segment counts, including a plain folder
        /// name. A file directly in the root gives no segments, so both values are empty.
        /// </summary>
        private static (string Configuration, string TargetFramework) GuessConfigAndTfm(string rootDirectory, string fileDirectory)
        {
            var relPath = GetRelativePath(rootDirectory, fileDirectory);
            var segments = relPath
                .Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(s => !s.Equals("bin", StringComparison.OrdinalIgnoreCase) && s != ".")
                .ToArray();

            string configuration = segments.FirstOrDefault(s =>
                s.Equals("Debug", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("Release", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;

            string tfm = segments.FirstOrDefault(s =>
                !s.Equals(configuration, StringComparison.OrdinalIgnoreCase) &&
                !PlatformSegments.Contains(s)) ?? string.Empty;

            // Used when only configuration and platform segments remain. For bin/Debug/x64, the
            // target framework becomes x64.
            if (string.IsNullOrEmpty(tfm))
                tfm = segments.FirstOrDefault(s => PlatformSegments.Contains(s)) ?? string.Empty;

            return (configuration, tfm);
        }

        /// <summary>
        /// Both paths get a trailing separator so Uri treats them as directories; without it,
        /// MakeRelativeUri resolves against the root's parent. The result uses forward slashes and
        /// percent-escapes such as %20, which UnescapeDataString turns back into characters.
        /// </summary>
        private static string GetRelativePath(string rootPath, string targetPath)
        {
            string absRoot = EnsureTrailingDirectorySeparator(Path.GetFullPath(rootPath));
            string absTarget = EnsureTrailingDirectorySeparator(Path.GetFullPath(targetPath));

            var baseUri = new Uri(absRoot);
            var targetUri = new Uri(absTarget);
            var relativeUri = baseUri.MakeRelativeUri(targetUri);

            return Uri.UnescapeDataString(relativeUri.ToString());
        }

        /// <summary>
        /// Adds the platform separator only when the path ends in neither the main nor the
        /// alternate separator, so an existing trailing slash is never doubled.
        /// </summary>
        private static string EnsureTrailingDirectorySeparator(string path)
        {
            if (path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar))
            {
                return path;
            }
            else
            {
                return path + Path.DirectorySeparatorChar;
            }
        }
    }
}
