/*
 * Maps an Eclipse .project file: the projectDescription root with its name and comment.
 */
using System.Xml.Serialization;

namespace Belveza.Development.Xml.Eclipse;

[Serializable]
[XmlRoot("projectDescription")]
public class ProjectFile : XmlBase<ProjectFile>
{
	[XmlElement("name")]
	public string Name {  get; set; }

	[XmlElement("comment")]
	public string Comment { get; set; }
}
