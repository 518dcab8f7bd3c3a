using Svg;
using System.Drawing.Imaging;

namespace Belveza.Development;

#region Development enums/delegates

/// <summary>
/// Reports a progress message together with the object that raised it.
/// </summary>
public delegate void ProgressCallback(object sender, string message);

///<summary>Representing the type of a project</summary>
public enum ProjectCategory
{
    Unknown, ConsoleApp, DesktopApp, WebApp, Library, PowerShell
}

///<summary>Defines the programming language that is used in a project</summary>
public enum DevelopmentProjectLanguage
{
  Unknown, CSharp, VisualBasic, Java
}

///<summary>Defines a .NET target framework that can be targeted by build steps or builds.</summary>
public enum NETFramework
{
    /// <summary>
    /// The attribute holds the target framework moniker as written in project files; members are
    /// not in version order.
    /// </summary>
    [StringAttribute("net8.0")] NET80,
    [StringAttribute("net7.0")] NET70,
    [StringAttribute("net6.0")] NET60,
    [StringAttribute("net5.0")] NET50,
    [StringAttribute("net46")] NET46,
    [StringAttribute("net461")] NET461,
    [StringAttribute("net462")] NET462,
    [StringAttribute("net47")] NET47,
    [StringAttribute("net472")] NET472,
    [StringAttribute("net48")] NET48,
    [StringAttribute("netcoreapp3.0")] NETCoreApp30,
    [StringAttribute("netcoreapp3.1")] NETCoreApp31
}

///<summary>Defines the build action for a dotnet process</summary>
public enum NETBuildAction
{
    Build, Publish
}

/// <summary>Represents the Integrated Development Environment (IDE) that is used in a project</summary>
public enum DevelopmentProjectIDE
{
    Unknown, VisualStudio, VisualStudioCode, Eclipse,
}

///<summary>Defines the type of a .NET Visual Studio project</summary>
public enum VSProjectType
{
    Unknown, NuGet, VisualStudio, VisualStudioLegacy
}

/// <summary>Defines a development IDE</summary>
public enum IDEType
{
    VisualStudio, VisualStudioCode, Eclipse
}

/// <summary>
/// Provides an outpath
/// </summary>
public interface IOutputPath
{
    string GetOutputPath(bool expand = false);
}

/// <summary>
/// An item with a file name
/// </summary>
public interface IFileName
{
    string FileName { get; set; }
}

/// <summary>
/// VersionParseError is separate from NotFound: the package was found but its version string could
/// not be read.
/// </summary>
public enum NuGetUpdateStatus { Updated, UpToDate, NotFound, VersionParseError }
#endregion
