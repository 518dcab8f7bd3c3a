/*
 * Builds a small Maven repository on disk, serves it through a local Python server from the stubs
 * folder, and checks how MavenDownloader lists, resolves and downloads from it. The constructor
 * writes every POM, jar and metadata file before it starts the server, so each test sees the same
 * repository. The root POM gets its versions in three ways: a property inherited from its parent,
 * a BOM imported by the parent's dependencyManagement, and, when it gives no version, the
 * artifact's metadata. Dispose stops the server and then deletes the folder.
 */
using Belveza.Development.Maven;
using Xunit;

namespace Belveza.Development.Tests;

public sealed class MavenTests : IDisposable
{
    private readonly TempDir m_dir = new();
    private readonly StubServer m_server;
    private readonly MavenDownloader m_downloader;

    public MavenTests()
    {
        // parent and bom have no jar. The parent's lib.version property and its imported BOM are
        // what give root its lib and managed versions.
        Pom("parent", "1", "<properties><lib.version>2.0</lib.version></properties><dependencyManagement><dependencies>" +
            Dep("bom", "1", "<type>pom</type><scope>import</scope>") + "</dependencies></dependencyManagement>", jar: false);
        Pom("bom", "1", "<dependencyManagement><dependencies>" + Dep("managed", "3.0") + "</dependencies></dependencyManagement>", jar: false);
        // The test expects only lib, managed and floating to survive from this list. testonly is
        // test-scoped and opt is optional. missing has no version, no managed entry and no
        // metadata.
        Pom("root", "1.0", "<parent><groupId>com.demo</groupId><artifactId>parent</artifactId><version>1</version></parent><dependencies>" +
            Dep("lib", "${lib.version}", "<exclusions><exclusion><groupId>com.demo</groupId><artifactId>excluded</artifactId></exclusion></exclusions>") +
            Dep("managed", null) + Dep("testonly", "1.0", "<scope>test</scope>") + Dep("opt", "1.0", "<optional>true</optional>") +
            Dep("floating", null) + Dep("missing", null) + "</dependencies>");
        Pom("lib", "1.0", "");
        // lib 2.0 is the version that root gets from the property. It brings in transitive, and
        // also excluded, which root's exclusion must drop.
        Pom("lib", "2.0", "<dependencies>" + Dep("excluded", "1.0") + Dep("transitive", "1.0") + "</dependencies>");
        Pom("transitive", "1.0", "");
        Pom("managed", "3.0", "");
        Pom("floating", "1.0", "");
        // Three floating versions, with a pre-release last, let the tests tell the newest stable
        // version, 1.1, from the newest overall, 2.0-beta1.
        Pom("floating", "1.1", "");
        Pom("floating", "2.0-beta1", "");
        Metadata("root", "1.0");
        Metadata("lib", "1.0", "2.0");
        Metadata("floating", "1.0", "1.1", "2.0-beta1");

        m_server = new StubServer("maven_repo.py", "--dir", m_dir.Combine("repo"));
        m_downloader = new MavenDownloader
        {
            RepositoryUrl = m_server.Url + "/maven2",
            SearchUrl = m_server.Url + "/solrsearch/select?q=g:%22{0}%22&fq=p:jar&rows=200&wt=json"
        };
    }

    /// <summary>
    /// A null version leaves out the &lt;version&gt; element, as for managed, floating and missing
    /// in root.
    /// </summary>
    private static string Dep(string artifact, string? version, string extra = "") =>
        $"<dependency><groupId>com.demo</groupId><artifactId>{artifact}</artifactId>{(version == null ? "" : $"<version>{version}</version>")}{extra}</dependency>";

    private void Pom(string artifact, string version, string body, bool jar = true)
    {
        // Files follow the group/artifact/version/artifact-version layout under repo. Each jar
        // holds "artifact version", for example "lib 2.0", so a test can tell which version was
        // fetched.
        m_dir.Write($"repo/com/demo/{artifact}/{version}/{artifact}-{version}.pom",
            $"<project xmlns=\"http://maven.apache.org/POM/4.0.0\"><groupId>com.demo</groupId><artifactId>{artifact}</artifactId><version>{version}</version>{body}</project>");
        if (jar) m_dir.Write($"repo/com/demo/{artifact}/{version}/{artifact}-{version}.jar", $"{artifact} {version}");
    }

