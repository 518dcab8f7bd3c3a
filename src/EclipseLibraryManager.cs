/*
 * Reads and rewrites the Eclipse user libraries kept in a workspace's JDT Core preferences file,
 * where each library is one line: a key made of the library prefix plus the name (spaces escaped
 * as backslash-space), then an escaped XML value listing archive paths. GetLibraries parses each
 * such line with TryParseLibrary, checks every archive for existence and adds the project names
 * that CollectReferences finds in top-level .classpath files. SetLibrary and RelocateLibraries
 * rewrite lines in place and then return freshly parsed state through GetLibraries. Every public
 * method reaches GetPreferencesPath, which throws when the workspace or preferences file is
 * missing.
 */
using System.Text;
using System.Xml;

namespace Belveza.Development
{
    /// <summary>
    /// Provides access to the user libraries stored in the Eclipse JDT Core preferences file.
    /// </summary>
    public class EclipseLibraryManager
    {
        private const string LibraryPrefix = "org.eclipse.jdt.core.userLibrary.";
        /// <summary>
        /// Combined with the full workspace path in GetPreferencesPath.
        /// </summary>
        private const string PreferencesRelativePath = @".metadata\.plugins\org.eclipse.core.runtime\.settings\org.eclipse.jdt.core.prefs";

        /// <summary>
        /// Gets all Eclipse user libraries defined in the specified workspace.
        /// </summary>
        /// <param name="workspacePath">The Eclipse workspace directory.</param>
        /// <returns>The libraries defined in the workspace ordered by name.</returns>
        public IReadOnlyList<EclipseLibraryInfo> GetLibraries(string workspacePath)
        {
            // Throws before anything is read if the workspace has no .metadata folder or no
            // preferences file.
            string preferencesPath = GetPreferencesPath(workspacePath);
            Dictionary<string, List<string>> references = CollectReferences(workspacePath);

            List<EclipseLibraryInfo> libraries = new List<EclipseLibraryInfo>();
            foreach (string line in File.ReadAllLines(preferencesPath, Encoding.UTF8))
            {
                // Settings lines that are not user-library definitions are skipped; a library line
                // whose value is not well-formed XML makes LoadXml throw out of this method.
                if (TryParseLibrary(line, out string name, out List<string> jarFiles) == false)
                    continue;

                EclipseLibraryInfo library = new EclipseLibraryInfo { Name = name };
                library.JarFiles.AddRange(jarFiles);
                // JarFiles are already full paths from DecodeArchivePath, so MissingFiles is the
                // subset of them not present on disk at the time of this call.
                library.MissingFiles.AddRange(jarFiles.Where(path => File.Exists(path) == false));

                // The lookup is case-insensitive; a library that no project references keeps an
                // empty ReferencedProjects list.
                if (references.TryGetValue(name, out List<string>? projects))
                    library.ReferencedProjects.AddRange(projects);

                libraries.Add(library);
            }

            return libraries.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Creates or replaces an Eclipse user library definition.
        /// </summary>
        /// <param name="workspacePath">The Eclipse workspace directory.</param>
        /// <param name="name">The library name.</param>
        /// <param name="jarFiles">The JAR files to reference.</param>
        /// <param name="replaceAll">True to replace all libraries with the specified library.</param>
        /// <returns>The resulting library definition.</returns>
        public EclipseLibraryInfo SetLibrary(string workspacePath, string name, IEnumerable<string> jarFiles, bool replaceAll = false)
        {
            if ( string.IsNullOrWhiteSpace ( name ) ) throw new ArgumentException ( "Library name must be specified.", nameof ( name ) );
            if ( jarFiles == null ) throw new ArgumentNullException ( nameof ( jarFiles ) );

            // Every path is validated first, so one bad entry throws before the preferences file
            // is touched; duplicates collapse case-insensitively, e.g. "lib\a.jar" and "LIB\A.JAR"
            // become one archive.
            List<string> normalizedFiles = jarFiles.Select(ValidateJarFile)
                                                   .Distinct(StringComparer.CurrentCultureIgnoreCase)
                                                   .ToList();
            if ( normalizedFiles.Count == 0 ) throw new ArgumentException ( "At least one JAR file must be specified.", nameof ( jarFiles ) );

            string preferencesPath = GetPreferencesPath ( workspacePath );
            List<string> lines = new List<string>();
            // Index in the kept lines where the new definition goes; -1 until a replaced line is
            // seen.
            int insertIndex = -1;

            foreach (string line in File.ReadAllLines(preferencesPath, Encoding.UTF8))
            {
                // A matching line is dropped and the current kept-line count becomes the insert
                // position. Example: lines [x, libA, y, libB] replacing libB keeps [x, libA, y]
                // with insertIndex 2? No: x, libA, y are kept first, so insertIndex is 3 and the
                // new libB lands where the old one stood. With replaceAll every library line is
                // dropped and the new one takes the first one's place.
                if ( TryParseLibrary ( line, out string existingName, out _ ) && (replaceAll || string.Equals ( existingName, name, StringComparison.CurrentCultureIgnoreCase )))
                {
                    // Preserve the original ordering by inserting the replacement at the first occurrence.
                    if ( insertIndex < 0 ) insertIndex = lines.Count;
                    continue;
                }

                lines.Add ( line );
            }

            // No existing match: the new definition is appended at the end.
            if ( insertIndex < 0 ) insertIndex = lines.Count;

            lines.Insert ( insertIndex, SerializeLibrary(name, normalizedFiles) );
            // Written as UTF-8 without a byte order mark.
            File.WriteAllLines(preferencesPath, lines, new UTF8Encoding(false));

            // All same-named lines were removed above, so exactly one definition matches the name,
            // and Single returns it re-read from disk with missing files and references filled in.
            return GetLibraries(workspacePath).Single(item => string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Re-targets user-library references after moving library JAR files into another directory tree.
        /// </summary>
        /// <param name="workspacePath">The Eclipse workspace directory.</param>
        /// <param name="libraryDirectory">The directory searched recursively for replacement JAR files.</param>
        /// <returns>The relocation result including all files that could not be matched.</returns>
        public EclipseLibraryRelocationResult RelocateLibraries(string workspacePath, string libraryDirectory)
        {
            if ( string.IsNullOrWhiteSpace ( libraryDirectory ) ) throw new ArgumentException ( "Library directory must be specified.", nameof ( libraryDirectory ) );

            string fullLibraryDirectory = Path.GetFullPath(libraryDirectory);
            if ( Directory.Exists ( fullLibraryDirectory ) == false ) throw new DirectoryNotFoundException ( $"Library directory not found: {fullLibraryDirectory}" );

            // Maps each jar file name (case-insensitive) to every full path under the library
            // directory that carries it; more than one path for a name is only rejected later,
            // when a library actually uses that name.
            Dictionary<string, List<string>> candidates = Directory
                .GetFiles ( fullLibraryDirectory, "*.jar", SearchOption.AllDirectories )
                .GroupBy ( path => Path.GetFileName ( path ), StringComparer.CurrentCultureIgnoreCase )
                .ToDictionary ( group => group.Key, group => group.Select ( Path.GetFullPath ).ToList (), StringComparer.CurrentCultureIgnoreCase );

            string preferencesPath = GetPreferencesPath ( workspacePath );
            string[] lines = File.ReadAllLines ( preferencesPath, Encoding.UTF8 );
            EclipseLibraryRelocationResult result = new EclipseLibraryRelocationResult
            {
                WorkspacePath = Path.GetFullPath ( workspacePath ),
                LibraryDirectory = fullLibraryDirectory
            };

            // Lines are replaced only when TryRelocateLibraryLine reports a changed archive path;
            // all others keep their exact text.
            for ( int i = 0; i < lines.Length; i++ )
            {
                if ( TryRelocateLibraryLine ( lines[i], candidates, result, out string? relocatedLine ) == false ) continue;

                lines[i] = relocatedLine;
            }

            // The file is rewritten only when at least one path moved; an ambiguity exception from
            // a line aborts the loop before this write, so nothing is saved.
            if ( result.RelocatedFiles.Count > 0 )
                File.WriteAllLines ( preferencesPath, lines, new UTF8Encoding ( false ) );

            result.Libraries.AddRange ( GetLibraries ( workspacePath ) );
            return result;
        }

        /// <summary>
        /// Tests whether the specified library name exists in the workspace.
        /// </summary>
        /// <param name="workspacePath">The Eclipse workspace directory.</param>
        /// <param name="name">The library name to test.</param>
        /// <returns>True if the library name exists, otherwise false.</returns>
        public bool TestLibraryName(string workspacePath, string name)
        {
            if ( string.IsNullOrWhiteSpace ( name ) ) throw new ArgumentException ( "Library name must be specified.", nameof ( name ) );

            return GetLibraries ( workspacePath ).Any ( item => string.Equals ( item.Name, name, StringComparison.CurrentCultureIgnoreCase ) );
        }

        /// <summary>
        /// Tests whether the specified JAR file is referenced by an Eclipse user library.
        /// </summary>
        /// <param name="workspacePath">The Eclipse workspace directory.</param>
        /// <param name="jarFile">The JAR file to test.</param>
        /// <returns>True if any library references the specified JAR file, otherwise false.</returns>
        public bool TestJarFile(string workspacePath, string jarFile)
        {
            if ( string.IsNullOrWhiteSpace ( jarFile ) ) throw new ArgumentException ( "JAR file path must be specified.", nameof ( jarFile ) );

            string fullPath = Path.GetFullPath(jarFile);
            // Library JarFiles are full paths, so the argument is made full too before the
            // case-insensitive comparison.
            return GetLibraries ( workspacePath ).Any ( item => item.JarFiles.Contains ( fullPath, StringComparer.CurrentCultureIgnoreCase ) );
        }

        private static string GetPreferencesPath(string workspacePath)
        {
            if ( string.IsNullOrWhiteSpace ( workspacePath ) ) throw new ArgumentException ( "Eclipse workspace path must be specified.", nameof ( workspacePath ) );

            string fullWorkspacePath = Path.GetFullPath(workspacePath);
            // A workspace here is any existing directory with a .metadata subdirectory.
            if ( EclipseLibraryAdjuster.IsEclipseWorkspace ( fullWorkspacePath ) == false ) throw new DirectoryNotFoundException ( $"Eclipse workspace not found: {fullWorkspacePath}" );

            string preferencesPath = Path.Combine(fullWorkspacePath, PreferencesRelativePath);
            if ( File.Exists ( preferencesPath ) == false ) throw new FileNotFoundException ( "Eclipse JDT preferences file not found.", preferencesPath );

            return preferencesPath;
        }

        private static string ValidateJarFile( string jarFile)
        {
            if ( string.IsNullOrWhiteSpace ( jarFile ) ) throw new ArgumentException ( "JAR file paths cannot be empty.", nameof ( jarFile ) );

            string fullPath = Path.GetFullPath(jarFile);
            // The extension check ignores case, so "A.JAR" passes.
            if ( string.Equals ( Path.GetExtension ( fullPath ), ".jar", StringComparison.OrdinalIgnoreCase ) == false ) throw new ArgumentException ( $"Library files must have a .jar extension: {jarFile}", nameof ( jarFile ) );
            if ( File.Exists ( fullPath ) == false ) throw new FileNotFoundException ( "JAR file not found.", fullPath );

            return fullPath;
        }

        private static bool TryParseLibrary(string line, out string name, out List<string> jarFiles)
        {
            // The outputs are only meaningful when the method returns true.
            name = null!;
            jarFiles = null!;

            // The prefix must start the line exactly and with matching case.
            if ( string.IsNullOrEmpty ( line ) || line.StartsWith ( LibraryPrefix, StringComparison.Ordinal ) == false ) return false;

            // Skips "\=" so an escaped equals sign inside the key is not taken as the separator.
            int separator = FindUnescapedEquals(line);
            if ( separator < 0 ) return false;

            // Example: "org.eclipse.jdt.core.userLibrary.My\ Lib=..." yields the name "My Lib".
            name = line.Substring ( LibraryPrefix.Length, separator - LibraryPrefix.Length ).Replace ( @"\ ", " " );

            XmlDocument xml = new XmlDocument();
            xml.LoadXml(DecodePropertyValue(line.Substring(separator + 1)));
            // Collects archive elements at any depth; each path becomes a full platform path
            // through DecodeArchivePath.
            jarFiles = xml.SelectNodes("//archive")
                          .Cast<XmlNode>()
                          .OfType<XmlElement>()
                          .Select(element => DecodeArchivePath(element.GetAttribute("path")))
                          .Where(path => string.IsNullOrWhiteSpace(path) == false)
                          .ToList();

            return true;
        }

        private static int FindUnescapedEquals(string value)
        {
            for ( int i = 0; i < value.Length; i++ )
            {
                // Only the character directly before is checked; an equals sign at position 0
                // counts as unescaped.
                if ( value[i] == '=' && ( i == 0 || value[i - 1] != '\\' ) ) return i;
            }

            return -1;
        }

        private static string SerializeLibrary(string name, IEnumerable<string> jarFiles)
        {
            XmlDocument xml = new XmlDocument();
            XmlDeclaration? declaration = xml.CreateXmlDeclaration("1.0", "UTF-8", null);
            if ( declaration != null ) xml.AppendChild ( declaration );

            // Builds the same userlibrary root and attributes for every library written by
            // SetLibrary.
            XmlElement root = xml.CreateElement("userlibrary");
            root.SetAttribute("systemlibrary", "false");
            root.SetAttribute("version", "2");
            xml.AppendChild(root);

            foreach (string jarFile in jarFiles)
            {
                XmlElement archive = xml.CreateElement("archive");
                // Archive paths are stored with forward slashes, e.g. "C:/libs/a.jar".
                archive.SetAttribute("path", jarFile.Replace('\\', '/'));
                root.AppendChild(archive);
            }

            string value;
            using ( MemoryStream stream = new MemoryStream() )
            {
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Encoding = new UTF8Encoding(false),
                    Indent = true,
                    IndentChars = "\t",
                    NewLineChars = "\r\n"
                };
                using ( XmlWriter writer = XmlWriter.Create(stream, settings) )
                {
                    xml.Save(writer);
                }

                value = Encoding.UTF8.GetString(stream.ToArray());
            }

            // Example: name "My Lib" gives the key "org.eclipse.jdt.core.userLibrary.My\ Lib", and
            // the XML has "=", ":" and line breaks escaped so it fits on one property line.
            return LibraryPrefix + name.Replace(" ", @"\ ") + "=" + EncodePropertyValue(value);
        }

        private static bool TryRelocateLibraryLine(string line, Dictionary<string, List<string>> candidates, EclipseLibraryRelocationResult result, out string relocatedLine)
        {
            relocatedLine = line;

            // Used as a filter; the parsed values are discarded and the XML is loaded again below
            // so that it can be edited.
            if ( TryParseLibrary ( line, out _, out _ ) == false ) return false;

            int separator = FindUnescapedEquals(line);
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(DecodePropertyValue(line.Substring(separator + 1)));

            bool changed = false;
            foreach (XmlElement archive in xml.SelectNodes("//archive").Cast<XmlNode>().OfType<XmlElement>())
            {
                string oldPath = DecodeArchivePath(archive.GetAttribute("path"));
                string fileName = Path.GetFileName(oldPath);

                // An archive with no same-named candidate is recorded once per distinct path,
                // compared case-insensitively, across all libraries.
                if ( candidates.TryGetValue ( fileName, out List<string>? matches ) == false )
                {
                    if ( result.UnmatchedFiles.Contains ( oldPath, StringComparer.CurrentCultureIgnoreCase ) == false ) result.UnmatchedFiles.Add ( oldPath );
                    continue;
                }

                // Two candidates with one file name make the target ambiguous, and the exception
                // ends the whole relocation.
                if ( matches.Count > 1 ) throw new InvalidOperationException ( $"Multiple relocation candidates named '{fileName}' were found below {result.LibraryDirectory}." );

                string newPath = matches[0];
                // An archive already pointing at its candidate is neither changed nor reported.
                if ( string.Equals ( oldPath, newPath, StringComparison.CurrentCultureIgnoreCase ) ) continue;

                archive.SetAttribute ( "path", newPath.Replace ( '\\', '/' ) );
                result.RelocatedFiles.Add ( new EclipseLibraryRelocation { OldPath = oldPath, NewPath = newPath } );
                changed = true;
            }

            if ( changed == false ) return false;

            // The key and separator are kept verbatim; only the value after the separator is
            // re-encoded.
            relocatedLine = line.Substring(0, separator + 1) + EncodePropertyValue(SerializeXml(xml));
            return true;
        }

        private static string SerializeXml(XmlDocument xml)
        {
            using ( MemoryStream stream = new MemoryStream() )
            {
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Encoding = new UTF8Encoding(false),
                    Indent = true,
                    IndentChars = "\t",
                    NewLineChars = "\r\n"
                };
                using ( XmlWriter writer = XmlWriter.Create(stream, settings) )
                {
                    xml.Save(writer);
                }

                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Escapes the separators of the properties format; " /&gt;" is also shortened to "/&gt;",
        /// which DecodePropertyValue does not restore and which XML parsing accepts either way.
        /// </summary>
        private static string EncodePropertyValue(string value) => value
            .Replace("=", @"\=")
            .Replace(":", @"\:")
            .Replace("\r", @"\r")
            .Replace("\n", @"\n")
            .Replace(" />", @"/>");

        /// <summary>
        /// Reverses the escapes; ":" must be unescaped so drive letters in paths parse, e.g.
        /// "C\:/libs" becomes "C:/libs".
        /// </summary>
        private static string DecodePropertyValue(string value) => value
            .Replace(@"\=", "=")
            .Replace(@"\:", ":")
            .Replace(@"\r", "\r")
            .Replace(@"\n", "\n");

        /// <summary>
        /// Also handles a path that still carries "\:", then switches to the platform separator and
        /// resolves relative paths against the current directory.
        /// </summary>
        private static string DecodeArchivePath( string value ) => Path.GetFullPath ( value
            .Replace ( @"\:", ":" )
            .Replace ( '/', Path.DirectorySeparatorChar ) );

        private static Dictionary<string, List<string>> CollectReferences(string workspacePath)
        {
            Dictionary<string, List<string>> references = new Dictionary<string, List<string>>(StringComparer.CurrentCultureIgnoreCase);

            // Only direct subdirectories of the workspace are treated as projects.
            foreach (string projectDirectory in Directory.GetDirectories(workspacePath, "*", SearchOption.TopDirectoryOnly))
            {
                string classpathPath = Path.Combine(projectDirectory, ".classpath");
                if ( File.Exists ( classpathPath ) == false ) continue;

                XmlDocument xml = new XmlDocument();
                xml.Load(classpathPath);

                foreach (XmlElement entry in xml.SelectNodes("//classpathentry").Cast<XmlNode>().OfType<XmlElement>())
                {
                    string path = entry.GetAttribute("path");
                    // The library name is the text after this marker, matched with exact case.
                    int libraryMarkerIndex = path.IndexOf("org.eclipse.jdt.USER_LIBRARY/", StringComparison.Ordinal);
                    if ( libraryMarkerIndex < 0 ) continue;

                    string libraryName = path.Substring(libraryMarkerIndex + "org.eclipse.jdt.USER_LIBRARY/".Length);
                    if ( references.TryGetValue ( libraryName, out List<string>? projects ) == false ) references[libraryName] = projects = new List<string>();

                    string projectName = new DirectoryInfo(projectDirectory).Name;
                    // A project is listed once per library even if its .classpath names it
                    // repeatedly.
                    if ( projects.Contains ( projectName, StringComparer.CurrentCultureIgnoreCase ) == false ) projects.Add ( projectName );
                }
            }

            return references;
        }
    }
}
