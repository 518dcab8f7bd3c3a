/*
 * One dependency element of a .nuspec, whose id, version and exclude attributes are mapped by
 * XmlSerializer.
 */
using System.Xml.Serialization;

namespace Belveza.Development.Xml.NuGet;

public class Dependency
{
    [XmlAttribute("id")]
    public string Id { get; set; }

    [XmlAttribute("version")]
    public string Version { get; set; }

    [XmlAttribute("exclude")]
    public string Exclude { get; set; }
}
