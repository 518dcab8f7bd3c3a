/*
 * One PropertyGroup of an SDK-style project, with each property as a child element. Each boolean
 * is kept as a nullable bool that XmlSerializer ignores, and is serialized through a string twin
 * instead. An unset value therefore writes no element, and text that is not a valid bool reads
 * back as null instead of failing the load.
 */
using System;
using System.Xml.Serialization;

namespace Belveza.Development.Xml.VS2022;

public class PropertyGroup
{
    public string ApplicationIcon { get; set; }

    [XmlIgnore]
    public bool? CopyLocalLockFileAssemblies { get; set; }

    [XmlElement("CopyLocalLockFileAssemblies")]
    public string CopyLocalLockFileAssembliesXml
    {
        // Writes True or False. TryParse accepts either in any case and with surrounding
        // whitespace, so "true" reads back the same way.
        get => CopyLocalLockFileAssemblies?.ToString();
        set => CopyLocalLockFileAssemblies = ParseBool(value);
    }

    public string TargetFramework { get; set; }

    public string TargetFrameworks { get; set; }

    public string LangVersion { get; set; }

    public string Copyright { get; set; }

    public string Description { get; set; }

    public OutputTypes? OutputType { get; set; }

    public string OutputPath { get; set; }

    [XmlIgnore]
    public bool? GeneratePackageOnBuild { get; set; }

    [XmlElement("GeneratePackageOnBuild")]
    public string GeneratePackageOnBuildXml
    {
        get => GeneratePackageOnBuild?.ToString();
        set => GeneratePackageOnBuild = ParseBool(value);
    }

    public string Version { get; set; }

    [XmlIgnore]
    public bool? AppendTargetFrameworkToOutputPath { get; set; }

    [XmlElement("AppendTargetFrameworkToOutputPath")]
    public string AppendTargetFrameworkToOutputPathXml
    {
        get => AppendTargetFrameworkToOutputPath?.ToString();
        set => AppendTargetFrameworkToOutputPath = ParseBool(value);
    }

    public string BaseOutputPath { get; set; }

    [XmlIgnore]
    public bool? UseWindowsForms { get; set; }

    [XmlElement("UseWindowsForms")]
    public string UseWindowsFormsXml
    {
        get => UseWindowsForms?.ToString();
        set => UseWindowsForms = ParseBool(value);
    }

    [XmlIgnore]
    public bool? UseWPF { get; set; }

    [XmlElement("UseWPF")]
    public string UseWPFXml
    {
        get => UseWPF?.ToString();
        set => UseWPF = ParseBool(value);
    }

    private static bool? ParseBool(string value)
    {
        // Null, empty and unparsable text all give null, which leaves the property unset.
        return bool.TryParse(value, out var parsed) ? parsed : null;
    }
}
