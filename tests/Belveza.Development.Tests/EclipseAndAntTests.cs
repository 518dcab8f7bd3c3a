/*
 * Tests the Eclipse user-library tools and the Ant build file helpers against a small workspace
 * built by the constructor. The workspace holds project App, whose classpath uses the user library
 * Used, plus a second library Unused whose jar path does not exist. The libraries are stored as
 * escaped XML values in org.eclipse.jdt.core.prefs, which WritePreferences writes to two places
 * because the settings path uses backslashes. Each test gets its own TempDir and workspace,
 * removed in Dispose.
 */
using Belveza.Development.Xml.Ant;
using Belveza.Development.Xml.Eclipse;
using Xunit;

namespace Belveza.Development.Tests;

public sealed class EclipseAndAntTests : IDisposable
{
    // The code names these settings paths with backslashes, which on Linux are single names.
    private const string SettingsFolder = ".metadata\\.plugins\\org.eclipse.core.runtime\\.settings";
    private readonly TempDir m_dir = new();
    private readonly string m_workspace;
    private readonly string m_jarA;

    public EclipseAndAntTests()
    {
        m_workspace = m_dir.Combine("ws");
        // .metadata is a real folder, while the .projects path below becomes a single folder whose
        // name contains the backslashes.
        Directory.CreateDirectory(Path.Combine(m_workspace, ".metadata"));
        Directory.CreateDirectory(Path.Combine(m_workspace, ".metadata\\.plugins\\org.eclipse.core.resources\\.projects"));
        m_dir.Write("ws/App/.project", "<projectDescription><name>App</name></projectDescription>");
        m_dir.Write("ws/App/.classpath", "<classpath><classpathentry kind=\"con\" path=\"org.eclipse.jdt.USER_LIBRARY/Used\"/></classpath>");
        m_jarA = m_dir.Write("jars/a.jar", "a");
        // Used points at an existing jar and Unused at /old/place/b.jar, which does not exist. So
        // Unused starts out with a missing file and no project referencing it.
        WritePreferences("eclipse.preferences.version=1\n" + Library("Used", m_jarA) + "\n" + Library("Unused", "/old/place/b.jar") + "\n");
    }

    /// <summary>
    /// Builds one preferences line in properties escaping. Each = in the value is written as \=,
    /// and \r\n and \t stay as literal escape sequences. The value wraps a userlibrary XML with a
    /// single archive path.
    /// </summary>
    private static string Library(string name, string jar) =>
        "org.eclipse.jdt.core.userLibrary." + name + "=<?xml version\\=\"1.0\" encoding\\=\"UTF-8\"?>\\r\\n<userlibrary systemlibrary\\=\"false\" version\\=\"2\">\\r\\n\\t<archive path\\=\"" +
        jar + "\"/>\\r\\n</userlibrary>\\r\\n";

    /// <summary>The file the manager reads, and the one in the settings folder the others read.</summary>
    private void WritePreferences(string text)
    {
        // First writes the file whose whole name is the backslash path, directly in the workspace.
        // Then it creates the backslash-named settings folder and writes the same text to a file
        // inside it.
        File.WriteAllText(Path.Combine(m_workspace, SettingsFolder + "\\org.eclipse.jdt.core.prefs"), text);
        Directory.CreateDirectory(Path.Combine(m_workspace, SettingsFolder));
        File.WriteAllText(Path.Combine(m_workspace, SettingsFolder, "org.eclipse.jdt.core.prefs"), text);
    }

    private string SettingsText => File.ReadAllText(Path.Combine(m_workspace, SettingsFolder, "org.eclipse.jdt.core.prefs"));

    public void Dispose() => m_dir.Dispose();

    [Fact]
    public void ManagerListsSetsRelocatesAndTestsLibraries()
    {
        var manager = new EclipseLibraryManager();

        var libraries = manager.GetLibraries(m_workspace);
        // Libraries come back sorted by name, so index 0 is Unused with its missing jar and index
        // 1 is Used, referenced by App.
        Assert.Equal(new[] { "Unused", "Used" }, libraries.Select(l => l.Name));
        Assert.Equal(new[] { "App" }, libraries[1].ReferencedProjects);
        Assert.True(libraries[0].HasMissingFiles);

        var jarC = m_dir.Write("jars/c.jar", "c");
        Assert.Equal(new[] { jarC }, manager.SetLibrary(m_workspace, "New Lib", new[] { jarC }).JarFiles);
        // The name check ignores case, so New Lib is found as new lib.
        Assert.True(manager.TestLibraryName(m_workspace, "new lib"));
        Assert.True(manager.TestJarFile(m_workspace, jarC));
        // Setting a library to a jar that does not exist throws instead of writing it.
        Assert.Throws<FileNotFoundException>(() => manager.SetLibrary(m_workspace, "Bad", new[] { m_dir.Combine("none.jar") }));

        var moved = m_dir.Write("moved/sub/b.jar", "b");
        // Relocation searches the given folder tree by file name. The missing /old/place/b.jar is
        // matched to moved/sub/b.jar, the only relocation.
        var result = manager.RelocateLibraries(m_workspace, m_dir.Combine("moved"));
        var relocation = Assert.Single(result.RelocatedFiles);
        Assert.Equal(("/old/place/b.jar", moved), (relocation.OldPath, relocation.NewPath));
        Assert.False(result.Libraries.Single(l => l.Name == "Unused").HasMissingFiles);
    }

