/*
 * Exercises the .NET, Ant, Gradle and old-style MSBuild builders end to end. Each test writes
 * small workspaces into a TempDir and runs the real build tools on them, then checks both the
 * returned results and the files left on disk. Projects are first found with Collect or
 * DiscoverProjectsAsync and only then built, so discovery order decides which project index 0
 * refers to. The MSBuild test is in the Serial collection because it sets a process-wide
 * environment variable that other builds would also read.
 */
using Belveza.Development.Ant;
using Belveza.Development.DotNet;
using Xunit;

namespace Belveza.Development.Tests;

public class BuilderTests
{
    /// <summary>
    /// Format template for an SDK-style project. {0} goes inside the PropertyGroup after
    /// TargetFramework, and {1} goes after the PropertyGroup. string.Format(Sdk, "", "") gives a
    /// bare class library, while App fills {0} with OutputType Exe and {1} with a ProjectReference
    /// to Lib.
    /// </summary>
    private const string Sdk = "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework>{0}</PropertyGroup>{1}</Project>";

    [Fact]
    public async Task DotNetProjectsAreCollectedBuiltPublishedAndStopAtTheFirstFailure()
    {
        using var dir = new TempDir();
        dir.Write("ws/Lib/Lib.csproj", string.Format(Sdk, "", ""));
        dir.Write("ws/Lib/Greeter.cs", "public static class Greeter { public static string Hello => \"hello\"; }");
        dir.Write("ws/App/App.csproj", string.Format(Sdk, "<OutputType>Exe</OutputType>", "<ItemGroup><ProjectReference Include=\"../Lib/Lib.csproj\" /></ItemGroup>"));
        dir.Write("ws/App/Program.cs", "System.Console.WriteLine(Greeter.Hello);");
        var builder = new DotNetProjectBuilder();

        Assert.True(DotNetProjectBuilder.IsVisualStudioWorkspace(dir.Combine("ws")));
        var projects = builder.Collect(dir.Combine("ws"));
        // Collect is expected to return App before Lib even though App depends on Lib, so
        // projects[0] below is the executable App.
        Assert.Equal(new[] { "App", "Lib" }, projects.Select(p => p.Name));
        Assert.All(projects, p => Assert.Equal(DotNetProjectFormat.Sdk, p.Format));
        var lines = new List<string>();
        // Building the list streams each tool output line to the callback, which is how the Build
        // succeeded line is seen.
        var built = await builder.BuildAsync(projects, DotNetBuildMode.Build, "Debug", output: lines.Add);
        Assert.All(built, r => Assert.True(r.Success, r.StandardOutput));
        Assert.Contains(lines, l => l.Contains("Build succeeded"));

        // Publishing App to an explicit outputPath must place App.dll there.
        var published = await builder.BuildAsync(projects[0], DotNetBuildMode.Publish, outputPath: dir.Combine("out"));
        Assert.True(published.Success, published.StandardOutput);
        Assert.True(File.Exists(dir.Combine("out", "App.dll")));

        dir.Write("broken/A/A.csproj", string.Format(Sdk, "", ""));
        dir.Write("broken/A/Bad.cs", "class Bad { int x = ; }");
        dir.Write("broken/B/B.csproj", string.Format(Sdk, "", ""));
        // In the broken workspace, A has a syntax error and B is a valid empty library. A single
        // result with a non-zero exit code shows that building stops after A and B is never built.
        var failed = await builder.BuildAsync(builder.Collect(dir.Combine("broken")), DotNetBuildMode.Build);
        Assert.NotEqual(0, Assert.Single(failed).ExitCode);
    }

    [Fact]
    public async Task AntBuildsAJarAndStopsAtAFailingBuildFile()
    {
        using var dir = new TempDir();
        dir.Write("ws/a/build.xml", "<project name=\"a\" default=\"jar\"><target name=\"jar\"><mkdir dir=\"out\"/><echo file=\"out/a.txt\">a</echo><jar destfile=\"out/a.jar\" basedir=\"out\" includes=\"a.txt\"/></target></project>");
        dir.Write("ws/b/build.xml", "<project name=\"b\" default=\"x\"><target name=\"x\"><fail message=\"broken on purpose\"/></target></project>");
        dir.Write("ws/c/build.xml", "<project name=\"c\" default=\"x\"><target name=\"x\"/></project>");
        // The builder is handed the ant found under Repo.Stubs.
        var ant = new AntBuilder(Path.Combine(Repo.Stubs, "ant"));

        Assert.True(AntBuilder.IsAntWorkspace(dir.Combine("ws")));
        // Collect puts project a first. Building its jar target must report BUILD SUCCESSFUL and
        // create out/a.jar in that project's folder.
        var single = await ant.BuildAsync(ant.Collect(dir.Combine("ws"))[0], "jar");
        Assert.Contains("BUILD SUCCESSFUL", single.StandardOutput);
        Assert.True(File.Exists(dir.Combine("ws", "a", "out", "a.jar")));

        // Building the whole workspace yields results for a and b only. b fails through its fail
        // task, so c is never run even though its target is empty.
        var results = await ant.BuildAsync(dir.Combine("ws"));
        Assert.Equal(new[] { true, false }, results.Select(r => r.Success));
        // The fail message is searched in stdout and stderr together, so the test does not depend
        // on which stream carries it.
        Assert.Contains("broken on purpose", results[1].StandardOutput + results[1].StandardError);
    }

