using System.Text;
using System.Xml;

namespace Belveza.Development
{
    /// <summary>
    /// Provides functionality to synchronize Eclipse user-library references with audit and repair state.
    /// </summary>
    public class EclipseLibraryAdjuster
    {
        /// <summary>
        /// Represents the mapped state and audit state for a single Eclipse user library.
        /// </summary>
        public class EclipseLibrary
        {
            /// <summary>
            /// Gets or sets the display name of the library.
            /// </summary>
            public string? LibName { get; set; }

            /// <summary>
            /// Gets a list of project names which are referencing this library.
            /// </summary>
            public List<string> ReferencedProjects { get; set; } = new List<string>();

            /// <summary>
            /// Gets a value indicating whether any project references this library.
            /// </summary>
            public bool HasReferences { get => ReferencedProjects.Count > 0; }

            /// <summary>
            /// Gets a list of paths to which no file could be mapped.
            /// </summary>
            public List<string> MissingFiles { get; set; } = new List<string> ();

            /// <summary>
            /// Gets a value indicating whether at least one path could not be resolved to an exisitng jar file.
            /// </summary>
            public bool HasMissingFiles { get => MissingFiles.Count > 0; }

            /// <summary>
            /// Gets or sets a value indicating whether this library entry is to be removed from the Eclipse preferences.
            /// </summary>
            public bool Removed { get; set; }

            /// <summary>
            /// Gets a string representation of the current library, which is its <see cref="LibName"/>.
            /// </summary>
            public override string? ToString()
            {
                return LibName;
            }
        }

        /// <summary>
        /// Turns a Java properties value back into XML. Only the four escapes Eclipse writes are
        /// undone; any other backslash sequence stays literal and may make LoadXml throw.
        /// </summary>
        private static XmlDocument loadXmlDoc(string sxml)
        {
            XmlDocument xml = new XmlDocument();

            // unescape
            sxml = sxml.Replace(@"\=", @"=");
            sxml = sxml.Replace(@"\:", @":");
            sxml = sxml.Replace(@"\r", "\r");
            sxml = sxml.Replace(@"\n", "\n");

            xml.LoadXml(sxml);

            return xml;
        }
        /// <summary>
        /// Does the reverse of loadXmlDoc so the value fits on one properties line. " /&gt;" is
        /// shortened to "/&gt;" to match how Eclipse writes empty elements.
        /// </summary>
        private static string serXmlDoc(XmlDocument xml)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                xml.Save(ms);
                string sxml = Encoding.UTF8.GetString(ms.ToArray());

                // escape
                sxml = sxml.Replace(@"=", @"\=");
                sxml = sxml.Replace(@":", @"\:");
                sxml = sxml.Replace("\r", @"\r");
                sxml = sxml.Replace("\n", @"\n");
                sxml = sxml.Replace(" />", @"/>");

                // remove the preamble
                string spreamble = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
                // XmlDocument.Save writes a UTF-8 byte order mark into the stream. Once decoded,
                // it would sit at the start of the value unless it is removed here.
                if (sxml.StartsWith(spreamble))
                {
                    sxml = sxml.Substring(spreamble.Length);
                }

