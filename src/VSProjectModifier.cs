using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace Belveza.Development;

public class VSProjectModifier
{
    public void ConvertProject(string projFile)
    {
        if (File.Exists(projFile))
        {

        }

    }

    /// <summary>
    /// Sets the Version of the first PackageReference whose Include equals refName exactly.
    /// </summary>
    public bool UpdatePackageReference(string projFile, string refName, string refVersion)
    {
        bool bRes = false;

        var xmlDoc = new XmlDocument();
        xmlDoc.Load(projFile);

        var rootElement = xmlDoc.DocumentElement;

        if(rootElement.Name == "Project")
        {
            // The XPath has no namespace prefix, so it matches only project files without a
            // default XML namespace.
            var refElemnt = rootElement.SelectNodes("//PackageReference").OfType<XmlElement>().FirstOrDefault(i => i.GetAttribute("Include") == refName);

            if (refElemnt != null)
            {
                var ver = refElemnt.GetAttribute("Version");

                if (refElemnt != null)
                {
                    // The file is saved only when the version changes; true means it was
                    // rewritten.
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
