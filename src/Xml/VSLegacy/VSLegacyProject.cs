/*
 * Serializable model of an old-style project, whose Project root is in the MSBuild 2003 namespace.
 * Only DefaultTargets, ToolsVersion and PropertyGroup children are mapped, and other elements are
 * skipped when reading. IsProject accepts any text containing </Project>, SDK-style files
 * included, so callers test for the SDK style first. GetOutputPath follows the same steps as
 * VSProject's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Belveza.Development.Xml.VSLegacy;

[XmlRoot("Project", Namespace = "http://schemas.microsoft.com/developer/msbuild/2003")]
public class VSLegacyProject : XmlBase<VSLegacyProject>, IOutputPath
{
    [XmlAttribute]
    public string DefaultTargets { get; set; }

    [XmlAttribute]
    public string ToolsVersion { get; set; }

    [XmlElement("PropertyGroup")]
    public List<VSLegacyPropertyGroup> PropertyGroups { get; set; } = new List<VSLegacyPropertyGroup>();

    public static bool IsProject(string xmlData)
    {
        // No namespace or root check is made: the closing tag alone decides.
        if (xmlData.Contains("</Project>"))
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    public string GetOutputPath(bool expand=false)
    {
        string res = null;

        // The first group with a non-empty OutputPath in document order wins, whichever
        // configuration it belongs to.
        foreach (var i in this.PropertyGroups)
        {
            if(!String.IsNullOrEmpty(i.OutputPath))
            {
                res = i.OutputPath;
                break;
            }
        }

        if (!String.IsNullOrEmpty(res) & expand)
        {
            res = VSMacroExpander.Expand(res);
        }

        // Also covers the case where expansion produces an empty path.
        if (String.IsNullOrEmpty(res))
        {
            res = @"bin\Debug";
        }

        if (!Path.IsPathRooted(res))
        {
            // Relative paths resolve against the project's folder, which requires FileName to be
            // set, as FromFile does.
            res = Path.Combine(Path.GetDirectoryName(this.m_fileName), res);
        }

        return res;
    }
}
