/*
 * Serializable model of an SDK-style project file, with a Project root, an Sdk attribute
 * defaulting to the .NET SDK, and item and property groups. IsProject tests raw text by substring,
 * without parsing. GetOutputPath resolves the output folder relative to the loaded file, so
 * FileName must be set, as FromFile does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Belveza.Development.Xml.VS2022;

[XmlRoot("Project")]
public class VSProject : XmlBase<VSProject>, IOutputPath
{
	public const string SDK_DEFAULT_ATTR_VALUE = "Microsoft.NET.Sdk";
	
	[XmlAttribute("Sdk")]
	public string Sdk { get; set; } = SDK_DEFAULT_ATTR_VALUE;

    [XmlElement("ItemGroup")]
	public List<ItemGroup> ItemGroups { get; set; } = new List<ItemGroup>();

    [XmlElement("PropertyGroup")]
	public List<PropertyGroup> PropertyGroups { get; set; } = new List<PropertyGroup>();

    public static bool IsProject(string xmlData)
	{
		// Any text containing both substrings counts, even a comment that mentions the SDK name.
		if (xmlData.Contains("</Project>") && xmlData.Contains(SDK_DEFAULT_ATTR_VALUE))
		{
			return true;
		}
		else
		{
			return false;
		}
	}

    public string GetOutputPath(bool expand=false)
    {
        string res = null;

		// The first non-empty OutputPath in document order wins.
		foreach (var i in this.PropertyGroups)
		{
			if(!String.IsNullOrEmpty(i.OutputPath))
			{
				res = i.OutputPath;
				break;
			}
		}

		if (!String.IsNullOrEmpty(res) & expand)
		{
			res = VSMacroExpander.Expand(res);
		}

		if (String.IsNullOrEmpty(res))
		{
			// Also used when expansion leaves the path empty.
			res = @"bin\Debug";
		}

		if(!Path.IsPathRooted(res))
		{
			// With FileName C:\src\App\App.csproj and OutputPath bin\Release, the result is
			// C:\src\App\bin\Release.
			res = Path.Combine(Path.GetDirectoryName(this.m_fileName), res);
		}

		return res;
    }
}
