using Belveza.Development.Xml;
using Belveza.Development.Xml.Eclipse;
namespace Belveza.Development
{
    /// <summary>
    /// Provides functionality to locate and manage references to development projects within specified search directories.
    /// </summary>
    /// <remarks>The DevelopmentProjectLocator class scans one or more directories to identify development
    /// projects, such as Visual Studio .csproj or .vbproj files, and maintains a collection of references to these
    /// projects. It is typically used in tools or utilities that need to analyze, inventory, or interact with multiple
    /// development projects across a codebase. The class excludes common build output and dependency directories from
    /// search to improve performance and relevance of results.</remarks>
    public class DevelopmentProjectLocator
    {
        /// <summary>
        /// Gets the collection of references to development projects discovered in the specified directories.
        /// </summary>
        /// <remarks>The returned list reflects the results of the most recent project scan performed by
        /// this instance.</remarks>
        public List<DevelopmentProjectReference> References { get => m_references; }

        private readonly string[] m_searchDirs;
        private readonly List<DevelopmentProjectReference> m_references = new List<DevelopmentProjectReference>();
        private readonly HashSet<string> m_skipDirs = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase)
        {
            ".git",
            ".svn",
            ".vs",
            ".metadata",
            "bin",
            "obj",
            "node_modules",
            "packages",
        };

        /// <summary>
        /// Initializes a new instance of the DevelopmentProjectLocator class for the specified search directory.
        /// </summary>
        /// <param name="searchDir">The root directory to search for development projects.</param>
        public DevelopmentProjectLocator(string searchDir)
            :this(new string[] { searchDir })
        { }

        /// <summary>
        /// Initializes a new instance of the DevelopmentProjectLocator class with the specified directories to search for development projects.
        /// </summary>
        /// <param name="searchDirs">An array of directory paths to be searched for development projects. If null, an empty array is used by default.</param>
        public DevelopmentProjectLocator(string[] searchDirs)
        {
            m_searchDirs = searchDirs ?? [];
        }

        /// <summary>
        /// Refreshes the collection of development project references by scanning the configured search directories.
        /// </summary>
        /// <remarks>If a search directory does not exist, it is ignored. The method clears any previously
        /// discovered references before performing the scan. This method does not return any value; inspect the
        /// project references collection after calling to retrieve the updated results.</remarks>
        public void Refresh()
        {
            m_references.Clear();

            // Entries that are null, blank or not an existing directory are skipped silently, so a
            // bad path yields no references instead of an exception.
            foreach ( string si in m_searchDirs.Where ( i => !string.IsNullOrWhiteSpace ( i ) && Directory.Exists ( i ) ) )
                ScanDirectory ( new DirectoryInfo ( si ) );
        }

        #region Private Methods
        private void ScanDirectory ( DirectoryInfo di )
        {
            // The name check runs before any enumeration, so a skipped folder and everything below
            // it is never read. Matching ignores case, so "Bin" and "BIN" are skipped too.
            if ( m_skipDirs.Contains ( di.Name ) )
                return;

            // An access or not-found failure in one directory drops only that subtree; references
            // already added from it are kept and the scan goes on with its siblings.
            try
            {
                AddVisualStudioProjects ( di );
                // A folder holding both a project file and a Gradle or Eclipse marker gives one
                // reference from each call, so the list can hold several entries for one
                // directory.
                AddJavaProjects ( di );

                // Recursion has no depth limit and follows directory links, so a link cycle is
                // bounded only by the access and not-found catch above.
                foreach ( DirectoryInfo gi in di.EnumerateDirectories () )
                    ScanDirectory ( gi );
            }
            catch ( Exception ex ) when ( ex is UnauthorizedAccessException
                                        || ex is DirectoryNotFoundException )
            { }
        }

        private void AddVisualStudioProjects ( DirectoryInfo di )
        {
            // scan for .csproj and .vbproj

            foreach ( FileInfo fi in di.EnumerateFiles ( "*.*", SearchOption.TopDirectoryOnly )
                                       .Where ( i => Extensions.HasExtension ( i, new string[] { ".csproj", ".vbproj" }, true ) ) )
            {
                m_references.Add ( new DevelopmentProjectReference
                {
                    FullName = fi.FullName,
                    RootDirectory = fi.DirectoryName,
                    Name = Path.GetFileNameWithoutExtension ( fi.Name ),
                    LastWriteTimeUtc = fi.LastWriteTimeUtc,
                    IDE = DevelopmentProjectIDE.VisualStudio,
                    Language = fi.Extension.Equals ( ".vbproj", StringComparison.CurrentCultureIgnoreCase )
                                    ? DevelopmentProjectLanguage.VisualBasic
                                    : DevelopmentProjectLanguage.CSharp,
                    SourceMarker = fi.Name
                } );
            }
        }

        /// <summary>
        /// Within one folder, Gradle takes precedence over Eclipse: a .project next to a build file
        /// is ignored. build.gradle is preferred to build.gradle.kts when both exist.
        /// </summary>
        private void AddJavaProjects ( DirectoryInfo di )
        {
            // scan for gradle or eclipse

            FileInfo? gradleFile = di.EnumerateFiles ( "build.gradle", SearchOption.TopDirectoryOnly ).FirstOrDefault ()
                                    ?? di.EnumerateFiles ( "build.gradle.kts", SearchOption.TopDirectoryOnly ).FirstOrDefault ();
            FileInfo? eclipseFile = di.EnumerateFiles ( ".project", SearchOption.TopDirectoryOnly ).FirstOrDefault ();

            if ( gradleFile != null )
            {
                m_references.Add ( new DevelopmentProjectReference
                {
                    FullName = gradleFile.FullName,
                    RootDirectory = di.FullName,
                    Name = di.Name,
                    LastWriteTimeUtc = gradleFile.LastWriteTimeUtc,
                    IDE = DevelopmentProjectIDE.VisualStudioCode,
                    Language = DevelopmentProjectLanguage.Java,
                    SourceMarker = gradleFile.Name
                } );
            }
            else if ( eclipseFile != null )
            {
                // The folder name is the fallback when .project cannot be read or has no name, so
                // a broken project file still yields a reference.
                string sName = di.Name;

                // Any read or parse failure is swallowed here on purpose, so one malformed
                // .project cannot stop the scan.
                try
                {
                    ProjectFile? project = XmlBase<ProjectFile>.FromFile ( eclipseFile.FullName );
                    if ( !string.IsNullOrWhiteSpace ( project?.Name ) )
                        sName = project.Name;
                }
                catch ( Exception )
                { }

                m_references.Add ( new DevelopmentProjectReference
                {
                    FullName = eclipseFile.FullName,
                    RootDirectory = di.FullName,
                    Name = sName,
                    LastWriteTimeUtc = eclipseFile.LastWriteTimeUtc,
                    IDE = DevelopmentProjectIDE.Eclipse,
                    Language = DevelopmentProjectLanguage.Java,
                    SourceMarker = eclipseFile.Name
                } );
            }
        }
        #endregion Private Methods
    }
}
