/*
 * Lays out a build workspace on disk: a root folder with Solutions and a Directory.Build.props,
 * plus optional Libs, PowerShell, TestContainers, Attic, WebApps and Applications folders, each
 * with its own Directory.Build.props. The constructor fixes the full root path and sets
 * RepositoryName to the root folder's name. Callers may then change RepositoryName, BuildRoot and
 * the Include flags before calling Apply. Apply can be repeated: it creates directories only when
 * missing, writes files only when their text differs, and returns just the paths it created or
 * rewrote. Each child props file imports the nearest Directory.Build.props above its folder, which
 * picks up the build-root properties defined by the root file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace Belveza.Development;

public class VSWorkspaceBuilder
{
    private readonly string m_workspaceRoot;

    /// <summary>
    /// Every optional folder is on by default, and a flag only decides whether Apply creates or
    /// updates that folder. Turning a flag off never deletes anything already on disk.
    /// </summary>
    public bool IncludeLibs { get; set; } = true;

    public bool IncludePowerShell { get; set; } = true;

    public bool IncludeTestContainers { get; set; } = true;

    public bool IncludeAttic { get; set; } = true;

    public bool IncludeWebApps { get; set; } = true;

    public bool IncludeApps { get; set; } = true;

    public VSWorkspaceBuilder(string workspaceRoot)
    {
        if (String.IsNullOrWhiteSpace(workspaceRoot))
            throw new ArgumentException("Workspace root must be specified.", nameof(workspaceRoot));

        m_workspaceRoot = Path.GetFullPath(workspaceRoot);
        // For example, a root of C:\work\Repo gives Repo. The name is later joined into the build
        // paths.
        RepositoryName = new DirectoryInfo(m_workspaceRoot).Name;
    }

    public string WorkspaceRoot => m_workspaceRoot;

    public string RepositoryName { get; set; }

    /// <summary>
    /// Empty or whitespace means the props refer to $(BUILD), which MSBuild resolves at build time,
    /// including from an environment variable. Otherwise the full path is written literally into
    /// the file.
    /// </summary>
    public string BuildRoot { get; set; }

    public List<string> Apply()
    {
        // Checked here because the setter accepts any value, and an empty name would produce build
        // roots without a repository folder.
        if (String.IsNullOrWhiteSpace(RepositoryName))
            throw new InvalidOperationException("RepositoryName must be specified.");

        var touchedPaths = new List<string>();

        EnsureDirectory(m_workspaceRoot, touchedPaths);
        EnsureDirectory(Path.Combine(m_workspaceRoot, "Solutions"), touchedPaths);
        // The Solutions folders get no props file of their own.
        WriteFile(Path.Combine(m_workspaceRoot, "Directory.Build.props"), BuildRootProps(), touchedPaths);

        if (IncludeLibs)
        {
            var libsPath = Path.Combine(m_workspaceRoot, "Libs");
            EnsureDirectory(libsPath, touchedPaths);
            EnsureDirectory(Path.Combine(libsPath, "Solutions"), touchedPaths);
            WriteFile(Path.Combine(libsPath, "Directory.Build.props"), BuildLibsProps(), touchedPaths);
        }

        if (IncludePowerShell)
        {
            var powerShellPath = Path.Combine(m_workspaceRoot, "PowerShell");
            EnsureDirectory(powerShellPath, touchedPaths);
            WriteFile(Path.Combine(powerShellPath, "Directory.Build.props"), BuildExecutableProps("PowerShell"), touchedPaths);
        }

        if (IncludeTestContainers)
        {
            var testContainersPath = Path.Combine(m_workspaceRoot, "TestContainers");
            EnsureDirectory(testContainersPath, touchedPaths);
            WriteFile(Path.Combine(testContainersPath, "Directory.Build.props"), BuildExecutableProps("TestContainers"), touchedPaths);
        }

        if (IncludeAttic)
        {
            var atticPath = Path.Combine(m_workspaceRoot, "Attic");
            EnsureDirectory(atticPath, touchedPaths);
            WriteFile(Path.Combine(atticPath, "Directory.Build.props"), BuildExecutableProps("Attic"), touchedPaths);
        }

        if (IncludeWebApps)
        {
            var webAppsPath = Path.Combine(m_workspaceRoot, "WebApps");
            EnsureDirectory(webAppsPath, touchedPaths);
            WriteFile(Path.Combine(webAppsPath, "Directory.Build.props"), BuildExecutableProps("WebApps"), touchedPaths);
        }

        if (IncludeApps)
        {
            var appsPath = Path.Combine(m_workspaceRoot, "Applications");
            EnsureDirectory(appsPath, touchedPaths);
            WriteFile(Path.Combine(appsPath, "Directory.Build.props"), BuildExecutableProps("Applications"), touchedPaths);
        }

        return touchedPaths;
    }

    private string BuildRootProps()
    {
        // Every property is guarded by an empty check, so a value already set, for example from
        // the command line, the environment or the project, takes precedence. ExecutableBuildRoot
        // gets the same default as RepoBuildRoot. Version is computed on each build from the clock
        // as 1.0.<yyMM>0.<ddHH>. The restore settings add $(netbuild), and the public NuGet feed
        // as an extra project source, only when netbuild is set.
        return
$@"<Project>
  <PropertyGroup>
    <RepoBuildRoot Condition=""{BuildRootCondition("RepoBuildRoot")}"">{XmlEscape(GetRepoBuildRoot())}</RepoBuildRoot>
    <ExecutableBuildRoot Condition=""{BuildRootCondition("ExecutableBuildRoot")}"">{XmlEscape(GetRepoBuildRoot())}</ExecutableBuildRoot>
    <netbuild Condition=""{BuildRootCondition("netbuild")}"">{XmlEscape(GetNetBuildRoot())}</netbuild>
    <Authors Condition=""'$(Authors)' == ''"">Belveza</Authors>
    <Company Condition=""'$(Company)' == ''"">Belveza</Company>
    <Version Condition=""'$(Version)' == ''"">$([System.DateTime]::Now.ToString('1.0.yyMM0.ddHH'))</Version>
    <PackageOutputPath Condition=""'$(PackageOutputPath)' == '' and '$(netbuild)' != ''"">$(netbuild)</PackageOutputPath>
    <RestorePackagesPath Condition=""'$(RestorePackagesPath)' == '' and '$(netbuild)' != ''"">$(netbuild)</RestorePackagesPath>
    <RestoreSources Condition=""'$(netbuild)' != ''"">$(RestoreSources);$(netbuild)</RestoreSources>
    <RestoreAdditionalProjectSources Condition=""'$(netbuild)' != ''"">$(RestoreAdditionalProjectSources);$(netbuild);https://api.nuget.org/v3/index.json</RestoreAdditionalProjectSources>
  </PropertyGroup>
</Project>
";
    }

    private static string BuildLibsProps()
    {
        // Libs projects are packed on every build by default, with the package named after the
        // project. When RepoBuildRoot is set, SDK projects put their output under
        // <RepoBuildRoot>\Libs\<project>\. The import is skipped when no parent props file exists.
        return
@"<Project>
  <Import Project=""$([MSBuild]::GetPathOfFileAbove('Directory.Build.props', '$(MSBuildThisFileDirectory)..\'))""
          Condition=""$([MSBuild]::GetPathOfFileAbove('Directory.Build.props', '$(MSBuildThisFileDirectory)..\')) != ''"" />

  <PropertyGroup>
    <GeneratePackageOnBuild Condition=""'$(GeneratePackageOnBuild)' == ''"">True</GeneratePackageOnBuild>
    <IsPackable Condition=""'$(IsPackable)' == ''"">True</IsPackable>
    <PackageId Condition=""'$(PackageId)' == ''"">$(MSBuildProjectName)</PackageId>
  </PropertyGroup>

  <PropertyGroup Condition=""'$(RepoBuildRoot)' != ''"">
    <BaseOutputPath Condition=""'$(UsingMicrosoftNETSdk)' == 'true'"">$(RepoBuildRoot)\Libs\$(MSBuildProjectName)\</BaseOutputPath>
  </PropertyGroup>
</Project>
";
    }

    private static string BuildExecutableProps(string folderName)
    {
        // folderName goes into the text without escaping. With Applications and a project named
        // Tool, OutDir is $(ExecutableBuildRoot)\Applications\Tool\. OutDir applies to any
        // project, while BaseOutputPath is set only for SDK projects.
        return
$@"<Project>
  <Import Project=""$([MSBuild]::GetPathOfFileAbove('Directory.Build.props', '$(MSBuildThisFileDirectory)..\'))""
          Condition=""$([MSBuild]::GetPathOfFileAbove('Directory.Build.props', '$(MSBuildThisFileDirectory)..\')) != ''"" />

  <PropertyGroup Condition=""'$(ExecutableBuildRoot)' != ''"">
    <OutDir>$(ExecutableBuildRoot)\{folderName}\$(MSBuildProjectName)\</OutDir>
    <BaseOutputPath Condition=""'$(UsingMicrosoftNETSdk)' == 'true'"">$(OutDir)</BaseOutputPath>
  </PropertyGroup>
</Project>
";
    }

    /// <summary>
    /// An empty BuildRoot with repository Repo gives $(BUILD)\Repo, and a BuildRoot of D:\out gives
    /// D:\out\Repo. A relative BuildRoot is resolved against the current directory when Apply runs.
    /// </summary>
    private string GetRepoBuildRoot()
    {
        if (String.IsNullOrWhiteSpace(BuildRoot))
            return @"$(BUILD)\" + RepositoryName;

        return Path.Combine(Path.GetFullPath(BuildRoot), RepositoryName);
    }

    /// <summary>
    /// This folder is not per repository, so every workspace built under the same root shares one
    /// package output and restore folder.
    /// </summary>
    private string GetNetBuildRoot()
    {
        if (String.IsNullOrWhiteSpace(BuildRoot))
            return @"$(BUILD)\NETBuild";

        return Path.Combine(Path.GetFullPath(BuildRoot), "NETBuild");
    }

    /// <summary>
    /// Without a BuildRoot the default value starts with $(BUILD), so BUILD must also be non-empty;
    /// otherwise netbuild would become just \NETBuild. An example result is '$(netbuild)' == '' and
    /// '$(BUILD)' != ''.
    /// </summary>
    private string BuildRootCondition(string propertyName)
    {
        if (String.IsNullOrWhiteSpace(BuildRoot))
            return $"'$({propertyName})' == '' and '$(BUILD)' != ''";

        return $"'$({propertyName})' == ''";
    }

    private static void EnsureDirectory(string path, List<string> touchedPaths)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
            // Only directories actually created are recorded.
            touchedPaths.Add(path);
        }
    }

    private static void WriteFile(string path, string content, List<string> touchedPaths)
    {
        var normalizedContent = NormalizeLineEndings(content);
        var existingContent = File.Exists(path)
            ? NormalizeLineEndings(File.ReadAllText(path))
            : null;

        // Both sides are normalised first, so a file that differs only in LF versus CRLF is left
        // alone and not reported.
        if (String.Equals(existingContent, normalizedContent, StringComparison.Ordinal))
            return;

        // Creating the parent here lets WriteFile work even without an earlier EnsureDirectory.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, normalizedContent);
        touchedPaths.Add(path);
    }

    private static string NormalizeLineEndings(string value)
    {
        // Turning CRLF into LF first keeps the second step from doubling them, so "a\r\nb\nc"
        // becomes "a\nb\nc" and then "a\r\nb\r\nc". A null value becomes empty, and a lone CR is
        // left as it is.
        return (value ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    private static string XmlEscape(string value)
    {
        // Escapes <, >, &, quotes and apostrophes in paths placed in element text. A null input
        // gives empty text.
        return SecurityElement.Escape(value) ?? string.Empty;
    }
}