    [Fact]
    public void BothAdjustersRelinkJarsAndCanDropUnreferencedLibraries()
    {
        var b = m_dir.Write("newlibs/b.jar", "b");
        new EclipseLibraryAdjuster().AdjustLibraries(m_workspace, m_dir.Combine("newlibs"));
        // The adjuster writes the new path with colons escaped as \:, as properties files require;
        // Replace only changes paths that contain a colon, such as ones with a drive letter.
        // Unused stays because unreferenced libraries are kept unless removal is asked for.
        Assert.Contains("path\\=\"" + b.Replace(":", "\\:") + "\"", SettingsText);
        Assert.Contains("userLibrary.Unused", SettingsText);

        // With removeNotReferencedLibs, Unused, which no project's classpath uses, is dropped and
        // Used is kept.
        new Belveza.Development.Xml.Eclipse.EclipseLibraryAdjuster().AdjustLibraries(m_workspace, m_dir.Combine("newlibs"), removeNotReferencedLibs: true);
        Assert.DoesNotContain("userLibrary.Unused", SettingsText);
        Assert.Contains("userLibrary.Used", SettingsText);

        var workspace = new EclipseWorkspace(m_workspace);
        // TestProject matches the project name without regard to case.
        Assert.True(workspace.IsWorkspace() && workspace.TestProject("app"));
        Assert.Equal(new[] { "Used" }, workspace.GetLibFile()!.Libraries.Keys);
        Assert.True(EclipseLibraryAdjuster.IsEclipseWorkspace(m_workspace));
        Assert.Equal(new[] { m_workspace }, EclipseLibraryAdjuster.GetWorkspaceDirectories(m_dir.Path));
        Assert.Null(EclipseLibraryAdjuster.GetEclipseIDEPath());
    }

    [Fact]
    public void SyncerCopiesReferencedJarsAndRemovesObsoleteOnes()
    {
        var target = m_dir.Combine("target");
        m_dir.Write("target/stale.jar", "x");

        // The sync copies a.jar, the one existing jar, into target and removes stale.jar, which no
        // library lists. It reports Unused's jar as missing, so the sync looks at unreferenced
        // libraries too.
        var result = new EclipseLibrarySyncer().SyncLibraries(m_workspace, target, removeObsoleteFiles: true);

        Assert.Equal(new[] { Path.Combine(target, "a.jar") }, result.CopiedFiles);
        Assert.Equal(new[] { Path.Combine(target, "stale.jar") }, result.RemovedFiles);
        Assert.Equal(new[] { "/old/place/b.jar" }, result.MissingFiles);
    }

    [Fact]
    public void NewJarProjectIsWrittenAndRegistered()
    {
        // CreateJarProject returns the new project folder and writes .project and a .classpath for
        // JavaSE-17. It also registers the project under the workspace's .projects folder, so
        // TestProject finds it.
        var project = new EclipseProjectBuilder().CreateJarProject(m_workspace, "Tool", "17");

        Assert.Contains("<name>Tool</name>", File.ReadAllText(Path.Combine(project, ".project")));
        Assert.Contains("JavaSE-17", File.ReadAllText(Path.Combine(project, ".classpath")));
        Assert.True(Directory.Exists(Path.Combine(m_workspace, ".metadata\\.plugins\\org.eclipse.core.resources\\.projects", "Tool")));
        Assert.True(new EclipseWorkspace(m_workspace).TestProject("Tool"));
    }

    [Fact]
    public void AntBuildFilesAreReadAndElementsBuilt()
    {
        var file = m_dir.Write("build.xml", "<project name=\"Demo\" default=\"dist\"><target name=\"compile\"/><target name=\"dist\"><jar jarfile=\"out/demo.jar\"/></target></project>");

        var helper = new AntXmlHelper(file);
        // The helper reads the project name and default target from the root element, and the jar
        // file from a jar task's jarfile attribute.
        Assert.Equal(("Demo", "dist", "out/demo.jar"), (helper.ProjectName, helper.DefaultTarget, helper.GetJarFileName()));
        Assert.Equal(new[] { "compile", "dist" }, helper.GetTargetNames());

        // BuildExecElement gives an exec element with one arg child per argument, in order.
        // BuildProperty appends a property element to the element passed in, as the OuterXml check
        // shows.
        var exec = AntXmlBuilder.BuildExecElement("git", new List<string> { "status", "-s" })!;
        AntXmlBuilder.BuildProperty("version", "1.0", exec);
        Assert.Equal("<exec executable=\"git\"><arg value=\"status\" /><arg value=\"-s\" /><property name=\"version\" value=\"1.0\" /></exec>", exec.OuterXml);
    }
}
