/*
 * Runs a provider's coding CLI non-interactively through cmd.exe and captures its output. RunAsync
 * uses a fixed command for Claude, with the prompt sent on standard input, and has AICodingTools
 * build the command for the other providers. It can wrap the command in a temporary PowerShell
 * script that first changes to the working directory, then starts the process with redirected
 * streams. Completion is a task that the Exited event completes and that either the caller's token
 * or the timeout cancels, whichever fires first. A cancelled run kills the process and throws
 * TimeoutException or OperationCanceledException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Belveza.Development.AI;

public static class AICliInvoker
{
	public static async Task<AICliInvocationResult> RunAsync(AICodingProvider analyzerProvider, string prompt, string workingDirectory, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken), bool usePowerShellScript = true)
	{
		string executable;
		string arguments;
		bool feedPromptViaStdin;
		if (analyzerProvider == AICodingProvider.Claude)
		{
			executable = "claude";
			arguments = "-p --dangerously-skip-permissions --output-format text";
			feedPromptViaStdin = true;
		}
		else
		{
			AICodingInvocationOptions options = new AICodingInvocationOptions
			{
				Provider = analyzerProvider,
				Prompt = prompt,
				WorkingDirectory = workingDirectory,
				PermissionMode = ((analyzerProvider != AICodingProvider.OpenCode) ? AICodingPermissionMode.YoloMode : AICodingPermissionMode.Automatic)
			};
			AICodingCommand command = AICodingTools.BuildNonInteractiveCommand(options);
			executable = command.Executable;
			arguments = command.Arguments;
			feedPromptViaStdin = false;
		}
		string cmd = "/c " + executable + " " + arguments;
		if (usePowerShellScript)
		{
			StringBuilder sb = new StringBuilder();
			// Single quotes are doubled so the path stays a valid PowerShell single-quoted
			// literal; a null directory becomes ''.
			sb.AppendLine("Set-Location '" + (workingDirectory ?? "").Replace("'", "''") + "'");
			sb.AppendLine(executable + " " + arguments);
			string tmpFile = Path.GetTempFileName();
			// GetTempFileName creates an empty .tmp file, which is removed so its unique name can
			// be reused with a .ps1 extension.
			if (File.Exists(tmpFile))
			{
				File.Delete(tmpFile);
			}
			tmpFile = Path.ChangeExtension(tmpFile, ".ps1");
			File.WriteAllText(tmpFile, sb.ToString(), Encoding.UTF8);
			cmd = $"/c powershell.exe -NoExit -ExecutionPolicy Bypass -File \"{tmpFile}\"";
		}
		ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe")
		{
			Arguments = cmd,
			WorkingDirectory = workingDirectory,
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			RedirectStandardInput = true,
			CreateNoWindow = true
		};
		using Process process = new Process
		{
			StartInfo = startInfo,
			EnableRaisingEvents = true
		};
		StringBuilder stdout = new StringBuilder();
		StringBuilder stderr = new StringBuilder();
		// RunContinuationsAsynchronously keeps the code after the await from running inline on the
		// thread that raises Exited or the cancellation callback.
		TaskCompletionSource<bool> exitedTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		process.OutputDataReceived += delegate(object _, DataReceivedEventArgs e)
		{
			if (e.Data != null)
			{
				stdout.AppendLine(e.Data);
			}
		};
		process.ErrorDataReceived += delegate(object _, DataReceivedEventArgs e)
		{
			if (e.Data != null)
			{
				stderr.AppendLine(e.Data);
			}
		};
		process.Exited += delegate
		{
			exitedTcs.TrySetResult(result: true);
		};
		using CancellationTokenSource timeoutCts = new CancellationTokenSource(timeout);
		using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
		using (linkedCts.Token.Register(delegate
		{
			exitedTcs.TrySetCanceled();
		}))
		{
			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			if (feedPromptViaStdin)
			{
				await process.StandardInput.WriteAsync(prompt);
			}
			// Standard input is closed even when nothing was written, so a child waiting for input
			// sees the end of the stream.
			process.StandardInput.Close();
			try
			{
				await exitedTcs.Task;
				// The parameterless WaitForExit also waits for the asynchronous output readers to
				// drain, so stdout and stderr are complete before they are read.
				process.WaitForExit();
			}
			catch (TaskCanceledException)
			{
				TryKill(process);
				// If the caller's token was cancelled as well, caller cancellation takes
				// precedence over the timeout.
				if (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
				{
					throw new TimeoutException(analyzerProvider.ToString() + " CLI invocation timed out after " + timeout.ToString() + ".");
				}
				throw new OperationCanceledException(cancellationToken);
			}
		}
		return new AICliInvocationResult(process.ExitCode == 0, stdout.ToString(), stderr.ToString(), process.ExitCode);
	}

	/// <summary>
	/// Kill throws InvalidOperationException when the process exits between the check and the call;
	/// that case is ignored.
	/// </summary>
	private static void TryKill(Process process)
	{
		try
		{
			if (!process.HasExited)
			{
				process.Kill();
			}
		}
		catch (InvalidOperationException)
		{
		}
	}
}
