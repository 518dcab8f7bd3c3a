using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Belveza.Development.Tests;

/// <summary>A folder under the temp path that is deleted with the test.</summary>
public sealed class TempDir : IDisposable
{
    public TempDir()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bdt-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string Combine(params string[] parts) => System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());

    /// <summary>Writes a file below the folder, making its folders, and returns its full path.</summary>
    public string Write(string relativePath, string text)
    {
        var path = Combine(relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

public static class Repo
{
    /// <summary>
    /// Puts the stand-ins of stubs/ first on PATH and gives git a committer, for this process and
    /// the programs it starts.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        foreach (var name in new[] { "GIT_AUTHOR", "GIT_COMMITTER" })
        {
            Environment.SetEnvironmentVariable(name + "_NAME", "Test");
            Environment.SetEnvironmentVariable(name + "_EMAIL", "test@example.invalid");
        }
    }

    /// <summary>The repository root: the folder that holds the solution file.</summary>
    public static string Root { get; } = FindRoot();

    public static string Stubs => Path.Combine(Root, "stubs");

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belveza.Development.slnx")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Repository root not found.");
    }
}

/// <summary>
/// A stand-in server from stubs/ started on 127.0.0.1 with a free port, stopped with the test.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly Process m_process;

    public StubServer(string script, params string[] arguments)
    {
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(Repo.Stubs, script));
        info.ArgumentList.Add("--port");
        info.ArgumentList.Add("0");
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        m_process = Process.Start(info)!;
        // The server's first line names the port it listens on.
        var line = m_process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(script + " did not start.");
        Url = "http://" + line.Split(' ').Last();
    }

    public string Url { get; }

    public void Dispose()
    {
        try { m_process.Kill(true); m_process.WaitForExit(); } catch (InvalidOperationException) { }
        m_process.Dispose();
    }
}

/// <summary>
/// Tests that change what the whole process shares (current folder, environment) run one at a time.
/// </summary>
[Xunit.CollectionDefinition("Serial", DisableParallelization = true)]
public class SerialCollection
{
}
