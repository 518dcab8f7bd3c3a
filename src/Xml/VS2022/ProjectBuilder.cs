namespace Belveza.Development.Xml.VS2022;

/// <summary>
/// Builds a minimal SDK project; the name and outputPath arguments are ignored.
/// </summary>
public class ProjectBuilder
{
    public ProjectBuilder()
    {

    }

    public VSProject NewProject(string name, bool isExe=false, string outputPath=null)
    {
        var project = new VSProject();

        var group = new PropertyGroup();

        if (isExe)
            group.OutputType = OutputTypes.Exe;

        project.PropertyGroups.Add(group);

        return project;
    }
}
