/*
 * Loads an Ant build file once in the constructor and answers queries against that in-memory
 * document; nothing is written back.
 */
namespace Belveza.Development.Xml.Ant;

public class AntXmlHelper
{
	private System.Xml.XmlDocument m_xml = null;
	private string m_projectName = null;
	private string m_defaultTarget = null;
	
	public AntXmlHelper(string antFileName)
	{
		m_xml = new System.Xml.XmlDocument();
		m_xml.Load(antFileName);
		var docRoot = m_xml.DocumentElement;
		// The name and default come only from a root named "project"; any other root leaves both
		// properties null, and GetAttribute gives an empty string for a missing attribute.
		if (docRoot.LocalName == "project")
		{
			m_projectName = docRoot.GetAttribute("name");
			m_defaultTarget = docRoot.GetAttribute("default");
		}
	}

	public string? ProjectName { get => m_projectName; }

	public string? DefaultTarget { get => m_defaultTarget; }

	public List<string> GetTargetNames()
	{
		var names = new List<string>();
		// "//target" matches target elements at any depth; nameless ones are skipped and duplicate
		// names are kept.
		foreach(System.Xml.XmlElement xlElement in m_xml.SelectNodes("//target").OfType<System.Xml.XmlElement>())
		{
			var name = xlElement.GetAttribute("name");
			if (!string.IsNullOrEmpty(name)) names.Add(name);
		}
		return names;
	}

	public string? GetJarFileName(string? targetName = null)
	{
		var xlRoot = m_xml.DocumentElement;
		// Returns the jarfile attribute of the first jar element anywhere in the document, in
		// document order.
		System.Xml.XmlElement xlEle = xlRoot.SelectSingleNode("//jar") as System.Xml.XmlElement;
		if (xlEle != null) return xlEle.GetAttribute("jarfile");
		return null;
	}
}
