/*
 * Drives DockerUtils against the docker command on the PATH, whose engine and registry state lives
 * in the JSON file named by DOCKER_STUB_STATE. It also checks that the NSSM program and the Loki
 * template are embedded in the library assembly. xUnit creates a new DockerTests instance for each
 * test, so every test starts from a fresh state file written by the constructor, and the variable
 * is cleared in Dispose. The class is in the Serial collection because that variable is
 * process-wide.
 */
using System.Diagnostics;
using Belveza.Development.Docker;
using Belveza.Development.Loki;
using Belveza.Development.NSSM;
using Xunit;

namespace Belveza.Development.Tests;

[Collection("Serial")]
public sealed class DockerTests : IDisposable
{
    private readonly TempDir m_dir = new();

    public DockerTests()
    {
        // The stand-in keeps its engine state in this file; the registry knows one user.
        var state = m_dir.Write("state/docker.json", "{\"registries\": {\"localhost:5000\": {\"users\": {\"ci\": \"s3cret\"}}}}");
        Environment.SetEnvironmentVariable("DOCKER_STUB_STATE", state);
        m_dir.Write("app/Dockerfile", "FROM scratch\n");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DOCKER_STUB_STATE", null);
        m_dir.Dispose();
    }

    [Fact]
    public void ImagesAreBuiltPushedRemovedAndPulledBack()
    {
        Assert.True(DockerUtils.BuildImage("app", "1.0", m_dir.Combine("app")).Success);
        // Pushing to localhost:5000 as the registry's one user leaves a second local tag,
        // localhost:5000/app:1.0, which is why both tags are removed before the list is empty.
        Assert.True(DockerUtils.PushImage("app", "1.0", "ci", "s3cret", "localhost", 5000).Success);
        Assert.True(DockerUtils.RemoveImage("app", "1.0").Success);
        Assert.True(DockerUtils.RemoveImage("localhost:5000/app", "1.0").Success);
        Assert.Empty(DockerUtils.ListImages());

        // Pulling app back from the registry is expected to restore both the plain app:1.0 tag and
        // the registry-qualified one, listed in that order.
        Assert.True(DockerUtils.PullImage("app", "1.0", "localhost", 5000, "ci", "s3cret").Success);

        var images = DockerUtils.ListImages();
        Assert.Equal(new[] { "app:1.0", "localhost:5000/app:1.0" }, images.Select(i => i.Repository + ":" + i.Tag));
        Assert.StartsWith("sha256:", images[0].Id);
        // A repository the registry does not hold fails to pull; here the call also passes no
        // credentials.
        Assert.False(DockerUtils.PullImage("other", "1.0", "localhost", 5000).Success);
    }

    [Fact]
    public void ContainersShowTheirStateAndAreRemoved()
    {
        DockerUtils.BuildImage("app", "1.0", m_dir.Combine("app"));
        // The container is created by calling docker directly. Stdout is redirected so the printed
        // container id stays out of the test output.
        using (var create = Process.Start(new ProcessStartInfo("docker", "create --name web app:1.0") { RedirectStandardOutput = true })!)
            create.WaitForExit();

        Assert.True(DockerUtils.StartContainer("web").Success);
        // With includeStopped false only running containers are listed. The default listing also
        // includes stopped ones, as the next checks show.
        Assert.Equal("running", Assert.Single(DockerUtils.ListContainers(includeStopped: false)).State);
        Assert.True(DockerUtils.StopContainer("web").Success);
        Assert.Empty(DockerUtils.ListContainers(includeStopped: false));
        var stopped = Assert.Single(DockerUtils.ListContainers());
        Assert.Equal(("web", "app:1.0", false), (stopped.Names, stopped.Image, stopped.Running));

        Assert.True(DockerUtils.RemoveContainer("web").Success);
        Assert.Empty(DockerUtils.ListContainers());
        // Starting a removed container reports failure rather than throwing.
        Assert.False(DockerUtils.StartContainer("web").Success);
    }

    [Fact]
    public void AWrongPasswordFailsAndAnEngineThatIsDownThrows()
    {
        var login = DockerUtils.Login("ci", "wrong", "localhost", 5000);
        Assert.False(login.Success);
        Assert.Contains("incorrect username or password", login.StandardError);

        // Pointing the variable at a state file that does not exist makes the engine count as
        // down. ListImages then throws instead of returning a failed result, and Dispose still
        // clears the variable afterwards.
        Environment.SetEnvironmentVariable("DOCKER_STUB_STATE", m_dir.Combine("no-engine", "docker.json"));
        Assert.Contains("Is the docker daemon running?", Assert.Throws<InvalidOperationException>(() => DockerUtils.ListImages()).Message);
    }
}

public class ServiceInstallerTests
{
    [Fact]
    public void ExtractNssmExeWritesTheEmbeddedProgramAndTheLokiTemplateIsEmbedded()
    {
        using var dir = new TempDir();

        var path = new NSSMInstaller().ExtractNssmExe(dir.Combine("tools"));

        Assert.Equal(dir.Combine("tools", "nssm.exe"), path);
        // The extracted nssm.exe must match the file under Repo.Stubs byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Repo.Stubs, "nssm.exe")), File.ReadAllBytes(path));
        var names = typeof(LokiInstaller).Assembly.GetManifestResourceNames();
        Assert.Contains("Belveza.Development.NSSM.x86.nssm.exe", names);
        using var template = new StreamReader(typeof(LokiInstaller).Assembly.GetManifestResourceStream("Belveza.Development.Loki.loki-local-config.yaml")!);
        // The Loki config template keeps a {Port} placeholder in its listen port line.
        Assert.Contains("http_listen_port: {Port}", template.ReadToEnd());
    }
}
