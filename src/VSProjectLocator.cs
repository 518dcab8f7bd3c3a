/*
 * Finds project and .nuspec files beneath a set of root directories and wraps each one in a
 * VSProjectReference. Refresh empties References and fills it again, keeping only files that
 * HasExtension accepts for the three listed extensions. Roots that do not exist are skipped, and
 * unreadable subdirectories are passed over.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belveza.Development;

public class VSProjectLocator
{
    /// <summary>
    /// Passed to HasExtension for every file found, so adding an extension here widens the search.
    /// </summary>
    private string[] m_supportedExtensions = new string[] { ".csproj", ".vbproj", ".nuspec" };
    private string[] m_searchDirs = null;
    private List<VSProjectReference> m_references = new List<VSProjectReference>();

    public VSProjectLocator(string searchDir)
        : this(new string[] { searchDir })
    {

    }

    public VSProjectLocator(string[] searchDirs)
    {
        m_searchDirs = searchDirs;
    }

    public List<VSProjectReference> References
    {
        get { return m_references; }
    }

    public string[] SearchDirs
    {
        get { return m_searchDirs; }
    }

    public void Refresh()
    {
        m_references.Clear();

        foreach (var d in m_searchDirs.Select(i=>new DirectoryInfo(i)).Where(i=>i.Exists))
        {
            var options = new EnumerationOptions();
            options.RecurseSubdirectories = true;
            options.IgnoreInaccessible = true;

            foreach (var i in d.EnumerateFiles("*.*", options).Where(i=>i.HasExtension(m_supportedExtensions, true)))
            {
                // The VSProjectReference constructor reads the whole file, so a file that cannot
                // be read throws here and leaves the list only partly filled.
                m_references.Add(new VSProjectReference(i));
            }
        }
    }
}
