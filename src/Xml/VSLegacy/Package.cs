/*
 * One package entry of a packages.config, with its id, version and target framework attributes
 * mapped.
 */
using System;
using System.Xml.Serialization;

namespace Belveza.Development.Xml.VSLegacy;

public class Package
{
    [XmlAttribute("id")]
    public string Id { get; set; }

    [XmlAttribute("version")]
    public string Version { get; set; }

    [XmlAttribute("targetFramework")]
    public string TargetFramework { get; set; }
}
