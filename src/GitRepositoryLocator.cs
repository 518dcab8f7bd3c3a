/*
 * Finds Git working folders by walking down recursively from the entry paths and recording each
 * directory that contains a .git subdirectory. Refresh clears References and rebuilds it. Scanning
 * goes on below each found repository, so nested repositories are listed too, while the .git
 * folders themselves and build or tool folders are never entered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belveza.Development
{
    public class GitRepositoryLocator
    {
        private const string GIT_DIRECTORY = ".git";

        private readonly List<GitRepositoryReference> m_references = new List<GitRepositoryReference>();
        /// <summary>
        /// Matched against a directory's own name at any depth, including the entry directory
        /// itself, ignoring case.
        /// </summary>
        private readonly HashSet<string> m_skipDirs = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase)
        {
            GIT_DIRECTORY, ".svn", ".vs", ".metadata", "bin", "obj", "node_modules", "packages"
        };

        private readonly string[] m_entryPaths;

        public GitRepositoryLocator(string entryPath) : this(new[] { entryPath }) { }

        public GitRepositoryLocator(string[] entryPaths)
        {
            m_entryPaths = entryPaths ?? Array.Empty<string>();
        }

        public List<GitRepositoryReference> References => m_references;

        public void Refresh()
        {
            m_references.Clear();

            // Blank or missing entry paths are skipped without an error.
            foreach (string entryPath in m_entryPaths.Where(i => !string.IsNullOrWhiteSpace(i) && Directory.Exists(i)))
            {
                ScanDirectory(new DirectoryInfo(entryPath));
            }
        }

        private void ScanDirectory(DirectoryInfo di)
        {
            if (m_skipDirs.Contains(di.Name))
                return;

            // An access or not-found error stops only the rest of that directory's subtree; its
            // siblings are still scanned.
            try
            {
                if (Directory.Exists(Path.Combine(di.FullName, GIT_DIRECTORY)))
                {
                    m_references.Add(new GitRepositoryReference
                    {
                        FullName = di.FullName,
                        Name = di.Name
                    });
                }

                foreach (DirectoryInfo child in di.EnumerateDirectories())
                {
                    ScanDirectory(child);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // skip inaccessible directories
            }
            catch (DirectoryNotFoundException)
            {
                // skip removed/renamed directories
            }
        }
    }

    public class GitRepositoryReference
    {
        public string FullName { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Name + " (" + FullName + ")";
        }
    }
}
