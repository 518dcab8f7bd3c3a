/*
 * Finds every directory named exactly "Publish" at any depth beneath a set of root directories and
 * keeps a PublishDirReference for each. Refresh empties and rebuilds the list, so References holds
 * only the results of the last scan. Roots that do not exist are skipped, and subdirectories that
 * cannot be read are passed over rather than ending the walk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belveza.Development;

public class PublishLocator
{
    private string[] m_searchDirs = null;
    /// <summary>
    /// The getter hands out this same list, so callers see each later Refresh and any change they
    /// make to it.
    /// </summary>
    private List<PublishDirReference> m_references = new List<PublishDirReference>();

    public PublishLocator(string searchDir)
        : this(new string[] { searchDir })
    {

    }

    public PublishLocator(string[] searchDirs)
    {
        m_searchDirs = searchDirs;

    }

    public List<PublishDirReference> References
    {
        get { return m_references; }
    }

    public string[] SearchDirs
    {
        get { return m_searchDirs; }
    }

    public void Refresh()
    {
        // Clearing first keeps a second Refresh from adding the same directories again.
        m_references.Clear();

        foreach (var d in m_searchDirs.Select(i => new DirectoryInfo(i)).Where(i => i.Exists))
        {
            var options = new EnumerationOptions();
            options.RecurseSubdirectories = true;
            options.IgnoreInaccessible = true;

            // "*" matches every name, with or without a dot. The name match is ordinal and
            // case-sensitive, so "publish" is not found.
            foreach (var i in d.EnumerateDirectories("*", options).Where(i => i.Name == "Publish"))
            {
                m_references.Add(new PublishDirReference(i));
            }
        }
    }
}
