namespace Belveza.Development.Xml.VS2022;

/// <summary>
/// Builds a minimal SDK project whose file name is <c>name</c>, so that Save() writes it there.
/// </summary>
public class ProjectBuilder
{
    public ProjectBuilder()
    {

    }

    public VSProject NewProject(string name, bool isExe=false, string outputPath=null)
    {
        var project = new VSProject { FileName = name };

        var group = new PropertyGroup { OutputPath = outputPath };

        if (isExe)
            group.OutputType = OutputTypes.Exe;

        project.PropertyGroups.Add(group);

        return project;
    }
}
