using System.Xml.Serialization;

namespace Belveza.Development.Xml.VS2022;

/// <summary>
/// Assembly reference; HintPath is read as an attribute, not a child element.
/// </summary>
public class Reference
{
    [XmlAttribute]
    public string Include { get; set; }

    [XmlAttribute]
    public string HintPath { get; set; }
}
