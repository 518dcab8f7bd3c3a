/*
 * Builds a map of Eclipse user libraries and mirrors their jar files into one folder.
 * AnalyzeLibraries first collects which projects name each library in their .classpath files. It
 * then reads the workspace JDT preferences, where each userLibrary entry's value is escaped XML
 * listing archive paths. Each path is sorted into existing or missing files on the same
 * case-insensitive, name-keyed library object. SyncLibraries runs that analysis, copies the
 * existing files flat into a target directory and can delete jars there that were not copied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Belveza.Development {
    public class EclipseLibrarySyncer {
        /// <summary>
        /// One library merged from two sources: project references from .classpath files and
        /// archive paths from the preferences file; either side may be empty.
        /// </summary>
        public class EclipseWorkspaceLibrary {
            public string LibName { get; set; }
            public List<string> ReferencedProjects { get; set; } = new List<string>();
            public List<string> SourceFiles { get; set; } = new List<string>();
            public List<string> MissingFiles { get; set; } = new List<string>();

            public bool HasReferences => this.ReferencedProjects.Count > 0;
            public bool HasMissingFiles => this.MissingFiles.Count > 0;

            public override string ToString() {
                return this.LibName;
            }
        }

        public class EclipseLibrarySyncResult {
            public string WorkspacePath { get; set; }
            public string TargetDirectory { get; set; }
            /// <summary>
            /// The case-insensitive comparer lets "MyLib" from a classpath and "mylib" from
            /// preferences land on the same entry.
            /// </summary>
            public Dictionary<string, EclipseWorkspaceLibrary> Libraries { get; set; } = new(StringComparer.CurrentCultureIgnoreCase);
            public List<string> CopiedFiles { get; set; } = new List<string>();
            public List<string> RemovedFiles { get; set; } = new List<string>();
            /// <summary>
            /// Recomputed on every access as a new list: the union of all libraries' missing paths,
            /// deduplicated case-insensitively.
            /// </summary>
            public List<string> MissingFiles => Libraries.Values.SelectMany(i => i.MissingFiles).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Throws ArgumentException for a null or empty path, DirectoryNotFoundException when
        /// IsEclipseWorkspace rejects it, and FileNotFoundException when the preferences file is
        /// absent. Libraries found only in classpaths keep empty file lists.
        /// </summary>
        public Dictionary<string, EclipseWorkspaceLibrary> AnalyzeLibraries(string eclipseWorkspacePath) {
            if (string.IsNullOrEmpty(eclipseWorkspacePath)) throw new ArgumentException("Eclipse Workspace path is empty");
            if (!EclipseLibraryAdjuster.IsEclipseWorkspace(eclipseWorkspacePath))  throw new DirectoryNotFoundException($"Eclipse workspace not found: {eclipseWorkspacePath}");

            var preferencesFile = GetPreferencesFilePath(eclipseWorkspacePath);
            if (!File.Exists(preferencesFile)) throw new FileNotFoundException("Eclipse preferences file not found", preferencesFile);

            var result = CollectReferencedLibraries(eclipseWorkspacePath);

            var preferenceLines = File.ReadAllLines(preferencesFile, Encoding.UTF8);
            foreach (var preferenceLine in preferenceLines) {
                // The substring test matches anywhere in the line, not only in the key.
                if (!preferenceLine.Contains("userLibrary")) {
                    continue;
                }

                // Splitting at the first '=' only keeps the escaped '=' signs inside the XML value
                // in parts[1].
                var parts = preferenceLine.Split(['='], 2);
                if (parts.Length != 2) {
                    continue;
                }

                // Example: key "org.eclipse.jdt.core.userLibrary.My\ Lib" becomes library name "My
                // Lib".
                var libName = parts[0].Replace("org.eclipse.jdt.core.userLibrary.", "").Replace(@"\ ", " ");
                // A malformed value makes LoadXml throw, and the exception leaves AnalyzeLibraries
                // with no partial result.
                var xmlDoc = LoadXmlDoc(parts[1]);

                if (!result.ContainsKey(libName)) result[libName] = new EclipseWorkspaceLibrary() { LibName = libName };
                var libInfo = result[libName];

                foreach (XmlNode node in xmlDoc.SelectNodes(@"//archive")) {
                    if (node is not XmlElement xmlElement) {
                        continue;
                    }

                    var path = DecodePath(xmlElement.GetAttribute("path"));
                    if (string.IsNullOrWhiteSpace(path)) {
                        continue;
                    }

                    // File.Exists alone picks the bucket; a relative path is checked against the
                    // process's current directory.
                    if (File.Exists(path)) {
                        // A path repeated in several archive elements or lines is stored once,
                        // compared case-insensitively.
                        if (!libInfo.SourceFiles.Any(i => string.Equals(i, path, StringComparison.CurrentCultureIgnoreCase))) libInfo.SourceFiles.Add(path);
                    }
                    else {
                        if (!libInfo.MissingFiles.Any(i => string.Equals(i, path, StringComparison.CurrentCultureIgnoreCase))) libInfo.MissingFiles.Add(path);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only targetDirectory is checked here; the workspace checks and their exceptions come
        /// from AnalyzeLibraries. With referencedOnly true, libraries no .classpath names are
        /// skipped. Copies overwrite existing targets.
        /// </summary>
        public EclipseLibrarySyncResult SyncLibraries(string eclipseWorkspacePath, string targetDirectory, bool removeObsoleteFiles = false, bool referencedOnly = true, ProgressCallback progressCallback = null) {
            if (string.IsNullOrEmpty(targetDirectory)) throw new ArgumentException("Target directory is empty");

            var references = this.AnalyzeLibraries(eclipseWorkspacePath);

            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(targetDirectory);

            var result = new EclipseLibrarySyncResult() { WorkspacePath = eclipseWorkspacePath, TargetDirectory = targetDirectory, Libraries = references };

            // Holds bare file names, not paths, of everything copied in this run; the removal step
            // keeps only these names.
            var targetFileNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

            // Libraries run in LibName order, so when two libraries hold jars with the same file
            // name, the later library's copy is the one left on disk.
            foreach (var libInfo in references.Values.OrderBy(i => i.LibName)) {
                if (referencedOnly && !libInfo.HasReferences) {
                    continue;
                }

                foreach (var sourceFile in libInfo.SourceFiles.Distinct(StringComparer.CurrentCultureIgnoreCase)) {
                    // Flattening keeps only the file name: "C:\a\x.jar" and "C:\b\x.jar" both
                    // become target\x.jar.
                    var targetFile = Path.Combine(targetDirectory, Path.GetFileName(sourceFile));
                    progressCallback?.Invoke(this, $"Syncing {Path.GetFileName(sourceFile)}");
                    File.Copy(sourceFile, targetFile, true);
                    targetFileNames.Add(Path.GetFileName(sourceFile));
                    if (!result.CopiedFiles.Any(i => string.Equals(i, targetFile, StringComparison.CurrentCultureIgnoreCase))) result.CopiedFiles.Add(targetFile);
                }
            }

            // Removal touches only top-level *.jar files, and it also deletes jars belonging to
            // libraries skipped by referencedOnly.
            if (removeObsoleteFiles) {
                foreach (var jarFile in new DirectoryInfo(targetDirectory).GetFiles("*.jar", SearchOption.TopDirectoryOnly)) {
                    if (!targetFileNames.Contains(jarFile.Name)) {
                        progressCallback?.Invoke(this, $"Removing {jarFile.Name}");
                        jarFile.Delete();
                        result.RemovedFiles.Add(jarFile.FullName);
                    }
                }
            }

            return result;
        }

        private static string GetPreferencesFilePath(string eclipseWorkspacePath) {
            // The relative part uses backslash separators written into the literal.
            return Path.Combine(eclipseWorkspacePath, @".metadata\.plugins\org.eclipse.core.runtime\.settings", "org.eclipse.jdt.core.prefs");
        }

        /// <summary>
        /// Scans every *.classpath below the workspace and takes the containing folder's name as
        /// the project, e.g. ws\Proj\.classpath gives "Proj". For an entry path like
        /// "org.eclipse.jdt.USER_LIBRARY/My Lib", the text after the last '/' gives "My Lib".
        /// </summary>
        private static Dictionary<string, EclipseWorkspaceLibrary> CollectReferencedLibraries(string eclipseWorkspacePath) {
            var result = new Dictionary<string, EclipseWorkspaceLibrary>(StringComparer.CurrentCultureIgnoreCase);

            var dirInfo = new DirectoryInfo(eclipseWorkspacePath);
            var classPathFiles = dirInfo.GetFiles("*.classpath", SearchOption.AllDirectories);

            foreach (var classPathFile in classPathFiles) {
                var projectName = Path.GetFileName(Path.GetDirectoryName(classPathFile.FullName));
                var classPathXml = new XmlDocument();
                classPathXml.Load(classPathFile.FullName);

                foreach (XmlElement classPathEntry in classPathXml.SelectNodes(@"//classpathentry")) {
                    var path = classPathEntry.GetAttribute("path");
                    if (!path.Contains(".USER_LIBRARY")) {
                        continue;
                    }

                    var libName = path.Substring(path.LastIndexOf("/") + 1);
                    if (!result.ContainsKey(libName)) result[libName] = new EclipseWorkspaceLibrary() { LibName = libName };
                    // A project listing the same library twice is recorded once.
                    if (!result[libName].ReferencedProjects.Contains(projectName, StringComparer.CurrentCultureIgnoreCase)) result[libName].ReferencedProjects.Add(projectName);
                }
            }

            return result;
        }

        /// <summary>
        /// Undoes the properties-file escapes \= and \: and turns the two-character sequences \r
        /// and \n into real line breaks before parsing.
        /// </summary>
        private static XmlDocument LoadXmlDoc(string sxml) {
            var xmlDoc = new XmlDocument();
            sxml = sxml.Replace(@"\=", "=");
            sxml = sxml.Replace(@"\:", ":");
            sxml = sxml.Replace(@"\r", "\r");
            sxml = sxml.Replace(@"\n", "\n");
            xmlDoc.LoadXml(sxml);
            return xmlDoc;
        }

        /// <summary>
        /// Null or empty input comes back unchanged. Example on Windows: "C\:/libs/a.jar" becomes
        /// "C:\libs\a.jar".
        /// </summary>
        private static string DecodePath(string path) {
            if (string.IsNullOrEmpty(path)) return path;
            // Turns forward slashes into the platform's separator (backslashes on Windows).
            return path.Replace(@"\:", ":").Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
