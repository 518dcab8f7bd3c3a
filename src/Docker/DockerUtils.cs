/*
 * Wraps the docker command-line tool. Each public method validates its inputs, builds an argument
 * string with each user value quoted through EscapeArgument, and runs docker through RunDocker,
 * which waits for exit and captures both output streams. Command methods return the
 * DockerCommandResult so callers check success themselves, while the two list methods throw on
 * failure and parse tab-separated template output into info objects. Push and pull chain several
 * docker calls and return the first failing result.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace Belveza.Development.Docker;

public static class DockerUtils
{
    /// <summary>
    /// Builds from the given context directory, or from the current directory when none is given;
    /// for app, 1.0 and no directory, the arguments are build -t "app:1.0" "." and docker runs from
    /// that same directory.
    /// </summary>
    public static DockerCommandResult BuildImage(
        string imgName,
        string tagName,
        string? workDir = null)
    {
        if (string.IsNullOrWhiteSpace(imgName))
            throw new ArgumentException("Image name must be specified.", nameof(imgName));

        if (string.IsNullOrWhiteSpace(tagName))
            throw new ArgumentException("Tag name must be specified.", nameof(tagName));

        var normalizedWorkingDir = string.IsNullOrWhiteSpace(workDir)
            ? "."
            : Path.GetFullPath(workDir);

        var arguments = $@"build -t {EscapeArgument(imgName + ":" + tagName)} {EscapeArgument(normalizedWorkingDir)}";

        return RunDocker(arguments, normalizedWorkingDir);
    }

    public static DockerCommandResult Login(
        string userName,
        string password,
        string hostName,
        int? port = null)
    {
        if (string.IsNullOrWhiteSpace(userName))
            throw new ArgumentException("User name must be specified.", nameof(userName));

        if (string.IsNullOrWhiteSpace(password))
            throw new ArgumentException("Password must be specified.", nameof(password));

        if (string.IsNullOrWhiteSpace(hostName))
            throw new ArgumentException("Host name must be specified.", nameof(hostName));

        // The password reaches docker through standard input with --password-stdin rather than
        // through the argument list; RunDocker writes it and then closes the stream.
        var registryAddress = BuildRegistryAddress(hostName, port);
        var arguments =
            $"login {EscapeArgument(registryAddress)} --username {EscapeArgument(userName)} --password-stdin";

        return RunDocker(arguments, standardInput: password);
    }

    public static DockerCommandResult PushImage(
        string imgName,
        string tagName,
        string userName,
        string password,
        string hostName,
        int? port = null)
    {
        if (string.IsNullOrWhiteSpace(imgName))
            throw new ArgumentException("Image name must be specified.", nameof(imgName));

        if (string.IsNullOrWhiteSpace(tagName))
            throw new ArgumentException("Tag name must be specified.", nameof(tagName));

        // Login validates the user name, password and host, so missing credentials throw here
        // before anything is tagged or pushed.
        var loginResult = Login(userName, password, hostName, port);
        if (!loginResult.Success)
            return loginResult;

        var registryAddress = BuildRegistryAddress(hostName, port);
        var sourceReference = imgName + ":" + tagName;
        // For host h, port 5000, image app and tag 1.0, the local app:1.0 is tagged as
        // h:5000/app:1.0, which is the reference that gets pushed.
        var targetReference = $"{registryAddress}/{imgName}:{tagName}";

        var tagResult = RunDocker(
            "tag " +
            $"{EscapeArgument(sourceReference)} {EscapeArgument(targetReference)}");

        if (!tagResult.Success)
            return tagResult;

        return RunDocker($"push {EscapeArgument(targetReference)}");
    }

    public static DockerCommandResult PullImage(
        string imgName,
        string tagName,
        string hostName,
        int? port = null,
        string? userName = null,
        string? password = null)
    {
        if (string.IsNullOrWhiteSpace(imgName))
            throw new ArgumentException("Image name must be specified.", nameof(imgName));

        if (string.IsNullOrWhiteSpace(tagName))
            throw new ArgumentException("Tag name must be specified.", nameof(tagName));

        if (string.IsNullOrWhiteSpace(hostName))
            throw new ArgumentException("Host name must be specified.", nameof(hostName));

        // Login runs when either credential is given, and if only one is given, Login throws for
        // the missing one. With neither, no login is attempted.
        if (!string.IsNullOrWhiteSpace(userName) || !string.IsNullOrWhiteSpace(password))
        {
            var loginResult = Login(userName!, password!, hostName, port);
            if (!loginResult.Success)
                return loginResult;
        }

        var registryAddress = BuildRegistryAddress(hostName, port);
        var sourceReference = $"{registryAddress}/{imgName}:{tagName}";
        var pullResult = RunDocker($"pull {EscapeArgument(sourceReference)}");
        if (!pullResult.Success)
            return pullResult;

        var localReference = imgName + ":" + tagName;
        // After a successful pull, the registry-qualified image is also tagged as plain
        // imgName:tagName, so it can be referred to without the registry prefix.
        return RunDocker(
            "tag " +
            $"{EscapeArgument(sourceReference)} {EscapeArgument(localReference)}");
    }

    public static List<DockerContainerInfo> ListContainers(bool includeStopped = true)
    {
        // The -a flag includes stopped containers and --no-trunc keeps full IDs and commands; the
        // Go template emits nine tab-separated fields per line, in the order read below.
        var arguments =
            "ps " +
            (includeStopped ? "-a " : "") +
            "--no-trunc " +
            "--format " +
            EscapeArgument("{{.ID}}\t{{.Names}}\t{{.Image}}\t{{.Command}}\t{{.CreatedAt}}\t{{.Status}}\t{{.State}}\t{{.Ports}}\t{{.Size}}");

        var result = RunDocker(arguments);
        // Unlike the command methods, listing throws on an unsuccessful result and includes
        // docker's standard error in the message.
        if (!result.Success)
        {
            throw new InvalidOperationException(
                $"docker ps failed with exit code {result.ExitCode}: {result.StandardError}".Trim());
        }

        var items = new List<DockerContainerInfo>();
        // Splitting on both \r and \n with empty entries removed handles either line ending.
        var lines = (result.StandardOutput ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in lines)
        {
            var parts = line.Split('\t');
            // Lines with fewer than nine fields are skipped rather than failing the whole listing.
            if (parts.Length < 9)
                continue;

            items.Add(new DockerContainerInfo
            {
                Id = parts[0],
                Names = parts[1],
                Image = parts[2],
                Command = parts[3],
                CreatedAt = parts[4],
                Status = parts[5],
                State = parts[6],
                Ports = parts[7],
                Size = parts[8]
            });
        }

        return items;
    }

    public static List<DockerImageInfo> ListImages()
    {
        var arguments =
            "images --no-trunc --format " +
            EscapeArgument("{{.ID}}\t{{.Repository}}\t{{.Tag}}\t{{.CreatedAt}}\t{{.Size}}");

        var result = RunDocker(arguments);
        if (!result.Success)
        {
            throw new InvalidOperationException(
                $"docker images failed with exit code {result.ExitCode}: {result.StandardError}".Trim());
        }

        var items = new List<DockerImageInfo>();
        var lines = (result.StandardOutput ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in lines)
        {
            var parts = line.Split('\t');
            // Same rule as for containers, but with five fields per line.
            if (parts.Length < 5)
                continue;

            items.Add(new DockerImageInfo
            {
                Id = parts[0],
                Repository = parts[1],
                Tag = parts[2],
                CreatedAt = parts[3],
                Size = parts[4]
            });
        }

        return items;
    }

    public static DockerCommandResult RemoveImage(
        string imgName,
        string? tagName = null,
        bool force = false)
    {
        if (string.IsNullOrWhiteSpace(imgName))
            throw new ArgumentException("Image name must be specified.", nameof(imgName));

        // Without a tag the reference is the bare image name; --force is added only when force is
        // true.
        var reference = string.IsNullOrWhiteSpace(tagName)
            ? imgName
            : imgName + ":" + tagName;

        var arguments = "rmi " + (force ? "--force " : "") + EscapeArgument(reference);
        return RunDocker(arguments);
    }

    public static DockerCommandResult RemoveContainer(
        string containerNameOrId,
        bool force = false)
    {
        if (string.IsNullOrWhiteSpace(containerNameOrId))
            throw new ArgumentException("Container name or id must be specified.", nameof(containerNameOrId));

        var arguments = "rm " + (force ? "--force " : "") + EscapeArgument(containerNameOrId);
        return RunDocker(arguments);
    }

    public static DockerCommandResult StartContainer(string containerNameOrId)
    {
        if (string.IsNullOrWhiteSpace(containerNameOrId))
            throw new ArgumentException("Container name or id must be specified.", nameof(containerNameOrId));

        return RunDocker($"start {EscapeArgument(containerNameOrId)}");
    }

    public static DockerCommandResult StopContainer(string containerNameOrId)
    {
        if (string.IsNullOrWhiteSpace(containerNameOrId))
            throw new ArgumentException("Container name or id must be specified.", nameof(containerNameOrId));

        return RunDocker($"stop {EscapeArgument(containerNameOrId)}");
    }

    private static string BuildRegistryAddress(string hostName, int? port)
    {
        // Host h with port 5000 gives h:5000; with no port, the host is used unchanged.
        return port.HasValue
            ? $"{hostName}:{port.Value}"
            : hostName;
    }

    private static DockerCommandResult RunDocker(
        string arguments,
        string? workingDir = null,
        string? standardInput = null)
    {
        // UseShellExecute must be false for stream redirection, and standard input is redirected
        // only when there is text to send.
        var psi = new ProcessStartInfo
        {
            FileName = "docker",
            Arguments = arguments,
            WorkingDirectory = string.IsNullOrWhiteSpace(workingDir)
                ? Environment.CurrentDirectory
                : workingDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = standardInput != null,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try
        {
            using var process = Process.Start(psi)!;

            // Both output streams are read asynchronously before waiting, so a child that fills
            // one pipe buffer cannot stall while this side waits for exit.
            var standardOutputTask = process.StandardOutput.ReadToEndAsync();
            var standardErrorTask = process.StandardError.ReadToEndAsync();

            if (standardInput != null)
            {
                process.StandardInput.Write(standardInput);
                // Closing standard input signals the end of input, which --password-stdin waits
                // for.
                process.StandardInput.Close();
            }

            process.WaitForExit();
            // Waiting on both reader tasks ensures the captured output is complete before Result
            // is read.
            Task.WaitAll(standardOutputTask, standardErrorTask);

            return new DockerCommandResult(
                process.ExitCode,
                standardOutputTask.Result,
                standardErrorTask.Result);
        }
        catch (Win32Exception ex)
        {
            throw new InvalidOperationException(
                "docker executable was not found. Please install Docker and ensure it is available on PATH.",
                ex);
        }
    }

    /// <summary>
    /// Quotes one argument using the Windows command-line rules. One backslash before a quote
    /// becomes three backslashes and the quote. A trailing backslash, as in C:\dir\, is doubled
    /// before the closing quote. An empty value gives just two quote characters.
    /// </summary>
    private static string EscapeArgument(string value)
    {
        var sb = new StringBuilder("\"");
        var backslashes = 0;

        foreach (var c in value)
        {
            if (c == '\\')
            {
                // Backslashes are held back until the next character shows whether they need
                // doubling.
                backslashes++;
                continue;
            }

            // Before a quote, the pending run is doubled plus one to escape the quote itself;
            // before any other character, it is written unchanged.
            sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            sb.Append(c);
        }

        // A run at the end is doubled so that the closing quote is not escaped.
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }
}
