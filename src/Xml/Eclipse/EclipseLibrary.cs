/*
 * Collects what is learned about one user library: resolved jar paths, archive paths with no
 * matching jar, and the projects that reference it. Removed marks a library whose line was dropped
 * from the preferences file.
 */
namespace Belveza.Development.Xml.Eclipse;

public class EclipseLibrary
{
	private List<string> m_fileNames = new List<string>();
	private List<string> m_missingFiles = new List<string>();
	private List<string> m_referenced = new List<string>();

	public string LibName {  get; set; }

	public bool HasReferences { get => m_referenced.Count > 0; }

	public List<string> FileNames { get => m_fileNames; set => m_fileNames = value; }

	public List<string> MissingFiles { get => m_missingFiles; set => m_missingFiles = value; }

	public List<string> ReferencedProjects { get => m_referenced; set => m_referenced = value; }

	public bool HasMissingFiles { get => MissingFiles.Count > 0; }

	public bool Removed { get; set; }

	public override string ToString()
	{
		return LibName;
	}
}
