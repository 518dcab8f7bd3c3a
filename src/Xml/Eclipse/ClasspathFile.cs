/*
 * Maps an Eclipse .classpath file for XML serialization: the classpath root holds one
 * ClasspathEntry per classpathentry element. The query methods filter those entries by kind, and
 * the library lookup matches on the last path segment.
 */
using System.Xml.Serialization;

namespace Belveza.Development.Xml.Eclipse;

[Serializable]
[XmlRoot("classpath")]
public class ClasspathFile : XmlBase<ClasspathFile>
{
	[XmlElement("classpathentry")]
	public List<ClasspathEntry> Entries { get; set; } = new List<ClasspathEntry>();

	public List<ClasspathEntry> GetLibReferences()
	{
		// Compares case-sensitively with KIND_LIBRARY, whose value is "con", so only container
		// entries count as library references.
		return Entries.Where(i => string.Compare(i.Kind, ClasspathEntry.KIND_LIBRARY) == 0).ToList<ClasspathEntry>();
	}

	public List<ClasspathEntry> GetSourceReferences()
	{
		return Entries.Where(i => string.Compare(i.Kind, ClasspathEntry.KIND_SRC) == 0).ToList<ClasspathEntry>();
	}

	public bool HasLibReference(string libName)
	{
		ClasspathEntry? entry = null;
		return HasLibReference(libName, ref entry);
	}

	public bool HasLibReference(string libName, ref ClasspathEntry? libRef)
	{
		// Matches case-insensitively on the text after the final slash, e.g. libName "mylib"
		// matches "org.eclipse.jdt.USER_LIBRARY/MyLib"; SingleOrDefault throws when more than one
		// entry matches.
		libRef = GetLibReferences().SingleOrDefault(i => i.Path.EndsWith("/" + libName, ignoreCase: true, null));
		if (libRef != null) return true;
		return false;
	}
}

[Serializable]
public class ClasspathEntry
{
	public const string KIND_LIBRARY = "con";
	public const string KIND_SRC = "src";
	public const string KIND_LIB = "lib";
	public const string KIND_OUTPUT = "output";

	[XmlAttribute("kind")]
	public string Kind { get; set; }

	[XmlAttribute("path")]
	public string Path { get; set; }

	[XmlAttribute("exported")]
	public string? Exported { get; set; }

	[XmlAttribute("combineaccessrules")]
	public string? CombineAccessRules { get; set; }
}
