/*
 * Parses an Eclipse preferences file in which each user library is stored as one escaped XML
 * value, adjusting those lines while reading. The constructor does all the work and keeps the
 * resulting lines in memory; Save then overwrites the original file with them. loadXmlDoc and
 * serXmlDoc convert between the escaped property text and an XmlDocument, and Libraries exposes
 * what was found per library.
 */
using System.Text;
using System.Xml;

namespace Belveza.Development.Xml.Eclipse;

public class EclipseLibraryFile
{
	private string m_fileName = null;
	private List<string> m_newLines = new List<string>();
	private Dictionary<string,EclipseLibrary> m_libraries = new Dictionary<string,EclipseLibrary>();

	/// <summary>
	/// For each line containing "userLibrary", the key gives the library name and the value its
	/// archive list. When jars are given, each archive whose file name matches a jar name, ignoring
	/// case, is redirected to that jar's full path; unmatched archives go to MissingFiles. Without
	/// jars, the archive paths are only recorded.
	/// </summary>
	public EclipseLibraryFile(string libFilePath, Dictionary<string, EclipseLibrary>? allReferencedLibs = null, FileInfo[]? jarFiles = null, bool removeNotReferencedLibs = false)
	{
		string[] allLines = File.ReadAllLines(libFilePath, Encoding.UTF8);
		// A passed dictionary becomes Libraries itself, so libraries found only here are added to
		// the caller's map too.
		if (allReferencedLibs == null) allReferencedLibs = m_libraries; else m_libraries = allReferencedLibs; 
		foreach (string line in allLines)
		{
			string? newLine = line;
			if (line.Contains("userLibrary"))
			{
				string[] lineSplit = line.Split('=', 2);
				// Splitting at the first '=' keeps any '=' inside the value intact; e.g. the key
				// "org.eclipse.jdt.core.userLibrary.My\ Lib" gives "My Lib".
				string libName = lineSplit[0].Replace(EclipseConstants.USER_LIBRAY_LINE, String.Empty).Replace(@"\ ", " ");
				var xlDoc = loadXmlDoc(lineSplit[1]);
				bool xlDocModified = false;
				var theLib = allReferencedLibs.ContainsKey(libName) ? allReferencedLibs[libName] : null;
				if (theLib == null)
				{
					theLib = new EclipseLibrary() { LibName = libName };
					allReferencedLibs.Add(libName, theLib);
				}
				foreach (var node in xlDoc.SelectNodes($"//archive"))
				{
					XmlElement? xlele = node as System.Xml.XmlElement;
					if (xlele != null)
					{
						string path = xlele.GetAttribute("path");
						int lastIdx = path.LastIndexOf("/");
						string lastFnPart = path.Substring(lastIdx + 1);
						if (jarFiles != null)
						{
							FileInfo jarFile = jarFiles.FirstOrDefault<FileInfo>(i => string.Compare(i.Name, lastFnPart, true) == 0);
							if (jarFile != null)
							{
								// Windows separators become forward slashes to match the
								// slash-separated archive paths.
								xlele.SetAttribute("path", jarFile.FullName.Replace(@"\", "/"));
								xlDocModified = true;
								theLib.FileNames.Add(jarFile.FullName);
							}
							else
							{
								theLib.MissingFiles.Add(path);
							}
						}
						else
						{
							string pathVal = xlele.GetAttribute("path");
							theLib.FileNames.Add(pathVal);
						}
					}
				}
				// Only modified lines are re-serialized; all others are written back exactly as
				// read.
				if (xlDocModified)
				{
					lineSplit[1] = serXmlDoc(xlDoc);
					newLine = string.Join("=", lineSplit);
				}
				if (removeNotReferencedLibs)
				{
					// Libraries absent from every scanned project are dropped, including any that
					// EclipseLibraryAdjuster never saw because this loop added them.
					if (!theLib.HasReferences)
					{
						newLine = null;
						theLib.Removed = true;
					}
				}
			}
			if (newLine != null) m_newLines.Add(newLine);
		}
		m_fileName = libFilePath;
	}

	public void Save()
	{
		File.WriteAllLines(m_fileName, m_newLines.ToArray(), Encoding.UTF8);
	}

	/// <summary>
	/// Undoes the properties-file escaping of '=', ':' and line breaks before parsing.
	/// </summary>
	private static System.Xml.XmlDocument loadXmlDoc(string sxml)
	{
		System.Xml.XmlDocument xlDoc = new System.Xml.XmlDocument();
		sxml = sxml.Replace(@"\=", "=");
		sxml = sxml.Replace(@"\:", ":");
		sxml = sxml.Replace(@"\r", "\r");
		sxml = sxml.Replace(@"\n", "\n");
		xlDoc.LoadXml(sxml);
		return xlDoc;
	}

	/// <summary>
	/// Re-applies the escaping that loadXmlDoc removes, compacts empty-element endings, and strips
	/// the UTF-8 byte-order mark that saving to a stream puts in front.
	/// </summary>
	private static string serXmlDoc(System.Xml.XmlDocument xml)
	{
		using (MemoryStream ms = new MemoryStream())
		{
			xml.Save(ms);
			string xmlData = Encoding.UTF8.GetString(ms.ToArray());
			xmlData = xmlData.Replace("=", @"\=");
			xmlData = xmlData.Replace(":", @"\:");
			xmlData = xmlData.Replace("\r", @"\r");
			xmlData = xmlData.Replace("\n", @"\n");
			xmlData = xmlData.Replace(@" />", "/>");
			string BOM = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
			if (xmlData.StartsWith(BOM))
			{
				xmlData = xmlData.Substring(BOM.Length);
			}
			return xmlData;
		}
	}

	public string FileName { get => m_fileName; }

	public Dictionary<string, EclipseLibrary> Libraries { get => m_libraries; }

	public override string ToString()
	{
		return m_fileName;
	}
}
