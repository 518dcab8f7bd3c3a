using System.Xml.Serialization;

namespace Belveza.Development.Xml.VS2022;

/// <summary>
/// A Folder item of an ItemGroup, with only its Include attribute mapped.
/// </summary>
public class FolderItem
{
    [XmlAttribute]
    public string Include { get; set; }
}
