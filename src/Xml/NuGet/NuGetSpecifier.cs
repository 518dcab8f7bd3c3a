/*
 * Maps a .nuspec file in the nuspec XML namespace, with package metadata and dependency groups;
 * IsSpecifier gives a quick test of raw text before deserializing.
 */
using System.Xml.Serialization;

namespace Belveza.Development.Xml.NuGet;

[XmlRoot("package", Namespace="http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd")]
public class NuGetSpecifier : XmlBase<NuGetSpecifier>
{
	public static new bool IsSpecifier(string xmlData)
	{
		// A plain substring test on the closing tag: the text is not parsed and its namespace is
		// not checked.
		if (xmlData.Contains("</package>")) return true;
		return false;
	}

	[XmlElement("metadata")]
	public Metadata Metadata { get; set; } = new Metadata();
}

public class Metadata
{
	[XmlElement("id")]
	public string? Id { get; set; }

	[XmlElement("icon")]
	public string? Icon { get; set; }

	[XmlElement("version")]
	public string? Version { get; set; }

	[XmlElement("authors")]
	public string? Authors { get; set; }

	[XmlElement("copyright")]
	public string? Copyright { get; set; }

	[XmlElement("owners")]
	public string? Owners { get; set; }

	[XmlElement("description")]
	public string? Description { get; set; }

	[XmlElement("requireLicenseAcceptance")]
	public bool? RequireLicenseAcceptance { get; set; }	

	/// <summary>Leaves the element out while no value is set (a nil element fails nuget pack).</summary>
	public bool ShouldSerializeRequireLicenseAcceptance() => RequireLicenseAcceptance.HasValue;

	/// <summary>
	/// Groups are written inside one dependencies element, each as a group element.
	/// </summary>
	[XmlArray("dependencies")]
	[XmlArrayItem("group")]
	public List<DependencyGroup> Dependencies { get; set; } = new List<DependencyGroup>();
}
