/*
 * Represents an Eclipse workspace folder: it derives the path of the user-library preferences file
 * and lists the projects found directly below the folder. Refresh runs from the constructor and
 * can be called again to rescan; the lookup methods only search that cached list.
 */
namespace Belveza.Development.Xml.Eclipse;

public class EclipseWorkspace
{
	private string? m_path = null;
	private string m_libFileName = null;
	private List<ProjectReference> m_projects = new List<ProjectReference>();	

	public EclipseWorkspace(string path)
	{
		m_path = path;
		m_libFileName = System.IO.Path.Combine(m_path, @".metadata\.plugins\org.eclipse.core.runtime\.settings", "org.eclipse.jdt.core.prefs");
		Refresh();
	}

	public string? Path { get => m_path; }

	public List<ProjectReference> Projects { get => m_projects; }

	public string? LibFileName { get => m_libFileName; }

	public EclipseLibraryFile? GetLibFile()
	{
		// The returned file is built without libraries or jars, so it only records existing
		// archive paths and changes nothing until Save is called.
		if (File.Exists(LibFileName)) return new EclipseLibraryFile(LibFileName); else return null;
	}

	public ProjectReference? GetProject(string projName)
	{
		// Names are compared ignoring case; SingleOrDefault throws if two projects match.
		var proj = m_projects.SingleOrDefault(i => string.Compare(projName, i.ProjectName, true) == 0);
		return proj;
	}

	public bool IsWorkspace()
	{
		string? metaPath = System.IO.Path.Combine(m_path, ".metadata");
		if (Directory.Exists(metaPath)) return true;
		return false;
	}

	public bool TestProject(string projName)
	{
		var proj = m_projects.SingleOrDefault(i => string.Compare(projName, i.ProjectName, true) == 0);
		if (proj != null) return true;
		return false;
	}

	public void Refresh()
	{
		// A missing folder leaves the previous list untouched instead of clearing it.
		if (Directory.Exists(m_path))
		{
			m_projects.Clear();
			DirectoryInfo dir = new DirectoryInfo(m_path);
			// Only direct subfolders that contain a .project file count as projects; nested
			// folders are not searched.
			foreach (var projDir in dir.GetDirectories())
			{
				var proj = new ProjectReference(projDir.FullName);
				if(proj.IsProject)
				{
					m_projects.Add(proj);
				}
			}
		}
	}
}
