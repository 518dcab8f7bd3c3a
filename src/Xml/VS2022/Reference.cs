using System.Xml.Serialization;

namespace Belveza.Development.Xml.VS2022;

/// <summary>
/// Assembly reference; HintPath is read from its child element.
/// </summary>
public class Reference
{
    [XmlAttribute]
    public string Include { get; set; }

    [XmlElement]
    public string HintPath { get; set; }
}
