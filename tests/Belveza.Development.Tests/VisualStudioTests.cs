/*
 * Checks the Visual Studio project tooling against files written into temp folders. It covers
 * locators that find solutions, projects, build outputs, publish folders, launch profiles and IDE
 * launchers. It also covers readers for old and SDK-style project files and modifiers that
 * convert, update and save them. Most tests write a tree, call the code and read the result back
 * from disk. One test runs a real dotnet build, so it needs an SDK that can target net10.0. The
 * IDE test changes the current folder and an environment variable, so it sits in the Serial
 * collection.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Belveza.Development.Xml.VS2022;
using Belveza.Development.Xml.VSLegacy;
using Xunit;

namespace Belveza.Development.Tests;

public class VisualStudioTests
{
    /// <summary>
    /// An old-style exe project in the MSBuild namespace, with its framework in one PropertyGroup
    /// and its output path in a second. Conversion is expected to merge both into one group and to
    /// map v4.7.2 to net472.
    /// </summary>
    private const string LegacyExe =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
        "<Project ToolsVersion=\"15.0\" DefaultTargets=\"Build\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">\n" +
        "  <PropertyGroup><OutputType>Exe</OutputType><RootNamespace>Old</RootNamespace><TargetFrameworkVersion>v4.7.2</TargetFrameworkVersion></PropertyGroup>\n" +
        "  <PropertyGroup><OutputPath>bin\\Release\\</OutputPath></PropertyGroup>\n" +
        "</Project>\n";

    /// <summary>
    /// The converted PackageReferences keep this order, and the packages-file test removes the
    /// first entry.
    /// </summary>
    private const string Packages =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<packages>\n" +
        "  <package id=\"Newtonsoft.Json\" version=\"13.0.3\" targetFramework=\"net472\" />\n" +
        "  <package id=\"CliWrap\" version=\"3.10.5\" targetFramework=\"net472\" />\n</packages>\n";

    [Fact]
    public void LocatorsFindSolutionsProjectsPublishFoldersOutputsAndProfiles()
    {
        using var dir = new TempDir();
        // The solution names one project, App\App.csproj, which gives App a project count of 1.
        dir.Write("repo/App.sln", "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"App\", \"App\\App.csproj\", \"{1}\"\nEndProject\n");
        // With expand set to true, $(HOME) is replaced from the environment and the backslash
        // stays as written.
        var csproj = dir.Write("repo/App/App.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputPath>$(HOME)\\out</OutputPath></PropertyGroup></Project>");
        // A dll under bin/Release/net8.0 yields the Release configuration and the net8.0
        // framework. With no Exe output type, it is not executable.
        dir.Write("repo/App/bin/Release/net8.0/App.dll", "x");
        dir.Write("repo/App/Properties/launchSettings.json", "{\"profiles\":{\"App\":{\"commandName\":\"Project\",\"commandLineArgs\":\"-v\"}}}");
        Directory.CreateDirectory(dir.Combine("repo", "deploy", "Publish"));
        // The next folders are other kinds of workspace. One has .metadata and one .project. One
        // has a settings.gradle with one build.gradle. One holds only index.html and no project.
        dir.Write("eclipse-ws/.metadata/version.ini", "1");
        dir.Write("eclipse-ws/Lib/.project", "<projectDescription/>");
        dir.Write("gradle-ws/settings.gradle", "include 'a'");
        dir.Write("gradle-ws/a/build.gradle", "");
        dir.Write("www.example.com/index.html", "<html/>");

        var solutions = new SolutionLocator(dir.Path);
        solutions.Refresh();
        // Results are sorted before comparing, so the locator's own order is not checked.
        Assert.Equal(new[] { "App:VisualStudio:1", "eclipse-ws:Eclipse:1", "gradle-ws:VSCode/Gradle:1", "www.example.com:Web:0" },
            solutions.References.Select(r => $"{r.Name}:{r.DisplayType}:{r.ProjectCount}").OrderBy(s => s));

        var projects = new VSProjectLocator(dir.Path);
        projects.Refresh();
        var project = Assert.Single(projects.References);
        Assert.Equal(VSProjectType.VisualStudio, project.ProjectType);
        var output = ((IOutputPath)project.GetProjectFile()).GetOutputPath(expand: true);
        Assert.Equal(Environment.GetEnvironmentVariable("HOME") + "\\out", output);

        var development = new DevelopmentProjectLocator(dir.Path);
        development.Refresh();
        Assert.Contains(development.References, r => r.Name == "App" && r.Language == DevelopmentProjectLanguage.CSharp);

        var publish = new PublishLocator(dir.Path);
        publish.Refresh();
        Assert.Equal(dir.Combine("repo", "deploy", "Publish"), Assert.Single(publish.References).FullName);

        var built = Assert.Single(new BuildOutputLocator(csproj, "App", dir.Combine("repo", "App")).Locate());
        Assert.Equal(("Release", "net8.0", false), (built.Configuration, built.TargetFramework, built.IsExecutable));

        var profile = Assert.Single(new RuntimeProfileLocator(csproj, dir.Combine("repo", "App")).Locate());
        Assert.Equal(("App", "Project", "-v"), (profile.ProfileName, profile.CommandName, profile.CommandLineArgs));
    }

    [Fact]
    public void OldStyleProjectWithTheMSBuildNamespaceIsReadWithItsOutputPath()
    {
        using var dir = new TempDir();
        var file = dir.Write("Old/Old.csproj", LegacyExe);

        var reference = new VSProjectReference(new FileInfo(file));
        // The MSBuild 2003 namespace makes the reference load a VSLegacyProject.
        var project = Assert.IsType<VSLegacyProject>(reference.GetProjectFile());

        Assert.Equal(VSProjectType.VisualStudioLegacy, reference.ProjectType);
        // The relative output path is joined to the project's folder. On Linux, Path.Combine keeps
        // the backslashes as ordinary characters.
        Assert.Equal(Path.Combine(dir.Combine("Old"), "bin\\Release\\"), project.GetOutputPath());
    }

    [Fact]
    public void ConvertProjectTurnsAnOldExeWithPackagesIntoAnSdkProject()
    {
        using var dir = new TempDir();
        var file = dir.Write("Old/Old.csproj", LegacyExe);
        dir.Write("Old/packages.config", Packages);

        // The project is rewritten in place, and the packages.config beside it supplies the
        // package references.
        new VSProjectModifier().ConvertProject(file);

        var project = VSProject.FromFile(file);
        Assert.Equal("Microsoft.NET.Sdk", project.Sdk);
        // Single() requires the two legacy PropertyGroups to be merged into one.
        var group = project.PropertyGroups.Single();
        Assert.Equal((OutputTypes.Exe, "net472", "bin\\Release\\"), (group.OutputType, group.TargetFramework, group.OutputPath));
        // Each reference prints as "Id (Version)", and the order follows packages.config.
        Assert.Equal(new[] { "Newtonsoft.Json (13.0.3)", "CliWrap (3.10.5)" }, project.ItemGroups.SelectMany(g => g.PackageReferences).Select(p => p.ToString()));
    }

    [Fact]
    public void UpdatePackageReferenceChangesAVersionOnce()
    {
        using var dir = new TempDir();
        var file = dir.Write("A/A.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><ItemGroup><PackageReference Include=\"CliWrap\" Version=\"3.0.0\" /></ItemGroup></Project>");
        var modifier = new VSProjectModifier();

        // The first call moves 3.0.0 to 3.10.5 and returns true. The second finds that version
        // already set and returns false.
        Assert.True(modifier.UpdatePackageReference(file, "CliWrap", "3.10.5"));
        Assert.False(modifier.UpdatePackageReference(file, "CliWrap", "3.10.5"));
        Assert.Equal("3.10.5", VSProject.FromFile(file).ItemGroups.Single().PackageReferences.Single().Version);
    }

    [Fact]
    public void ProjectFilesAreWrittenBackAndAShorterPackagesFileStaysValid()
    {
        using var dir = new TempDir();
        var packagesPath = dir.Write("packages.config", Packages);
        var packages = PackagesFile.FromFile(packagesPath);
        // Removing an entry makes the saved file shorter than the one on disk. XDocument.Load
        // would fail if old text were left after the new end.
        packages.Packages.RemoveAt(0);
        packages.Save();
        Assert.Single(XDocument.Load(packagesPath).Root!.Elements("package"));

        var projectPath = dir.Combine("New.csproj");
        // The output path "out" is resolved against the project's folder when the project is read
        // back.
        var project = new ProjectBuilder().NewProject(projectPath, isExe: true, outputPath: "out");
        project.ItemGroups.Add(new ItemGroup { References = { new Reference { Include = "Lib", HintPath = "lib\\Lib.dll" } } });
        project.Save();
        var read = VSProject.FromFile(projectPath);
        Assert.Equal(Path.Combine(dir.Path, "out"), read.GetOutputPath());
        // The hint path's backslash must reach the file as written and be read back unchanged.
        Assert.Contains("<HintPath>lib\\Lib.dll</HintPath>", File.ReadAllText(projectPath));
        Assert.Equal("lib\\Lib.dll", read.ItemGroups.Single().References.Single().HintPath);
    }

    [Fact]
    public void WorkspaceLayoutIsWrittenOnceAndAProjectInItBuildsIntoTheBuildRoot()
    {
        using var dir = new TempDir();
        var builder = new VSWorkspaceBuilder(dir.Combine("Repo")) { BuildRoot = dir.Combine("build") };

        // Apply returns the files it wrote. A second call returns none because the layout is
        // already in place.
        var touched = builder.Apply();
        Assert.Contains(dir.Combine("Repo", "Applications", "Directory.Build.props"), touched);
        Assert.Empty(builder.Apply());

        dir.Write("Repo/Applications/Hello/Hello.csproj",
            "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
        dir.Write("Repo/Applications/Hello/Program.cs", "System.Console.WriteLine(1);");
        // Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
        // build. The log is passed to the asserts so it shows on failure.
        var build = Process.Start(new ProcessStartInfo("dotnet", "build -nologo") { WorkingDirectory = dir.Combine("Repo", "Applications", "Hello"), RedirectStandardOutput = true })!;
        var log = build.StandardOutput.ReadToEnd();
        build.WaitForExit();

        Assert.True(build.ExitCode == 0, log);
        // The expected path shows that output goes beneath BuildRoot, mirroring
        // Repo/Applications/Hello.
        Assert.True(File.Exists(Path.Combine(dir.Combine("build"), "Repo", "Applications", "Hello", "Hello.dll")), log);
    }
}

/// <summary>
/// The test changes the current folder and IDE_LAUNCH_LOG, which the whole process shares, so it
/// runs alone.
/// </summary>
[Collection("Serial")]
public class IDELocatorTests
{
    [Fact]
    public void FindsTheLaunchersUnderProgramFilesAndStartsThem()
    {
        using var dir = new TempDir();
        var launcher = Path.Combine(Repo.Stubs, "ide_launcher");
        // Each path becomes a symbolic link to stubs/ide_launcher. The expected log shows that
        // each launch adds a line with the launched file's name and its argument.
        foreach (var path in new[] { "Microsoft Visual Studio/2022/Community/Common7/IDE/devenv.exe", "Microsoft VS Code/code.exe", "Microsoft VS Code/bin/code.cmd" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dir.Combine(path))!);
            File.CreateSymbolicLink(dir.Combine(path), launcher);
        }
        var log = dir.Combine("launch.log");
        var previous = Directory.GetCurrentDirectory();
        // The variable is set before the launches so the started processes inherit it.
        Environment.SetEnvironmentVariable("IDE_LAUNCH_LOG", log);
        List<IDEReference> found;
        try
        {
            // Program Files is empty on Linux, so the locator looks below the current folder.
            Directory.SetCurrentDirectory(dir.Path);
            var locator = new IDELocator();
            locator.Refresh();
            found = locator.References;
        }
        finally
        {
            // Restoring the folder in finally keeps later tests from running inside the temp
            // folder.
            Directory.SetCurrentDirectory(previous);
        }

        // Both Program Files folders are the same empty path here, so each launcher is found twice.
        var vs = found.First(r => r.Type == IDEType.VisualStudio);
        var code = found.First(r => r.Type == IDEType.VisualStudioCode);
        // The version comes from the 2022 folder in the devenv path.
        Assert.Equal("2022", vs.DisplayVersion);
        vs.Start("App.sln");
        code.StartCommand("folder");
        // The launches run on their own, so the test polls up to 50 times at 100 ms, about 5
        // seconds, until both lines are written.
        for (var i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++) Thread.Sleep(100);
        Environment.SetEnvironmentVariable("IDE_LAUNCH_LOG", null);

        // The lines are sorted because the two launches may write in either order.
        Assert.Equal(new[] { "code.cmd folder", "devenv.exe App.sln" }, File.ReadAllLines(log).OrderBy(l => l));
    }
}