                return sxml;
            }
        }

        private Dictionary<string, EclipseLibrary> m_allLibraries = new Dictionary<string, EclipseLibrary>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Gets a dictionary of all known or changed libraries.
        /// </summary>
        public Dictionary<string, EclipseLibrary> AllLibraries { get => m_allLibraries; }

        /// <summary>
        /// Adjusts the <c>org.eclipse.jdt.core.prefs</c> file within the specified Eclipse workspace path to replace user-library references
        /// to use jar-file paths in the provided directory.
        /// </summary>
        /// <remarks>If the specified library path contains subdirectories, they will be searched for .jar
        /// files as well. An .jar file must be found for all libraries referenced by projects below the containing
        /// eclipse directory. If not found, a library entry will be added to the <c>MissingFiles</c> list.</remarks>
        /// <param name="eclipseWorkspacePath">The path to the directory containing the development projects to adjust.</param>
        /// <param name="libPath">The path to the directory containing the new library files to be used instead of the current ones.</param>
        /// <param name="removeNotReferencedLibs"><inheritdoc cref="EclipseLibrary.Removed" path="/summary"/></param>
        public void AdjustLibraries(string eclipseWorkspacePath, string libPath, bool removeNotReferencedLibs = false)
        {
            const string c_sLibSettingsFile = "org.eclipse.jdt.core.prefs";

            if ( string.IsNullOrEmpty(libPath)) throw new ArgumentException("Library path is empty");
            if ( string.IsNullOrEmpty(eclipseWorkspacePath)) throw new ArgumentException("Eclipse Workspace path is empty");

            // The path is built with backslashes, so the settings file is only found on Windows.
            string sSettingsFile = Path.Combine(eclipseWorkspacePath, @".metadata\.plugins\org.eclipse.core.runtime\.settings", c_sLibSettingsFile);

            Dictionary<string, EclipseLibrary> dictResult = new Dictionary<string, EclipseLibrary> (StringComparer.CurrentCultureIgnoreCase);

            // If the settings file or the library folder is missing, nothing is read or written
            // and AllLibraries keeps its previous contents.
            if ( File.Exists ( sSettingsFile ) && Directory.Exists(libPath))
            {
                // get list of library files
                DirectoryInfo dilibPath = new DirectoryInfo(libPath);
                DirectoryInfo dieclipseWSPath = new DirectoryInfo(eclipseWorkspacePath);

                // scan classpath files and give referenced libraries
                foreach (FileInfo fi in dieclipseWSPath.GetFiles("*.classpath", SearchOption.AllDirectories))
                {
                    string sProject = Path.GetFileName( Path.GetDirectoryName( fi.FullName ) );

                    XmlDocument xmldoc = new XmlDocument();

                    xmldoc.Load(fi.FullName);

                    XmlNodeList nodes = xmldoc.SelectNodes("//classpathentry");

                    foreach (XmlElement e in nodes)
                    {
                        string spath = e.GetAttribute("path");

                        // The library name is the last slash segment of the container path, so a
                        // container path without a slash gives the whole path.
                        if (spath.Contains(".USER_LIBRARY"))
                        {
                            string slibName = spath.Substring(spath.LastIndexOf("/") + 1);

                            if (dictResult.ContainsKey(slibName) == false)
                            {
                                EclipseLibrary libNew = new EclipseLibrary() { LibName = slibName };

                                dictResult[slibName] = libNew;

                                libNew.ReferencedProjects.Add(sProject);
                            }
                            else
                            {
                                dictResult[slibName].ReferencedProjects.Add(sProject);
                            }
                        }
                    }
                }

                // get all library jars

                FileInfo[] libJars = dilibPath.GetFiles("*.jar", SearchOption.AllDirectories);

                string[] sAllLines = File.ReadAllLines(sSettingsFile, System.Text.Encoding.UTF8);
                List<string> lAdjustedLines = new List<string>();

                // then fix up library paths and write them back to file
                foreach (string sLine in sAllLines)
                {
                    string sNewLine = sLine;

                    // Any line that merely contains "userLibrary" is treated as a key=value
                    // library entry. A line with no "=" leaves lni with one element, and lni[1]
                    // then throws.
                    if (sLine.Contains("userLibrary"))
                    {
                        var lni = sLine.Split(new char[] { '=' }, 2);

                        // The key escape "\ " is undone so that names with spaces match the names
                        // found in the .classpath files.
                        string slibName = lni[0].Replace("org.eclipse.jdt.core.userLibrary.", "").Replace(@"\ ", " ");
                        XmlDocument xml = loadXmlDoc(lni[1]);

                        bool bChanged = false;

                        // A library defined in the preferences but never referenced still gets an
                        // entry, with no projects, so it can be reported and removed.
                        EclipseLibrary mi = (dictResult.ContainsKey ( slibName ) ? dictResult[slibName] : null );
                        if (mi == null)
                        {
                            mi = new EclipseLibrary() { LibName = slibName };
                            dictResult.Add(slibName, mi);
                        }

                        // fixup all path
                        foreach (XmlNode xn in xml.SelectNodes("//archive"))
                        {
                            XmlElement xe = xn as XmlElement;
                            if (xe != null)
                            {
                                string spath = xe.GetAttribute("path");

                                int ilast = spath.LastIndexOf("/");
                                string sfilename = spath.Substring(ilast + 1);

                                // The match uses only the file name, ignoring case, against jars
                                // anywhere below libPath. If several jars share a name, the first
                                // one enumerated wins.
                                FileInfo found = libJars.FirstOrDefault(i => String.Compare(i.Name, sfilename, true) == 0);
                                if (found != null)
                                {
                                    // Eclipse stores archive paths with forward slashes, so
                                    // backslashes from Windows paths are converted.
                                    xe.SetAttribute("path", found.FullName.Replace(@"\", @"/"));
                                    bChanged = true;
                                }
                                else
                                {
                                    mi.MissingFiles.Add ( spath );
                                }
                            }
                        }

                        // The line is re-serialized only when a path changed, so untouched entries
                        // keep their exact original text.
                        if (bChanged)
                        {
                            lni[1] = serXmlDoc(xml);
                            sNewLine = string.Join("=", lni);
                        }

                        // Removal depends only on references found in the .classpath files. A
                        // library with missing jars but at least one reference is kept.
                        if (removeNotReferencedLibs)
                        {
                            if (mi.HasReferences == false)
                            {
                                sNewLine = null;
                                mi.Removed = true;
                            }
                        }
                    }

                    if (sNewLine != null) lAdjustedLines.Add(sNewLine);
                }

                // AllLibraries is replaced only after a full pass, and it includes libraries seen
                // only in .classpath files.
                m_allLibraries = dictResult;

                // The whole file is rewritten, in UTF-8 with a byte order mark, even when no line
                // changed.
                File.WriteAllLines(sSettingsFile, lAdjustedLines.ToArray(), System.Text.Encoding.UTF8);
            }
        }

        /// <summary>
        /// Retrieves the file path to the Eclipse IDE executable, searching all available drives.
        /// </summary>
        /// <remarks>This method enumerates all root directories on the system, looking for the Eclipse
        /// executable in the typical installation path. If no Eclipse IDE is found, the method returns null.
        /// Searching may be time-consuming on systems with many or slow drives.</remarks>
        /// <returns>The full path to the Eclipse IDE executable if found; otherwise, null.</returns>
        public static string? GetEclipseIDEPath()
        {
            string? sResult = null;

            // Only <drive root>\eclipse\eclipse.exe is probed. The first drive in enumeration
            // order that has it is returned.
            foreach (DriveInfo driveInfo in DriveInfo.GetDrives())
            {
                string sPath = Path.Combine(driveInfo.RootDirectory.FullName, "eclipse", "eclipse.exe");

                if (File.Exists(sPath))
                {
                    sResult = sPath;
                    break;
                }
            }            

            return sResult;
        }

        /// <summary>
        /// Retrieves the full paths of directories within the specified base directory that are recognized as Eclipse
        /// workspaces.
        /// </summary>
        /// <remarks>A directory is recognized as an Eclipse workspace if it contains a .metadata
        /// subdirectory. The search can be limited to the top-level directory or extended to all subdirectories, as
        /// specified by the <paramref name="so"/> parameter.</remarks>
        /// <param name="baseDir">The path to the root directory in which to search for Eclipse workspaces. Cannot be null or empty.</param>
        /// <param name="so">A value that specifies whether to search only the top-level directory or all subdirectories. The default is
        /// <see cref="SearchOption.TopDirectoryOnly"/>.</param>
        /// <returns>An array of strings containing the full paths of all directories that are identified as Eclipse workspaces. The
        /// array is empty if no workspaces are found.</returns>
        /// <exception cref="DirectoryNotFoundException">Thrown if <paramref name="baseDir"/> does not exist.</exception>
        public static string[] GetWorkspaceDirectories(string baseDir, SearchOption so = SearchOption.TopDirectoryOnly)
        {
            DirectoryInfo di = new DirectoryInfo(baseDir);

            List<string> lstDirs = new List<string>();

            // With AllDirectories, nested folders are tested too, so a workspace inside another
            // workspace is also returned.
            foreach (DirectoryInfo dii in di.GetDirectories("*.*", so))
            {
                if (EclipseLibraryAdjuster.IsEclipseWorkspace(dii.FullName))
                {
                    lstDirs.Add(dii.FullName);
                }
            }

            return lstDirs.ToArray();
        }

        /// <summary>
        /// Determines whether the specified directory is a valid Eclipse workspace.
        /// </summary>
        /// <remarks>A directory is considered a valid Eclipse workspace if it exists and contains a
        /// .metadata subdirectory. This method does not validate the contents of the .metadata directory.</remarks>
        /// <param name="dir">The full path to the directory to check. Cannot be null or empty.</param>
        /// <returns>true if the specified directory exists and contains a .metadata subdirectory, indicating it is an Eclipse
        /// workspace; otherwise, false.</returns>
        public static bool IsEclipseWorkspace(string dir)
        {
            bool bResult = false;

            if (Directory.Exists(dir))
            {
                string metaPath = Path.Combine(dir, ".metadata");
                if (Directory.Exists(metaPath))
                {
                    bResult = true;
                }
            }

            return bResult;
        }
    }
}
