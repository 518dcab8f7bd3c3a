using System.Collections.Generic;
using System.Xml.Serialization;

namespace Belveza.Development.Xml.VS2022;

/// <summary>
/// One ItemGroup of an SDK-style project: an optional Condition plus PackageReference, Folder,
/// Reference and None children. XmlElement on each list puts the children directly under ItemGroup
/// with no wrapper element, and serialization writes them grouped by kind in this order.
/// </summary>
public class ItemGroup
{
    [XmlAttribute("Condition")]
    public string Condition { get; set; }

    [XmlElement("PackageReference")]
    public List<PackageReference> PackageReferences { get; set; } = new List<PackageReference>();

    [XmlElement("Folder")]
    public List<FolderItem> Folders { get; set; } = new List<FolderItem>();

    [XmlElement("Reference")]
    public List<Reference> References { get; set; } = new List<Reference>();

    [XmlElement("None")]
    public List<None> Nones { get; set; } = new List<None>();
}
