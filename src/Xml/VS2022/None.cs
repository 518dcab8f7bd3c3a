using System.Xml.Serialization;

namespace Belveza.Development.Xml.VS2022;

/// <summary>
/// A None item carrying only a Remove attribute, which ToString returns.
/// </summary>
public class None
{
    [XmlAttribute]
    public string Remove { get; set; }

    public override string ToString()
    {
        return Remove;
    }
}
