using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CliWrap;

namespace Belveza.Development
{
	/// <summary>
	/// Result of a streamed (i.e. run asynchronously, line by line) command.
	/// </summary>
	public sealed class StreamingCommandResult
	{
		public StreamingCommandResult(int exitCode, string standardOutput, string standardError)
		{
			this.ExitCode = exitCode;
			this.StandardOutput = standardOutput;
			this.StandardError = standardError;
		}

		/// <summary>
		/// Exit code of the process, 0 means the command was executed successfully.
		/// </summary>
		public int ExitCode { get; }

		public string StandardOutput { get; }

		public string StandardError { get; }

		public bool Success
		{
			get { return this.ExitCode == 0; }
		}
	}

	/// <summary>
	/// Runs commands (i.e. git/msbuild/...) via CliWrap supporting the notification of the
	/// process output (standard output and error) line by line while the command is executed.
	/// </summary>
	public static class StreamingCommandRunner
	{
		/// <summary>
		/// Runs the command invoked by the given executable and arguments within the provided working directory.
		/// </summary>
		/// <param name="onStandardOutput">Callback invoked (line by line) for every line the process writes to standard output - ignored if the callback is null.</param>
		/// <param name="onStandardError">Callback invoked (line by line) for every line the process writes to standard error - ignored if the callback is null.</param>
		public static async Task<StreamingCommandResult> RunAsync(string fileName, IEnumerable<string> arguments, string workingDirectory, Action<string> onStandardOutput = null, Action<string> onStandardError = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			StringBuilder output = new StringBuilder();
			StringBuilder error = new StringBuilder();

			// Validation is off so a non-zero exit code is returned in the result instead of
			// thrown; the delegates run for each line as it arrives, before the method returns.
			var result = await Cli.Wrap(fileName).WithArguments(arguments).WithWorkingDirectory(workingDirectory).WithValidation(CommandResultValidation.None).WithStandardOutputPipe(PipeTarget.ToDelegate(line => { output.AppendLine(line); onStandardOutput?.Invoke(line); })).WithStandardErrorPipe(PipeTarget.ToDelegate(line => { error.AppendLine(line); onStandardError?.Invoke(line); })).ExecuteAsync(cancellationToken);

			// Both texts keep a line break after every line, including the last.
			return new StreamingCommandResult(result.ExitCode, output.ToString(), error.ToString());
		}
	}
}
