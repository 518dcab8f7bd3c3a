using System.Xml.Serialization;

namespace Belveza.Development.Xml.VS2022;

/// <summary>
/// A project item that carries only a Remove attribute.
/// </summary>
public class CompileItem
{
    [XmlAttribute]
    public string Remove { get; set; }
}
