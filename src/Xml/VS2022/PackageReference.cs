using System.Xml.Serialization;

namespace Belveza.Development.Xml.VS2022;

/// <summary>
/// A PackageReference with Include and Version attributes. ToString gives, for example, "Foo
/// (1.2.3)".
/// </summary>
public class PackageReference
{
    [XmlAttribute]
    public string Include { get; set; }

    [XmlAttribute]
    public string Version { get; set; }

    public override string ToString()
    {
        return Include + " (" + Version + ")";
    }
}
