/*
 * One PropertyGroup of an old-style project. Each property is a child element read as raw text,
 * unparsed, so a value such as Optimize stays exactly as written. The group's Condition attribute
 * is not mapped, so callers cannot tell which configuration a value came from.
 */
using System.Xml.Serialization;

namespace Belveza.Development.Xml.VSLegacy;

public class VSLegacyPropertyGroup
{
    [XmlElement]
    public string AssemblyName { get; set; }

    [XmlElement]
    public string DefineConstants { get; set; }

    [XmlElement]
    public string DebugType { get; set; }

    [XmlElement]
    public string ErrorReport { get; set; }

    [XmlElement]
    public string OutputPath { get; set; }

    [XmlElement]
    public string OutputType { get; set; }

    [XmlElement]
    public string Optimize { get; set; }

    [XmlElement]
    public string RootNamespace { get; set; }

    [XmlElement]
    public string Platform { get; set; }

    [XmlElement]
    public string ProductVersion { get; set; }

    [XmlElement]
    public string ProjectGuid { get; set; }

    [XmlElement]
    public string TargetFrameworkVersion { get; set; }

    [XmlElement]
    public string WarningLevel { get; set; }
}
