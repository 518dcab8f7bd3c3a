/*
 * Points at one project folder and derives its .project and .classpath paths. The checks test the
 * file system each time they are read, and ProjectName is the folder name.
 */
namespace Belveza.Development.Xml.Eclipse;

public class ProjectReference
{
	private string? m_projectDir = null;
	private string? m_projectFile = null;
	private string? m_classPathFile = null;

	public ProjectReference(string dir)
	{
		m_projectFile = Path.Combine(dir, ".project");
		m_classPathFile = Path.Combine(dir, ".classpath");
		m_projectDir = dir;
	}

	public string? ProjectName { get => Path.GetFileName(m_projectDir); }

	public string? ProjectDir { get => m_projectDir; }

	public string? ProjectFileName { get => m_projectFile; }

	public string? ClasspathFileName { get => m_classPathFile; }

	public bool IsProject { get => File.Exists(m_projectFile); }

	public bool HasClassPathFile { get => !string.IsNullOrEmpty(m_classPathFile) && File.Exists(m_classPathFile); }

	public ClasspathFile? GetClassPathFile()
	{
		if (HasClassPathFile) return ClasspathFile.FromFile(m_classPathFile); else return null;
	}

	public override string? ToString()
	{
		// Unlike ProjectName, this drops a dotted suffix, so folder "my.app" shows as "my".
		return Path.GetFileNameWithoutExtension(m_projectDir);
	}
}
