/*
 * Rewrites the workspace's user-library preferences so that their archive paths point at jars
 * found under a library folder. AdjustLibraries first scans every .classpath file in the workspace
 * for user-library entries and records which project directories use which library. It then passes
 * that map and all jars under the library path to EclipseLibraryFile, which does the rewriting,
 * and saves the result. Nothing happens when the preferences file or the library folder is
 * missing.
 */
using System.Xml;

namespace Belveza.Development.Xml.Eclipse;

public class EclipseLibraryAdjuster
{
	private Dictionary<string, EclipseLibrary> m_allLibraries= new Dictionary<string, EclipseLibrary>(StringComparer.CurrentCultureIgnoreCase);

	public EclipseLibraryAdjuster()
	{
	}

	public void AdjustLibraries(string eclipseWorkspacePath, string libPath, bool removeNotReferencedLibs = false)
	{
		string configFileName = "org.eclipse.jdt.core.prefs";
		if(string.IsNullOrEmpty(libPath)) throw new ArgumentException("Library path is empty");
		if(string.IsNullOrEmpty(eclipseWorkspacePath)) throw new ArgumentException("Eclipse Workspace path is empty");
		string eclipseLibFilePath = System.IO.Path.Combine(eclipseWorkspacePath, @".metadata\.plugins\org.eclipse.core.runtime\.settings", configFileName);
		// Library names are keyed ignoring case, so "MyLib" and "mylib" share one entry.
		Dictionary<string, EclipseLibrary> dicLibs = new Dictionary<string, EclipseLibrary>(StringComparer.CurrentCultureIgnoreCase);
		if (File.Exists(eclipseLibFilePath) && Directory.Exists(libPath))
		{
			DirectoryInfo dirLibs = new DirectoryInfo(libPath);
			DirectoryInfo dirEclipse = new DirectoryInfo(eclipseWorkspacePath);
			// The pattern also matches each project's own ".classpath", and the search covers all
			// subfolders.
			var classpaths = dirEclipse.GetFiles("*.classpath", SearchOption.AllDirectories);
			foreach (var classpath in classpaths)
			{
				// The referencing project is the folder holding the .classpath file, e.g.
				// ws\ProjA\.classpath gives "ProjA".
				var dir = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(classpath.FullName));
				XmlDocument xlDoc = new XmlDocument();
				xlDoc.Load(classpath.FullName);
				foreach (var node in xlDoc.SelectNodes($"//classpathentry"))
				{
					XmlElement? xltarg = node as XmlElement;
					string path = xltarg.GetAttribute("path");
					if (path.Contains(".USER_LIBRARY"))
					{
						// The library name is the text after the last slash, e.g.
						// "org.eclipse.jdt.USER_LIBRARY/MyLib" gives "MyLib".
						string libName = path.Substring(path.LastIndexOf("/") + 1);
						if (!dicLibs.ContainsKey(libName))
						{
							EclipseLibrary lib = new EclipseLibrary() { LibName = libName };
							dicLibs[libName] = lib;
							lib.ReferencedProjects.Add(dir);
						}
						else
						{
							// A project that lists the same library twice is recorded twice.
							dicLibs[libName].ReferencedProjects.Add(dir);
						}
					}
				}
			}

			FileInfo[] dirLibFiles = dirLibs.GetFiles("*.jar", SearchOption.AllDirectories);
			var eclipseLibFile = new EclipseLibraryFile(eclipseLibFilePath, dicLibs, dirLibFiles, removeNotReferencedLibs: removeNotReferencedLibs);
			eclipseLibFile.Save();
		}
	}
}
