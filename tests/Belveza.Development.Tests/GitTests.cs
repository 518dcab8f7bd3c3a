/*
 * Runs GitRepository, GitRepositoryLocator and GitHubClient against real git. Bare repositories in
 * a TempDir serve as remotes, and a local HTTP server started from github_api.py answers the
 * GitHub calls. The first test moves commits between two working copies of one remote in a set
 * order, so each assertion depends on the pushes and pulls before it.
 */
using System.Diagnostics;
using Belveza.Development.GitHub;
using Xunit;

namespace Belveza.Development.Tests;

public class GitTests
{
    /// <summary>
    /// Runs git in dir and requires exit code 0. Stderr is redirected so git's messages stay out of
    /// the test output.
    /// </summary>
    internal static void Git(string dir, string arguments)
    {
        using var git = Process.Start(new ProcessStartInfo("git", arguments) { WorkingDirectory = dir, RedirectStandardError = true })!;
        git.WaitForExit();
        Assert.Equal(0, git.ExitCode);
    }

    private static string BareRepository(TempDir dir, string name)
    {
        var path = dir.Combine(name);
        Directory.CreateDirectory(path);
        // The bare remote starts on main, so Push("main") and later clones agree on the branch
        // name.
        Git(path, "init --quiet --bare --initial-branch=main");
        return path;
    }

    [Fact]
    public void WorkingCopiesCommitPushCloneMergePullAndReportTheirStatus()
    {
        using var dir = new TempDir();
        var remote = BareRepository(dir, "remote.git");
        var a = new GitRepository(dir.Combine("a"));
        a.InitRepository(remote);
        dir.Write("a/one.txt", "1");
        Assert.True(a.HasPendingChanges());
        Assert.True(a.CommitAll("first"));
        // CommitAll returns false when nothing has changed since the last commit.
        Assert.False(a.CommitAll("nothing"));
        // The remote has no commits until the first push.
        Assert.False(a.RemoteHasCommits());
        a.Push("main");
        Assert.True(a.RemoteHasCommits());

        var progress = new List<string>();
        var b = new GitRepository(dir.Combine("b"));
        // The clone's progress lines go to the callback, including git's Cloning into line.
        b.CloneRepository(remote, progressCallback: progress.Add);
        Assert.Contains(progress, line => line.StartsWith("Cloning into"));
        Assert.True(b.IsRepository() && b.HasRemote("origin") && !b.HasGitIgnore());
        Assert.Equal(remote, b.GetRemoteUrl());
        dir.Write("b/.gitignore", "bin/");
        b.CommitAll("second");
        // Push without a branch relies on the upstream the clone set up.
        b.Push();

        // a gets b's .gitignore through fetch and merge, and later two.txt through Pull.
        a.FetchAndMerge();
        Assert.True(a.HasGitIgnore());
        dir.Write("b/two.txt", "2");
        b.CommitAll("third");
        b.Push();
        a.Pull();
        Assert.True(File.Exists(dir.Combine("a", "two.txt")));

        dir.Write("a/three.txt", "3");
        a.CommitAll("fourth");
        var status = a.GetStatus();
        // a pushed main earlier, so it has an upstream. The fourth commit is made but not pushed,
        // which gives Ahead 1, Behind 0 and nothing pending.
        Assert.Equal(("main", true, 1, 0, false), (status.BranchName, status.HasUpstream, status.Ahead, status.Behind, status.HasPendingChanges));
    }

    [Fact]
    public void NormalizeGitConfigDropsEmptyBranchSectionsAndFillsEmptyMergeLines()
    {
        using var dir = new TempDir();
        var repository = new GitRepository(dir.Path);
        repository.InitRepository();
        var config = dir.Combine(".git", "config");
        // Appends a branch section with an empty name and a dev section whose merge line stops at
        // refs/heads/.
        File.AppendAllText(config, "[branch \"\"]\n\tremote = origin\n[branch \"dev\"]\n\tremote = origin\n\tmerge = refs/heads/\n");

        repository.NormalizeGitConfig();

        var text = File.ReadAllText(config);
        Assert.DoesNotContain("[branch \"\"]", text);
        // The fixed section is written with Environment.NewLine line breaks, and the merge line
        // gets the section's own branch name appended.
        Assert.Contains("[branch \"dev\"]" + Environment.NewLine + "\tremote = origin" + Environment.NewLine + "\tmerge = refs/heads/dev", text);
    }