    [Fact]
    public async Task GradleDiscoversProjectsFromTheLayoutOrTheWrapperAndBuildsOne()
    {
        using var dir = new TempDir();
        dir.Write("layout/settings.gradle", "");
        Directory.CreateDirectory(dir.Combine("layout", "libs", "Core Lib"));
        Directory.CreateDirectory(dir.Combine("layout", "tool", "src"));
        var gradle = new GradleProjectBuilder();
        // With no include lines, projects come from the folders. The nested folder Core Lib is
        // expected as :libs:core-lib, lower-cased with the space turned into a hyphen, while libs
        // itself is not listed.
        Assert.Equal(new[] { ":libs:core-lib", ":tool" }, (await gradle.DiscoverProjectsAsync(dir.Combine("layout"))).Select(p => p.GradlePath));

        // The wrapper scripts of a test workspace call Debian's gradle; a real wrapper would download Gradle.
        dir.Write("ws/settings.gradle", "include 'alpha', 'beta'");
        dir.Write("ws/build.gradle", "allprojects { apply plugin: 'java' }");
        dir.Write("ws/alpha/A.java", "public class A {}");
        dir.Write("ws/gradlew.cmd", "#!/bin/sh\nexec gradle \"$@\"\n");
        // build-project.cmd gets a Gradle project path such as :alpha as $1 and runs that
        // project's build task.
        dir.Write("ws/build-project.cmd", "#!/bin/sh\nexec gradle \"$1:build\" --console=plain --no-daemon\n");
        // Both scripts are shell scripts with .cmd names, so they need the user execute bit before
        // a process can start them on Unix.
        foreach (var script in new[] { "gradlew.cmd", "build-project.cmd" })
            File.SetUnixFileMode(dir.Combine("ws", script), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Assert.True(GradleProjectBuilder.IsGradleWorkspace(dir.Combine("ws")));
        var projects = await gradle.DiscoverProjectsAsync(dir.Combine("ws"));
        Assert.Equal(new[] { ":alpha", ":beta" }, projects.Select(p => p.GradlePath));
        // Only the first discovered project, :alpha, is built, and its jar lands at
        // alpha/build/libs/alpha.jar.
        var result = await gradle.BuildAsync(dir.Combine("ws"), projects.Take(1));
        Assert.True(result.Success, result.StandardOutput + result.StandardError);
        Assert.True(File.Exists(dir.Combine("ws", "alpha", "build", "libs", "alpha.jar")));
    }
}

/// <summary>
/// Serial keeps this test from running alongside the other tests in that collection, since
/// MSBUILD_EXE_PATH is process-wide.
/// </summary>
[Collection("Serial")]
public class MSBuildTests
{
    [Fact]
    public async Task AnOldStyleProjectGoesToTheMSBuildThatTheLocatorFinds()
    {
        using var dir = new TempDir();
        // Reference assemblies for .NET Framework 4.7.2 come from the NuGet package folder:
        // NUGET_PACKAGES if set, else .nuget/packages in the user profile. They are passed as
        // TargetFrameworkRootPath so the old-style project finds them there.
        var references = Path.Combine(Environment.GetEnvironmentVariable("NUGET_PACKAGES") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages"),
            "microsoft.netframework.referenceassemblies.net472", "1.0.3", "build");
        dir.Write("Old/Old.csproj",
            "<Project ToolsVersion=\"15.0\" DefaultTargets=\"Build\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><PropertyGroup>" +
            "<OutputType>Library</OutputType><AssemblyName>Old</AssemblyName><TargetFrameworkVersion>v4.7.2</TargetFrameworkVersion>" +
            $"<TargetFrameworkRootPath>{references}</TargetFrameworkRootPath><OutputPath>bin\\$(Configuration)\\</OutputPath></PropertyGroup>" +
            "<ItemGroup><Reference Include=\"System\" /><Compile Include=\"Class1.cs\" /></ItemGroup>" +
            "<Import Project=\"$(MSBuildToolsPath)\\Microsoft.CSharp.targets\" /></Project>");
        dir.Write("Old/Class1.cs", "public class Class1 { }");
        var project = Assert.Single(new DotNetProjectBuilder().Collect(dir.Path));
        // A project without the Sdk attribute is classed as Legacy, which sends its build to the
        // MSBuild the locator finds rather than to dotnet.
        Assert.Equal(DotNetProjectFormat.Legacy, project.Format);

        // Set only while every project built is old-style: dotnet's own builds would pick it up too.
        Environment.SetEnvironmentVariable("MSBUILD_EXE_PATH", Path.Combine(Repo.Stubs, "MSBuild.exe"));
        DotNetBuildResult result;
        try
        {
            Assert.Equal(Path.Combine(Repo.Stubs, "MSBuild.exe"), MSBuildLocator.Find());
            // result is assigned inside try so the variable is already cleared in finally before
            // any assertion can fail.
            result = await new DotNetProjectBuilder().BuildAsync(project, DotNetBuildMode.Build, outputPath: dir.Combine("out"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("MSBUILD_EXE_PATH", null);
        }

        Assert.True(result.Success, result.StandardOutput);
        Assert.True(File.Exists(dir.Combine("out", "Old.dll")));
    }
}
