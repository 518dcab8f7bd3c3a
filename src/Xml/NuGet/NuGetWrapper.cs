/*
 * Runs the NuGet command-line tool as a child process and waits for it to finish.
 */
namespace Belveza.Development.Xml.NuGet;

public class NuGetWrapper
{
	private string? m_exeFileName = null;
	private string? m_projectDir = null;

	public NuGetWrapper(string? exeFileName = null, string? projectDir = null)
	{
		m_exeFileName = exeFileName;
		if (!string.IsNullOrEmpty(exeFileName))
		{
			// The file check applies only to an explicit path; the default "nuget.exe" is left for
			// process start to resolve.
			if (!File.Exists(exeFileName)) throw new FileNotFoundException("Cannot find EXE file name " + exeFileName);
		}
		m_projectDir = projectDir;
	}

	public void Pack(string? nuSpecFile = null)
	{
		string args = "pack";
		// The path is quoted so that spaces survive; a null path gives an empty quoted argument.
		args += " \"" + nuSpecFile + "\"";
		execNuget(args);
	}

	private void execNuget(string args)
	{
		System.Diagnostics.ProcessStartInfo proc = new System.Diagnostics.ProcessStartInfo();
		proc.Arguments = args;
		if (string.IsNullOrEmpty(m_exeFileName)) proc.FileName = "nuget.exe"; else proc.FileName = m_exeFileName;
		proc.UseShellExecute = false;
		if (!string.IsNullOrEmpty(m_projectDir)) proc.WorkingDirectory = m_projectDir;
		using (System.Diagnostics.Process? exe = System.Diagnostics.Process.Start(proc))
		{
			exe.WaitForExit();
			// Any non-zero exit code is raised as an exception carrying that code.
			if (exe.ExitCode != 0) throw new Exception("Unexpected nuget.exe exit code " + exe.ExitCode.ToString());
		}
	}
}
