/*
 * A .nuspec dependency group for one target framework, with each child dependency element read
 * into the list.
 */
using System.Xml.Serialization;

namespace Belveza.Development.Xml.NuGet;

public class DependencyGroup
{
    [XmlAttribute("targetFramework")]
    public string TargetFramework { get; set; }

    [XmlElement("dependency")]
    public List<Dependency> Dependencies { get; set; } = new List<Dependency>();
}
