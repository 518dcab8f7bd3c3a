/*
 * Reads and writes a packages.config whose packages root holds one package element per entry.
 * FromFile records the path, so a later Save() with no name writes back to it. A model built in
 * code has no path, so it must be given a file name or Save throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Belveza.Development.Xml.VSLegacy;

[XmlRoot("packages")]
public class PackagesFile
{
    /// <summary>
    /// Not serialized, so the path is never written into the file.
    /// </summary>
    [XmlIgnore]
    public string FileName { get; set; }

    [XmlElement("package")]
    public List<Package> Packages { get; set; } = new List<Package>();

    public static PackagesFile FromStream(System.IO.Stream stm)
    {
        XmlSerializer ser = new XmlSerializer(typeof(PackagesFile));
        return (PackagesFile)ser.Deserialize(stm);
    }

    public static PackagesFile FromFile(string fileName)
    {
        using (var stream = File.OpenRead(fileName))
        {
            var tmp = FromStream(stream);
            tmp.FileName = fileName;
            return tmp;
        }
    }

    public void Save(string fileName=null)
    {
        if (String.IsNullOrEmpty(fileName))
            fileName = FileName;

        if(String.IsNullOrEmpty(fileName))
            throw new ArgumentException("Invalid output file name. File name is empty");

        // Create truncates, so a shorter output leaves no old bytes at the end of the file.
        using (var stream = File.Create(fileName))
        {
            Save(stream);
        }
    }

    /// <summary>
    /// Writes the whole model at the stream's current position and leaves the stream open for the
    /// caller.
    /// </summary>
    public void Save(System.IO.Stream stm)
    {
        XmlSerializer ser = new XmlSerializer(typeof(PackagesFile));
        ser.Serialize(stm, this);
    }
}