    [Fact]
    public void CloneAndFetchWithAPuttyKeyGoThroughPlink()
    {
        using var dir = new TempDir();
        var remote = BareRepository(dir, "remote.git");
        var seed = new GitRepository(dir.Combine("seed"));
        seed.InitRepository(remote);
        dir.Write("seed/a.txt", "a");
        seed.CommitAll("first");
        seed.Push("main");
        // The key file needs only the PuTTY key header for the code to treat it as a PuTTY key.
        var key = dir.Write("id.ppk", "PuTTY-User-Key-File-3: ssh-ed25519");

        var clone = new GitRepository(dir.Combine("clone"));
        // An ssh-style git@localhost: URL combined with a key makes the clone go through plink.
        clone.CloneRepository("git@localhost:" + remote, key);
        clone.ConfigurePuttyPrivateKey(key);
        dir.Write("seed/b.txt", "b");
        seed.CommitAll("second");
        seed.Push();
        clone.FetchAndMerge();

        Assert.True(File.Exists(dir.Combine("clone", "b.txt")));
        // After ConfigurePuttyPrivateKey, the repository's own config names plink.exe.
        Assert.Contains("plink.exe", File.ReadAllText(dir.Combine("clone", ".git", "config")));
        // A file without the PuTTY header is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => clone.ConfigurePuttyPrivateKey(dir.Write("id_rsa", "x")));
    }

    [Fact]
    public void LocatorFindsWorkingCopiesButNotInsideBin()
    {
        using var dir = new TempDir();
        // Creates three working copies: one at the top, one nested a level deeper, and one under a
        // folder named bin, which the locator must skip.
        foreach (var path in new[] { "one", "group/two", "bin/three" })
            Directory.CreateDirectory(dir.Combine(path, ".git"));

        var locator = new GitRepositoryLocator(dir.Path);
        locator.Refresh();

        // Names are sorted before comparing, so the locator's own order is not checked.
        Assert.Equal(new[] { "one", "two" }, locator.References.Select(r => r.Name).OrderBy(n => n));
    }

    [Fact]
    public void AFailingGitCommandThrowsWithGitsMessage()
    {
        using var dir = new TempDir();

        var error = Assert.Throws<GitCommandException>(() => new GitRepository(dir.Combine("x")).CloneRepository(dir.Combine("missing.git")));

        // git exits with 128 for a missing source repository, and the exception carries git's
        // message.
        Assert.Equal(128, error.ExitCode);
        Assert.Contains("does not exist", error.Message);
    }

    [Fact]
    public void GitHubCreatesListsAndTestsRepositories()
    {
        using var dir = new TempDir();
        using var server = new StubServer("github_api.py", "--dir", dir.Combine("hub"), "--token", "t0ken", "--user", "me");
        // The token is given with surrounding spaces and the base URL with a trailing slash, and
        // the calls below are expected to work despite both.
        var client = new GitHubClient(" t0ken ", server.Url + "/");

        Assert.Equal("me", client.GetAuthenticatedUserLogin());
        var url = client.NewRepo("tool");
        Assert.Equal(url, client.GetRepositoryUrl("me/tool"));
        var clone = new GitRepository(dir.Combine("tool"));
        // The URL NewRepo returns works as a git remote for push.
        clone.InitRepository(url);
        dir.Write("tool/readme.md", "# tool");
        clone.CommitAll("first");
        clone.Push("main");
        Assert.True(clone.RemoteHasCommits());

        Assert.StartsWith("git@localhost:", client.NewRepo("team/site", publicRepository: true, preferSshUrl: true));
        Assert.Equal(client.GetSshRepositoryUrl("team/site"), client.GetRepositoryUrl("team/site", preferSshUrl: true));
        Assert.True(client.TestRepo("team/site"));
        Assert.False(client.TestRepo("absent"));
        for (var i = 0; i < 100; i++) client.NewRepo($"r{i:000}");
        var all = client.ListRepositories();
        // The 100 extra repositories plus tool and team/site make 102, more than one 100-item page
        // of the GitHub API holds, so listing must go past the first page.
        Assert.Equal(102, all.Count);
        // team/site was created with publicRepository true, so it is not private.
        Assert.False(all.Single(r => r.FullName == "team/site").Private);
        // A wrong token makes the login call throw.
        Assert.Throws<InvalidOperationException>(() => new GitHubClient("wrong", server.Url + "/").GetAuthenticatedUserLogin());
    }
}
