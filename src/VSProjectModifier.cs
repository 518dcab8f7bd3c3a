/*
 * Rewrites project files on disk. ConvertProject reads an old-style project through
 * VSLegacyProject, builds a new SDK-style model and saves it over the same path.
 * UpdatePackageReference changes one PackageReference Version attribute in place through the XML
 * DOM. Each method loads the file itself, so no setup or call order is needed.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace Belveza.Development;

public class VSProjectModifier
{
    /// <summary>
    /// Converts an old-style project file into the SDK style, in place: output type and path,
    /// target framework, and the packages of a packages.config beside it as package references.
    /// </summary>
    public void ConvertProject(string projFile)
    {
        // A missing file makes the call return with no error and no change.
        if (File.Exists(projFile))
        {
            var legacy = Xml.VSLegacy.VSLegacyProject.FromFile(projFile);
            var groups = legacy.PropertyGroups;

            // The first group with a non-empty value wins, so a value set in only one
            // configuration group is still found. "Library" or no OutputType at all gives a
            // non-executable project.
            var outputType = groups.Select(i => i.OutputType).FirstOrDefault(i => !String.IsNullOrEmpty(i));
            var isExe = outputType == "Exe" || outputType == "WinExe";
            var outputPath = groups.Select(i => i.OutputPath).FirstOrDefault(i => !String.IsNullOrEmpty(i));
            // NewProject stores projFile as the file name, so Save below overwrites the legacy
            // file.
            var project = new Xml.VS2022.ProjectBuilder().NewProject(projFile, isExe, outputPath);

            // "v4.7.2" becomes "net472".
            var frameworkVersion = groups.Select(i => i.TargetFrameworkVersion).FirstOrDefault(i => !String.IsNullOrEmpty(i));
            if (frameworkVersion != null)
                project.PropertyGroups[0].TargetFramework = "net" + frameworkVersion.TrimStart('v', 'V').Replace(".", "");

            var packagesFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(projFile)), "packages.config");
            if (File.Exists(packagesFile))
            {
                var items = new Xml.VS2022.ItemGroup();
                // Every package goes into one new ItemGroup, and each package's targetFramework is
                // dropped.
                items.PackageReferences.AddRange(Xml.VSLegacy.PackagesFile.FromFile(packagesFile).Packages
                    .Select(i => new Xml.VS2022.PackageReference { Include = i.Id, Version = i.Version }));
                project.ItemGroups.Add(items);
            }

            project.Save();
        }
    }

    /// <summary>
    /// Returns true only when a version was written and the file was saved.
    /// </summary>
    public bool UpdatePackageReference(string projFile, string refName, string refVersion)
    {
        bool bRes = false;

        var xmlDoc = new XmlDocument();
        xmlDoc.Load(projFile);

        var rootElement = xmlDoc.DocumentElement;

        if(rootElement.Name == "Project")
        {
            // The XPath has no namespace, so it matches only PackageReference elements in no
            // namespace, as in SDK-style files. The first element whose Include equals refName
            // exactly, case included, is used.
            var refElemnt = rootElement.SelectNodes("//PackageReference").OfType<XmlElement>().FirstOrDefault(i => i.GetAttribute("Include") == refName);

            if (refElemnt != null)
            {
                var ver = refElemnt.GetAttribute("Version");

                if (refElemnt != null)
                {
                    // A missing Version attribute reads as empty, so it is added. Identical text
                    // leaves the file unsaved, and any other text, such as "1.10" against "1.9",
                    // triggers a write.
                    if(String.IsNullOrEmpty(ver) || ver.CompareTo(refVersion) != 0)
                    {
                        refElemnt.SetAttribute("Version", refVersion);

                        bRes = true;

                        xmlDoc.Save(projFile);
                    }
                }
            }
        }

        return bRes;
    }
}