    /// <summary>
    /// The last argument becomes &lt;latest&gt;, so versions go oldest first. With no versions at
    /// all, versions[^1] throws.
    /// </summary>
    private void Metadata(string artifact, params string[] versions) =>
        m_dir.Write($"repo/com/demo/{artifact}/maven-metadata.xml",
            $"<metadata><groupId>com.demo</groupId><artifactId>{artifact}</artifactId><versioning><latest>{versions[^1]}</latest><versions>" +
            string.Concat(versions.Select(v => $"<version>{v}</version>")) + "</versions></versioning></metadata>");

    public void Dispose()
    {
        m_server.Dispose();
        m_dir.Dispose();
    }

    [Fact]
    public void ComponentsVersionsAndLatestVersions()
    {
        // Only the three artifacts with metadata are listed, sorted by name. managed and
        // transitive have jars but no metadata, and they are not listed.
        Assert.Equal(new[] { "floating", "lib", "root" }, m_downloader.GetComponents("com.demo"));
        Assert.Equal(new[] { "2.0-beta1", "1.1", "1.0" }, m_downloader.GetVersions("com.demo", "floating"));
        Assert.Equal("1.1", m_downloader.GetLatestVersion("com.demo", "floating", allowBeta: false));
        Assert.Equal("2.0-beta1", m_downloader.GetLatestVersion("com.demo", "floating", allowBeta: true));
        Assert.True(MavenDownloader.IsPreRelease("2.0-M2"));
        Assert.False(MavenDownloader.IsPreRelease("2.0.1"));
        // With no version given, the URL points at lib 2.0, the latest in the metadata.
        Assert.Equal(m_server.Url + "/maven2/com/demo/lib/2.0/lib-2.0.jar", m_downloader.GetComponentFileUrl("com.demo", "lib"));
        // missing has no metadata file, so asking for its versions throws.
        Assert.Throws<InvalidOperationException>(() => m_downloader.GetVersions("com.demo", "missing"));
    }

    [Fact]
    public void DependencyTreeFollowsParentsBomsScopesAndExclusions()
    {
        var log = new List<string>();

        var tree = m_downloader.ResolveDependencyTree("com.demo", "root", "1.0", allowBeta: false, log.Add);

        // parent and bom only supply a property and managed versions, so they are not in the tree.
        // floating resolves to 1.1 because allowBeta is false.
        Assert.Equal(new[] { "floating:1.1", "lib:2.0", "managed:3.0", "root:1.0", "transitive:1.0" },
            tree.Select(a => a.ArtifactId + ":" + a.Version).OrderBy(s => s));
        Assert.Contains("Skipping com.demo:missing: no version could be resolved.", log);
    }

    [Fact]
    public void DownloadReplacesOlderVersionsAndUpdateReadsTheArtifactList()
    {
        var target = m_dir.Combine("lib");
        m_dir.Write("lib/lib-1.0.jar", "old");

        // gone has no files in the repository, so it ends up in Failed while lib still downloads.
        var result = m_downloader.DownloadArtifacts(new[] { new MavenArtifactRef("com.demo", "lib", "2.0"), new MavenArtifactRef("com.demo", "gone", "1.0") }, target);

        // lib-1.0.jar is removed because it is an older version of the lib being downloaded.
        Assert.Equal(new[] { "lib-1.0.jar" }, result.Removed);
        Assert.Equal("gone", Assert.Single(result.Failed).ArtifactId);
        Assert.Equal("lib 2.0", File.ReadAllText(Path.Combine(target, "lib-2.0.jar")));

        var update = m_dir.Combine("update");
        m_dir.Write("update/mvn.artifacts.txt", "com.demo, floating\n");
        m_dir.Write("update/floating-1.0.jar", "old");
        // Update reads its group and artifact pairs from mvn.artifacts.txt. The expected folder
        // shows that it takes 2.0-beta1, the latest in the metadata, and removes floating-1.0.jar.
        m_downloader.Update(update);
        Assert.Equal(new[] { "floating-2.0-beta1.jar", "mvn.artifacts.txt" }, Directory.GetFiles(update).Select(Path.GetFileName).OrderBy(f => f));
    }
}
