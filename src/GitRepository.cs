/*
 * Runs the git command line from a fixed repository folder and turns the results into simple C#
 * calls. Every operation goes through RunGitCommand, which starts one git process with m_dir as
 * its working directory, captures stdout and stderr, and either throws or returns the exit code
 * and output. NormalizeGitConfig edits .git/config as text. It runs after init, clone and
 * checkout, and before tracking settings are written. Branch-taking methods pick the branch in
 * this order: the name given, the current HEAD branch, then "main". PuTTY .ppk keys are used in
 * two ways: through GIT_SSH_COMMAND for a single clone, or stored in the local config for later
 * commands.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Belveza.Development
{
    public class GitRepository
    {
        /// <summary>
        /// Name of the repository metadata folder under m_dir. Its presence as a directory is the
        /// only test IsRepository uses.
        /// </summary>
        private const string GIT_DIRECTORY = ".git";
        /// <summary>
        /// Branch used when no name is given and HEAD names no branch. InitRepository also points
        /// HEAD here in a freshly created repository.
        /// </summary>
        private const string DEFAULT_BRANCH = "main";
        private const string REMOTE_NAME = "origin";

        /// <summary>
        /// Absolute repository root. It is the working directory of every git process and the base
        /// for all .git paths, and it is fixed at construction.
        /// </summary>
        private readonly string m_dir;

        public GitRepository(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) throw new ArgumentException("Target directory must be specified.", nameof(dir));
            // GetFullPath resolves a relative path against the process current directory at this
            // moment, so later changes of the current directory do not move the repository.
            m_dir = Path.GetFullPath(dir);
        }


        /// <summary>
        /// Looks only for a .gitignore file directly in the root, not in subfolders.
        /// </summary>
        public bool HasGitIgnore()
        {
            if (!string.IsNullOrEmpty(m_dir))
            {
                string name = Path.Combine(m_dir, ".gitignore");
                if (File.Exists(name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same test as IsRepository plus an empty guard. A .git that is a file rather than a
        /// directory gives false.
        /// </summary>
        public bool HasGitDir()
        {
            if (!string.IsNullOrEmpty(m_dir))
            {
                string name = Path.Combine(m_dir, GIT_DIRECTORY);
                if (Directory.Exists(name))
                {
                    return true;
                }
            }
            return false;
        }
        public bool IsRepository()
        {
            return Directory.Exists(Path.Combine(m_dir, GIT_DIRECTORY));
        }

        /// <summary>
        /// Porcelain output has one line per changed or untracked path, and --untracked-files=all
        /// lists each untracked file, so any non-blank output means changes exist. A failing git,
        /// for example outside a repository, reports false instead of throwing.
        /// </summary>
        public bool HasPendingChanges()
        {
            GitCommandResult result = RunGitCommand("status --porcelain --untracked-files=all", throwOnError: false);
            if (result.ExitCode != 0)
                return false;

            return !string.IsNullOrWhiteSpace(result.StandardOutput);
        }

        /// <summary>
        /// Can be called again safely: git init runs only when .git is missing, and origin is
        /// updated with set-url when it already exists, because remote add would fail for an
        /// existing name. Tracking is set for main even when another branch is checked out. Only
        /// config is written; nothing is fetched.
        /// </summary>
        public void InitRepository(string repUrl = null)
        {
            Directory.CreateDirectory(m_dir);
            bool wasInitialized = false;

            if (!IsRepository())
            {
                RunGitCommand("init");
                wasInitialized = true;
            }

            NormalizeGitConfig();
            if (wasInitialized)
            {
                // Runs only for a repository created by this call, so an existing repository's
                // unborn HEAD is left alone.
                EnsureDefaultBranch(DEFAULT_BRANCH);
            }

            if (!string.IsNullOrWhiteSpace(repUrl))
            {
                if (HasRemote(REMOTE_NAME))
                {
                    RunGitCommand($"remote set-url {REMOTE_NAME} {EscapeArgument(repUrl)}");
                }
                else
                {
                    RunGitCommand($"remote add {REMOTE_NAME} {EscapeArgument(repUrl)}");
                }

                EnsureBranchTracking(DEFAULT_BRANCH, REMOTE_NAME, DEFAULT_BRANCH);
            }
        }

        /// <summary>
        /// Clones into m_dir itself because the target is ".", and throws first if m_dir already
        /// holds .git. The key only reaches this one git process through GIT_SSH_COMMAND and is not
        /// written to config; ConfigurePuttyPrivateKey stores it. progressCallback receives every
        /// line from stdout and stderr, including the --progress lines.
        /// </summary>
        public void CloneRepository(string repUrl, string privateKeyPath = null, Action<string> progressCallback = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(repUrl))
                throw new ArgumentException("Repository URL must be specified.", nameof(repUrl));

            Directory.CreateDirectory(m_dir);

            if (IsRepository())
                throw new InvalidOperationException($"Target directory '{m_dir}' is already a Git repository.");

            // A null sshCommand means GIT_SSH_COMMAND is not set, so git uses its normal SSH
            // setup.
            string sshCommand = string.IsNullOrWhiteSpace(privateKeyPath) ? null : BuildPuttySshCommand(privateKeyPath);
            RunGitCommand($"clone --progress {EscapeArgument(repUrl)} .", sshCommand: sshCommand, progressCallback: progressCallback, cancellationToken: cancellationToken);
            NormalizeGitConfig();
        }

        /// <summary>
        /// Exit code 0 from get-url means the remote exists. Any failure, including running outside
        /// a repository, gives false.
        /// </summary>
        public bool HasRemote(string remoteName)
        {
            if (string.IsNullOrWhiteSpace(remoteName))
                throw new ArgumentException("Remote name must be specified.", nameof(remoteName));

            GitCommandResult result = RunGitCommand($"remote get-url {EscapeArgument(remoteName)}", throwOnError: false);
            return result.ExitCode == 0;
        }

        /// <summary>
        /// Stores the PuTTY client and key in the local config as core.sshCommand and ssh.variant,
        /// so later fetch, pull and push use them. The client lookup runs twice, here and inside
        /// BuildPuttySshCommand. Both lookups search in the same order and pick the same file
        /// unless the disk changes in between.
        /// </summary>
        public void ConfigurePuttyPrivateKey(string privateKeyPath)
        {
            string sshCommand = BuildPuttySshCommand(privateKeyPath);
            PuttyClientInfo puttyClient = FindPuttyClient();
            RunGitCommand($"config --local core.sshCommand {EscapeArgument(sshCommand)}");
            RunGitCommand($"config --local ssh.variant {puttyClient.Variant}");
        }

        /// <summary>
        /// Requires a non-blank path to an existing file with a .ppk extension, compared
        /// case-insensitively. Both paths are quoted; for example it can return "C:\Program
        /// Files\PuTTY\plink.exe" -i "C:\keys\id.ppk".
        /// </summary>
        private static string BuildPuttySshCommand(string privateKeyPath)
        {
            if (string.IsNullOrWhiteSpace(privateKeyPath))
                throw new ArgumentException("Private key path must be specified.", nameof(privateKeyPath));

            string fullPrivateKeyPath = Path.GetFullPath(privateKeyPath);
            if (!File.Exists(fullPrivateKeyPath))
                throw new FileNotFoundException("Private key file was not found.", fullPrivateKeyPath);

            string keyExtension = Path.GetExtension(fullPrivateKeyPath);
            if (!string.Equals(keyExtension, ".ppk", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("PrivateKey must point to a PuTTY .ppk key file.", nameof(privateKeyPath));

            PuttyClientInfo puttyClient = FindPuttyClient();
            return $"{EscapeArgument(puttyClient.Path)} -i {EscapeArgument(fullPrivateKeyPath)}";
        }

        /// <summary>
        /// On an unborn HEAD there is nothing to check out, so symbolic-ref just repoints HEAD. The
        /// branch then comes into being with the first commit. When commits exist, a failed
        /// checkout, for example of a missing branch, falls back to creating the branch from HEAD.
        /// If that also fails, GitCommandException is thrown.
        /// </summary>
        public void CheckoutBranch(string branchName)
        {
            if (string.IsNullOrWhiteSpace(branchName))
                throw new ArgumentException("Branch name must be specified.", nameof(branchName));

            if (HasCommits())
            {
                // Errors are not thrown here because failure is expected when the branch does not
                // exist yet.
                GitCommandResult checkoutResult = RunGitCommand($"checkout {EscapeArgument(branchName)}", throwOnError: false);
                if (checkoutResult.ExitCode != 0)
                    RunGitCommand($"checkout -b {EscapeArgument(branchName)}");
            }
            else
            {
                RunGitCommand($"symbolic-ref HEAD {EscapeArgument("refs/heads/" + branchName)}");
            }

            NormalizeGitConfig();
        }

        /// <summary>
        /// Returns true when a commit was made and false when nothing was left to commit. The
        /// branch switch happens before staging. add --all stages new, changed and deleted files.
        /// Staged changes still show in porcelain status, so an empty status after staging means
        /// there really is nothing to commit.
        /// </summary>
        public bool CommitAll(string message, string branchName = null)
        {
            if (string.IsNullOrWhiteSpace(message))
                throw new ArgumentException("Commit message must be specified.", nameof(message));

            string targetBranch = ResolveBranchName(branchName);
            CheckoutBranch(targetBranch);

            // Lets git handle paths longer than the classic Windows limit. It is set again on
            // every commit.
            RunGitCommand("config --local core.longpaths true");
            RunGitCommand("add --all");

            if (!HasPendingChanges())
                return false;

            GitCommandResult commitResult = RunGitCommand($"commit -m {EscapeArgument(message)}", throwOnError: false);
            if (commitResult.ExitCode == 0)
                return true;

            // Git can exit non-zero for an empty commit, so that case is detected from its message
            // text and reported as false rather than thrown.
            if (IsNothingToCommit(commitResult))
                return false;

            throw new InvalidOperationException($"git commit failed with exit code {commitResult.ExitCode}: {commitResult.StandardError}".Trim());
        }

        /// <summary>
        /// ls-remote --heads prints one line per remote branch, so empty output means the remote
        /// has no branches yet. An unreachable remote also gives false. This call contacts the
        /// remote.
        /// </summary>
        public bool RemoteHasCommits(string remoteName = REMOTE_NAME)
        {
            GitCommandResult result = RunGitCommand($"ls-remote --heads {EscapeArgument(remoteName)}", throwOnError: false);
            if (result.ExitCode != 0)
                return false;

            return !string.IsNullOrWhiteSpace(result.StandardOutput);
        }

        /// <summary>
        /// Fetches the whole remote, sets tracking, then merges the remote-tracking ref into
        /// whatever branch is checked out; this method does not switch branches.
        /// --allow-unrelated-histories lets a history started locally, for example by
        /// InitRepository and CommitAll, merge with a remote root it doesn't share. Merge conflicts
        /// or other failures throw with git's stderr.
        /// </summary>
        public void FetchAndMerge(string branchName = null, string remoteName = REMOTE_NAME)
        {
            string targetBranch = ResolveBranchName(branchName);
            RunGitCommand($"fetch {EscapeArgument(remoteName)}");
            EnsureBranchTracking(targetBranch, remoteName, targetBranch);
            GitCommandResult result = RunGitCommand($"merge {EscapeArgument(remoteName + "/" + targetBranch)} --allow-unrelated-histories", throwOnError: false);
            if (result.ExitCode != 0 && !IsNothingToCommit(result))
                throw new InvalidOperationException($"git merge failed with exit code {result.ExitCode}: {result.StandardError}".Trim());
        }

        /// <summary>
        /// Without a branch name, git uses the current branch's configured upstream. With a name,
        /// the branch is checked out and tracked first, then pulled explicitly; "--" ends the
        /// options before the remote and branch arguments.
        /// </summary>
        public void Pull(string branchName = null, string remoteName = REMOTE_NAME)
        {
            if (string.IsNullOrWhiteSpace(branchName))
            {
                RunGitCommand("pull --progress");
            }
            else
            {
                string targetBranch = ResolveBranchName(branchName);
                CheckoutBranch(targetBranch);
                EnsureBranchTracking(targetBranch, remoteName, targetBranch);
                RunGitCommand($"pull --progress -- {EscapeArgument(remoteName)} {EscapeArgument(targetBranch)}");
            }
        }

        /// <summary>
        /// Same branch handling as Pull. --set-upstream also records tracking on git's side, so a
        /// later plain Push or Pull finds the upstream.
        /// </summary>
        public void Push(string branchName = null, string remoteName = REMOTE_NAME)
        {
            if (string.IsNullOrWhiteSpace(branchName))
            {
                RunGitCommand("push --progress");
            }
            else
            {
                string targetBranch = ResolveBranchName(branchName);
                CheckoutBranch(targetBranch);
                EnsureBranchTracking(targetBranch, remoteName, targetBranch);
                RunGitCommand($"push --progress --set-upstream {EscapeArgument(remoteName)} {EscapeArgument(targetBranch)}");
            }
        }

        /// <summary>
        /// Does not fetch, so ahead and behind compare against the remote-tracking ref from the
        /// last fetch. A detached HEAD gives an empty BranchName. Any failed step leaves its counts
        /// at 0.
        /// </summary>
        public GitStatusInfo GetStatus()
        {
            string branchName = GetCurrentBranchName() ?? "";

            // @{u} resolves the current branch's upstream, for example "origin/main". It fails
            // when none is configured.
            GitCommandResult upstreamResult = RunGitCommand("rev-parse --abbrev-ref --symbolic-full-name @{u}", throwOnError: false);
            string upstream = upstreamResult.ExitCode == 0 ? upstreamResult.StandardOutput?.Trim() : null;

            int ahead = 0, behind = 0;
            if (!string.IsNullOrEmpty(upstream))
            {
                // With --left-right, the output is "<left> <right>". Left counts commits only in
                // the upstream and right counts commits only in HEAD. For example, "2\t5" gives
                // behind 2 and ahead 5.
                GitCommandResult counts = RunGitCommand($"rev-list --left-right --count {EscapeArgument(upstream + "...HEAD")}", throwOnError: false);
                if (counts.ExitCode == 0)
                {
                    string[] parts = (counts.StandardOutput ?? "").Trim()
                        .Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2)
                    {
                        int.TryParse(parts[0], out behind);
                        int.TryParse(parts[1], out ahead);
                    }
                }
            }

            return new GitStatusInfo
            {
                BranchName = branchName,
                HasUpstream = !string.IsNullOrEmpty(upstream),
                Ahead = ahead,
                Behind = behind,
                HasPendingChanges = HasPendingChanges()
            };
        }

        /// <summary>
        /// Returns null when the remote is missing or git fails, and otherwise the URL without its
        /// trailing newline.
        /// </summary>
        public string GetRemoteUrl(string remoteName = "origin")
        {
            if (string.IsNullOrWhiteSpace(remoteName))
                throw new ArgumentException("Remote name must be specified.", nameof(remoteName));

            var result = RunGitCommand($"remote get-url {EscapeArgument(remoteName)}", throwOnError: false);
            if (result.ExitCode != 0)
                return null;

            return result.StandardOutput?.Trim();
        }
		
        /// <summary>
        /// Rewrites .git/config line by line. Every line of a [branch ""] section is dropped, from
        /// the header until the next header. An empty "merge = refs/heads/" inside a named branch
        /// section gets that section's branch name. Other lines are kept as they are, but the whole
        /// file is rewritten with Environment.NewLine endings as UTF-8 without a BOM. Does nothing
        /// when the config file is missing.
        /// </summary>
        public void NormalizeGitConfig()
        {
            string configPath = Path.Combine(m_dir, GIT_DIRECTORY, "config");
            if (!File.Exists(configPath))
                return;

            var lines = File.ReadAllLines(configPath);
            var sb = new System.Text.StringBuilder();
            string currentSection = null;
            string currentBranchName = null;
            bool isEmptyBranchSection = false;

            foreach (var line in lines)
            {
                string textLine = line;
                string trimmed = textLine.Trim();

                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    currentSection = trimmed;
                    // Null for sections other than branch sections, which keeps the merge rewrite
                    // below inside branch sections.
                    currentBranchName = GetBranchNameFromSection(trimmed);
                    // Matches only this exact trimmed header text, ignoring case; other spacing is
                    // not recognised.
                    isEmptyBranchSection = string.Equals(currentSection, "[branch \"\"]", StringComparison.OrdinalIgnoreCase);

                    if (isEmptyBranchSection)
                    {
                        // remove stray section line
                        continue;
                    }
                }

                // Each header line resets the flag, so skipping stops at the next section.
                if (isEmptyBranchSection)
                    continue;

                if (!string.IsNullOrEmpty(currentBranchName) && trimmed.StartsWith("merge = refs/heads/", StringComparison.OrdinalIgnoreCase))
                {
                    // Only a target that is completely empty is changed. For example, under
                    // [branch "dev"], "\tmerge = refs/heads/" becomes "\tmerge = refs/heads/dev"
                    // and keeps its leading whitespace. A line like "merge = refs/heads/x" is left
                    // as is.
                    if (string.Equals(trimmed, "merge = refs/heads/", StringComparison.OrdinalIgnoreCase))
                    {
                        // replace empty merge reference with current branch
                        string indent = textLine.Substring(0, textLine.Length - textLine.TrimStart().Length);
                        textLine = indent + "merge = refs/heads/" + currentBranchName;
                    }
                }

                sb.AppendLine(textLine);
            }

            File.WriteAllText(configPath, sb.ToString(), new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Both streams are read through events so neither pipe can fill up and stall git. The
        /// events arrive on background threads, which is why appends are locked, and
        /// progressCallback is called on those threads too. The method blocks until git exits or is
        /// killed by cancellation.
        /// </summary>
        private GitCommandResult RunGitCommand(string arguments, bool throwOnError = true, string sshCommand = null, Action<string> progressCallback = null, CancellationToken cancellationToken = default)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "git",
                Arguments = arguments,
                WorkingDirectory = m_dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            if (!string.IsNullOrWhiteSpace(sshCommand))
                psi.EnvironmentVariables["GIT_SSH_COMMAND"] = sshCommand;

            try
            {
                using var proc = Process.Start(psi);
                var stdOut = new System.Text.StringBuilder();
                var stdErr = new System.Text.StringBuilder();
                // Completed when a stream sends its null end marker. Waiting on both makes sure no
                // late lines are missed after the process exits.
                var stdOutCompleted = new TaskCompletionSource<bool>();
                var stdErrCompleted = new TaskCompletionSource<bool>();
                bool cancelled = false;

                proc.OutputDataReceived += (s, e) =>
                {
                    if (e.Data == null)
                        stdOutCompleted.TrySetResult(true);
                    else
                    {
                        lock (stdOut) { stdOut.AppendLine(e.Data); }
                        progressCallback?.Invoke(e.Data);
                    }
                };

                proc.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data == null)
                        stdErrCompleted.TrySetResult(true);
                    else
                    {
                        lock (stdErr) { stdErr.AppendLine(e.Data); }
                        progressCallback?.Invoke(e.Data);
                    }
                };

                // If the token is already cancelled, Register runs the callback at once and the
                // freshly started process is killed. Errors from Kill, such as the process exiting
                // in between, are ignored.
                using (var cancellationRegistration = cancellationToken.Register(() =>
                {
                    cancelled = true;
                    try
                    {
                        if (!proc.HasExited)
                            proc.Kill();
                    }
                    catch
                    {
                        // ignore termination errors.
                    }
                }))
                {
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();

                    proc.WaitForExit();

                    // Ensure any asynchronous output/error processing is complete before inspecting captured data.
                    Task.WaitAll(stdOutCompleted.Task, stdErrCompleted.Task);

                    // Checked before the exit code, so a killed process reports cancellation
                    // instead of a GitCommandException.
                    if (cancelled)
                        throw new OperationCanceledException("The git command was cancelled.", cancellationToken);

                    string result = stdOut.ToString();
                    string error = stdErr.ToString();

                    // Callers that pass throwOnError false inspect ExitCode themselves.
                    if (throwOnError && proc.ExitCode != 0)
                        throw new GitCommandException($"git {arguments}", proc.ExitCode, result, error);

                    return new GitCommandResult(proc.ExitCode, result, error);
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Process.Start raises Win32Exception when "git" cannot be found through PATH.
                throw new InvalidOperationException("git executable was not found. Please install Git and ensure it is available on PATH.", ex);
            }
        }

        /// <summary>
        /// Read-only result of one git run. Each captured output line ends with a newline, so
        /// callers trim before comparing.
        /// </summary>
        private class GitCommandResult
        {
            public GitCommandResult(int exitCode, string standardOutput, string standardError)
            {
                ExitCode = exitCode;
                StandardOutput = standardOutput;
                StandardError = standardError;
            }

            public int ExitCode { get; }
            public string StandardOutput { get; }
            public string StandardError { get; }
        }

        private static string EscapeArgument(string value)
        {
            // Wraps the value in double quotes and puts a backslash before each embedded quote, so
            // a"b becomes "a\"b".
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Matches these English phrases, ignoring case, anywhere in stdout or stderr.
        /// </summary>
        private static bool IsNothingToCommit(GitCommandResult result)
        {
            string output = (result.StandardOutput ?? string.Empty) + Environment.NewLine + (result.StandardError ?? string.Empty);
            return output.IndexOf("nothing to commit", StringComparison.OrdinalIgnoreCase) >= 0
                || output.IndexOf("no changes added to commit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Acts only on an unborn HEAD and repoints it without creating a ref. The comparison
        /// ignores case, so a HEAD of "Main" counts as already on main.
        /// </summary>
        private void EnsureDefaultBranch(string branchName)
        {
            if (string.IsNullOrWhiteSpace(branchName))
                throw new ArgumentException("Branch name must be specified.", nameof(branchName));

            if (HasCommits())
                return;

            string currentBranch = GetCurrentBranchName();
            if (string.Equals(currentBranch, branchName, StringComparison.OrdinalIgnoreCase))
                return;

            RunGitCommand($"symbolic-ref HEAD {EscapeArgument("refs/heads/" + branchName)}");
        }

        /// <summary>
        /// Writes branch.&lt;name&gt;.remote and branch.&lt;name&gt;.merge. For example, ("main",
        /// "origin", "main") gives origin and refs/heads/main. The config is normalized first so
        /// that stray empty branch entries are cleared before git writes. A blank branch name is
        /// ignored silently.
        /// </summary>
        private void EnsureBranchTracking(string branchName, string remoteName, string remoteBranchName)
        {
            if (string.IsNullOrWhiteSpace(branchName))
                return;

            NormalizeGitConfig();
            RunGitCommand($"config --local {EscapeArgument("branch." + branchName + ".remote")} {EscapeArgument(remoteName)}");
            RunGitCommand($"config --local {EscapeArgument("branch." + branchName + ".merge")} {EscapeArgument("refs/heads/" + remoteBranchName)}");
        }


        /// <summary>
        /// Explicit name first, then the current HEAD branch, which also works on an unborn HEAD.
        /// </summary>
        private string ResolveBranchName(string branchName)
        {
            if (!string.IsNullOrWhiteSpace(branchName))
                return branchName;

            string currentBranch = GetCurrentBranchName();
            if (!string.IsNullOrWhiteSpace(currentBranch))
                return currentBranch;

            // repository has no branch/commits yet, so use the canonical default branch.
            return DEFAULT_BRANCH;
        }

        private bool HasCommits()
        {
            // Fails on an unborn HEAD, that is, before the first commit.
            GitCommandResult result = RunGitCommand("rev-parse --verify HEAD", throwOnError: false);
            return result.ExitCode == 0;
        }

        private string GetCurrentBranchName()
        {
            // Gives a short name such as "main", even before the first commit. A detached HEAD
            // makes git fail, so the result is null.
            GitCommandResult result = RunGitCommand("symbolic-ref --short HEAD", throwOnError: false);
            if (result.ExitCode != 0)
                return null;

            return result.StandardOutput?.Trim();
        }

        /// <summary>
        /// [branch "dev"] gives "dev", [branch ""] gives an empty string, and any other header,
        /// such as [core], gives null.
        /// </summary>
        private static string GetBranchNameFromSection(string sectionLine)
        {
            if (!sectionLine.StartsWith("[branch \"", StringComparison.OrdinalIgnoreCase) ||
                !sectionLine.EndsWith("\"]", StringComparison.OrdinalIgnoreCase))
                return null;

            return sectionLine.Substring("[branch \"".Length, sectionLine.Length - "[branch \"".Length - "\"]".Length);
        }

        /// <summary>
        /// Client executable path plus the ssh.variant value git needs to pass options the way that
        /// client expects.
        /// </summary>
        private class PuttyClientInfo
        {
            public PuttyClientInfo(string path, string variant)
            {
                Path = path;
                Variant = variant;
            }

            public string Path { get; }
            public string Variant { get; }
        }

        /// <summary>
        /// Checks the fixed install locations first, in the listed order, which puts TortoisePlink
        /// before PuTTY's plink. Then it tries each PATH directory in order, with TortoisePlink
        /// before plink inside each one. Throws when nothing is found.
        /// </summary>
        private static PuttyClientInfo FindPuttyClient()
        {
            string[] commonLocations =
            {
                @"C:\Program Files\TortoiseGit\bin\TortoisePlink.exe",
                @"C:\Program Files (x86)\TortoiseGit\bin\TortoisePlink.exe",
                @"C:\Program Files\PuTTY\plink.exe",
                @"C:\Program Files (x86)\PuTTY\plink.exe",
                @"C:\Program Files\TortoiseGit\bin\plink.exe",
                @"C:\Program Files (x86)\TortoiseGit\bin\plink.exe"
            };

            string found = commonLocations.FirstOrDefault(File.Exists);
            if (!string.IsNullOrEmpty(found))
                return new PuttyClientInfo(found, GetVariant(found));

            string pathEnv = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            foreach (string dir in pathEnv.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = dir.Trim();
                if (string.IsNullOrEmpty(trimmed))
                    continue;

                string[] candidates =
                {
                    Path.Combine(trimmed, "TortoisePlink.exe"),
                    Path.Combine(trimmed, "plink.exe")
                };

                string pathClient = candidates.FirstOrDefault(File.Exists);
                if (!string.IsNullOrEmpty(pathClient))
                    return new PuttyClientInfo(pathClient, GetVariant(pathClient));
            }

            throw new InvalidOperationException("No PuTTY SSH client was found. Install PuTTY or TortoiseGit so Git can use the supplied .ppk key.");
        }

        private static string GetVariant(string puttyPath)
        {
            string fileName = Path.GetFileNameWithoutExtension(puttyPath);
            // Any other file name, including plink, maps to "plink".
            return string.Equals(fileName, "TortoisePlink", StringComparison.OrdinalIgnoreCase) ? "tortoiseplink" : "plink";
        }
    }
}
