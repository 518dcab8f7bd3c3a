/*
 * Makes tiny .nupkg files that hold only a nuspec, runs NuGetSyncer against a local Python feed
 * server in both directions, and checks that editing and packing a nuspec keep its data. Each test
 * makes its own temp folder and feed, so nothing carries over between tests.
 */
using System.IO.Compression;
using Belveza.Development.Xml.NuGet;
using Xunit;

namespace Belveza.Development.Tests;

public class NuGetTests
{
    private static string MakePackage(string folder, string id, string version)
    {
        // The package is a zip named {id}.{version}.nupkg with a single {id}.nuspec entry. The
        // inner using block closes the entry stream before the archive is disposed.
        var path = Path.Combine(folder, $"{id}.{version}.nupkg");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(zip.CreateEntry(id + ".nuspec").Open()))
        {
            writer.Write($"<?xml version=\"1.0\"?><package xmlns=\"http://schemas.microsoft.com/packaging/2012/06/nuspec.xsd\"><metadata>" +
                $"<id>{id}</id><version>{version}</version><authors>t</authors><description>d</description></metadata></package>");
        }
        return path;
    }

    [Fact]
    public void SyncUploadsToTheFeedAndDownloadsIntoAnEmptyFolder()
    {
        using var dir = new TempDir();
        var local = dir.Combine("local");
        Directory.CreateDirectory(local);
        MakePackage(local, "Demo.Lib", "1.0.0");
        MakePackage(local, "Demo.Lib", "1.10.0");
        MakePackage(local, "Other.Lib", "2.0.0");
        using var feed = new StubServer("nuget_feed.py", "--dir", dir.Combine("feed"), "--key", "secret");

        var syncer = new NuGetSyncer(local, feed.Url, "secret");
        // Of the two Demo.Lib versions only 1.10.0 is listed: the candidates are the newest
        // version of each package id.
        Assert.Equal(new[] { "Demo.Lib 1.10.0", "Other.Lib 2.0.0" },
            syncer.GetUploadCandidates().Select(p => p.Name + " " + p.Version));

        // With latestVersionOnly false, all three local files are uploaded, including the older
        // Demo.Lib.
        var up = syncer.Sync(upload: true, download: false, latestVersionOnly: false);
        Assert.Equal(3, up.Count(r => r.Action == NuGetSyncAction.Uploaded));
        // The feed now holds every package, so a repeated upload expects each result to be
        // skipped.
        Assert.All(syncer.Sync(upload: true, download: false), r => Assert.Equal(NuGetSyncAction.SkippedUpToDate, r.Action));

        // Latest only brings the newest version of each package; the mask limits the set.
        var latest = new NuGetSyncer(dir.Combine("latest"), feed.Url).Sync(upload: false, download: true);
        Assert.Equal(new[] { "Demo.Lib 1.10.0", "Other.Lib 2.0.0" }, latest.Select(r => r.PackageId + " " + r.Version).OrderBy(s => s));
        Assert.All(latest, r => Assert.Equal(NuGetSyncAction.Downloaded, r.Action));
        // The mask keeps only ids that match Demo.*, and latestVersionOnly false brings both
        // Demo.Lib versions.
        var masked = new NuGetSyncer(dir.Combine("masked"), feed.Url).Sync(false, true, latestVersionOnly: false, packageMask: "Demo.*");
        Assert.Equal(new[] { "1.0.0", "1.10.0" }, masked.Select(r => r.Version).OrderBy(v => v));
        // Downloads land in the target folder under the id.version.nupkg name.
        Assert.True(File.Exists(Path.Combine(dir.Combine("masked"), "Demo.Lib.1.0.0.nupkg")));
    }

    [Fact]
    public void AWrongApiKeyFailsWithTheServersRefusal()
    {
        using var dir = new TempDir();
        var local = dir.Combine("local");
        Directory.CreateDirectory(local);
        var package = MakePackage(local, "Demo.Lib", "1.0.0");
        using var feed = new StubServer("nuget_feed.py", "--dir", dir.Combine("feed"), "--key", "secret");

        // uploadCandidatePaths names the file to push directly, and the key differs from the one
        // the feed was started with.
        var result = Assert.Single(new NuGetSyncer(local, feed.Url, "wrong").Sync(true, false, uploadCandidatePaths: new[] { package }));

        Assert.Equal(NuGetSyncAction.Failed, result.Action);
        // The error text carries the feed's 403 status.
        Assert.Contains("403", result.Error);
    }

    [Fact]
    public void NuspecKeepsItsDependenciesAndPackWritesIntoTheProjectFolder()
    {
        using var dir = new TempDir();
        // This nuspec uses a different schema namespace from MakePackage and has a dependency
        // group for one framework, which the save below must keep.
        var spec = dir.Write("spec/Demo.nuspec",
            "<?xml version=\"1.0\"?><package xmlns=\"http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd\"><metadata>" +
            "<id>Demo.Pack</id><version>1.2.0</version><authors>t</authors><description>d</description>" +
            "<dependencies><group targetFramework=\"net6.0\"><dependency id=\"Other\" version=\"1.0.0\" /></group></dependencies>" +
            "</metadata></package>");
        dir.Write("spec/readme.txt", "hello");
        Assert.True(NuGetSpecifier.IsSpecifier(File.ReadAllText(spec)));

        var model = NuGetSpecifier.FromFile(spec);
        model.Metadata.Version = "1.3.0";
        // Save writes back to the file the model was read from. Reloading from disk shows that the
        // dependency group survived.
        model.Save();
        var group = Assert.Single(NuGetSpecifier.FromFile(spec).Metadata.Dependencies);
        Assert.Equal(("net6.0", "Other", "1.0.0"), (group.TargetFramework, group.Dependencies.Single().Id, group.Dependencies.Single().Version));

        var output = dir.Combine("out");
        Directory.CreateDirectory(output);
        new NuGetWrapper("/usr/bin/nuget", output).Pack(spec);
        // The package name carries 1.3.0, so Pack read the saved nuspec. The package lands in
        // output, the folder given to NuGetWrapper.
        Assert.True(File.Exists(Path.Combine(output, "Demo.Pack.1.3.0.nupkg")));
    }
}
