/*
 * Holds what is known about one project or .nuspec file: its name, path, extension and write time,
 * all taken at construction, plus its whole text read as UTF-8 at that moment. ProjectType
 * classifies that stored text once and caches the result. GetProjectFile uses the type to parse
 * the file from disk again into a VS2022 or legacy model. Later edits to the file are therefore
 * missed by ProjectType but seen by GetProjectFile.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Belveza.Development;

public class VSProjectReference
{
    private DateTime m_lastWriteTime;
    private string m_name;
    private string m_projectFileData = null;
    private string m_extension;
    private string m_fullName;
    private FileInfo m_fileInfo = null;

    /// <summary>
    /// Null until ProjectType is first read.
    /// </summary>
    private VSProjectType? m_projectType = null;

    public VSProjectReference(FileInfo fi)
    {
        m_extension = fi.Extension;
        m_fileInfo = fi;
        m_lastWriteTime = fi.LastWriteTime;
        m_name = Path.GetFileNameWithoutExtension(fi.Name);
        m_projectFileData = File.ReadAllText(fi.FullName, Encoding.UTF8);
        m_fullName = fi.FullName;
    }

    public FileInfo FileInfo
    {
        get { return m_fileInfo; }
    }

    public string FullName
    {
        get { return m_fullName; }
    }

    /// <summary>
    /// True only for a .nuspec, with the extension compared ignoring case, whose path contains
    /// \obj\ in any case. For example, C:\src\App\obj\Release\App.nuspec matches. Only backslashes
    /// are checked.
    /// </summary>
    public bool IsBuildOutput()
    {
        if (String.Compare(m_extension, ".nuspec", true) == 0)
        {
            if (m_fullName.ToLower().Contains(@"\obj\"))
            {
                return true;
            }
        }
        return false;
    }

    public DateTime LastWriteTime
    {
        get { return m_lastWriteTime; }
    }

    public string Name
    {
        get { return m_name; }
    }

    public VSProjectType ProjectType
    {
        get
        {
            if (m_projectType == null)
            {
                var prjType = VSProjectType.Unknown;

                // The SDK test comes first because the legacy test accepts any text containing
                // </Project>, which SDK files also contain.
                if (Xml.VS2022.VSProject.IsProject(m_projectFileData))
                    prjType = VSProjectType.VisualStudio;
                else if (Xml.VSLegacy.VSLegacyProject.IsProject(m_projectFileData))
                    prjType = VSProjectType.VisualStudioLegacy;
                else if (Xml.NuGet.NuGetSpecifier.IsSpecifier(m_projectFileData))
                    prjType = VSProjectType.NuGet;

                // Unknown is cached as well, so unrecognised text is not tested again.
                m_projectType = prjType;
            }

            return m_projectType.Value;
        }
    }

    public Object GetProjectFile()
    {
        Object res = null;
        var prjType = this.ProjectType;

        // NuGet and Unknown types give null.
        if (prjType == VSProjectType.VisualStudio)
            res = Xml.VS2022.VSProject.FromFile(this.m_fullName);
        else if (prjType == VSProjectType.VisualStudioLegacy)
            res = Xml.VSLegacy.VSLegacyProject.FromFile(this.m_fullName);

        return res;
    }

    public override string ToString()
    {
        return Name;
    }
}
