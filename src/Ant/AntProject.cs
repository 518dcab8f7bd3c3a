/*
 * Describes one Ant build file: its path, its folder, and a name. The name is taken from the root
 * element's name attribute, trimmed. If that attribute is missing or blank, or the file cannot be
 * loaded as XML, the name of the containing folder is used instead.
 */
using System.Xml;

namespace Belveza.Development.Ant
{
	public class AntProject
	{
		private readonly string m_buildFile;
		private readonly string m_projectPath;
		private readonly string m_name;

		public AntProject(string buildFile)
		{
			m_buildFile = buildFile;
			m_projectPath = Path.GetDirectoryName(buildFile)!;
			m_name = ReadProjectName(buildFile) ?? new DirectoryInfo(m_projectPath).Name;
		}

		public string BuildFile
		{
			get
			{
				return m_buildFile;
			}
		}

		public string ProjectPath
		{
			get
			{
				return m_projectPath;
			}
		}

		public string Name
		{
			get
			{
				return m_name;
			}
		}

		public override string ToString()
		{
			return m_name;
		}

		/// <summary>
		/// Any load or parse error is caught and turned into null, so a malformed build.xml still
		/// produces a project, named after its folder.
		/// </summary>
		private static string? ReadProjectName(string buildFile)
		{
			try
			{
				var xmlDocument = new XmlDocument();
				xmlDocument.Load(buildFile);
				string? name = xmlDocument.DocumentElement?.GetAttribute("name");
				return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
			}
			catch
			{
				return null;
			}
		}
	}
}
