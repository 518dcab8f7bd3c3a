using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Belveza.Development
{
	/// <summary>
	/// Locates the solutions (Visual Studio .sln/.slnx, Eclipse workspaces, VSCode (Gradle) workspaces, web sites) within the known entry paths (recursively).
	/// </summary>
	public class SolutionLocator
	{
		#region constants

		/// <summary>
		/// Counts only project lines of C#, VB and C++ projects; solution folders and other project
		/// types are not counted.
		/// </summary>
		private static readonly Regex ProjectLineRegex = new Regex("^Project\\(.*?\\)\\s*=\\s*\"[^\"]*\",\\s*\"([^\"]+\\.(?:csproj|vbproj|vcxproj))\"", RegexOptions.IgnoreCase);

		//a directory name that looks like a domain is considered to be a web-site root - i.e. the documents folder of an IIS site
		private static readonly Regex DomainNameRegex = new Regex(@"^[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+$", RegexOptions.Compiled);

		//files directly within a directory that indicate that the directory is a(n) (static/php/asp) web site root
		private static readonly string[] WebRootMarkers = new[] { "index.htm", "index.html", "index.php", "index.aspx", "default.htm", "default.html", "default.php", "default.aspx" };

		#endregion constants

		private readonly string[] m_entryPaths;

		public SolutionLocator(string entryPath) : this(new[] { entryPath })
		{
		}

		#region construction/destruction

		private readonly List<SolutionReference> m_references = new List<SolutionReference>();

		//directories that are not of interest (caches, build outputs) - never search in them
		private readonly HashSet<string> m_skipDirs = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase) { ".git", ".svn", ".vs", ".metadata", ".gradle", "bin", "obj", "node_modules", "packages" };

		public SolutionLocator(string[] entryPaths)
		{
			this.m_entryPaths = entryPaths ?? Array.Empty<string>();
		}

		#endregion construction/destruction

		#region properties

		/// <summary>
		/// The found solution references.
		/// </summary>
		public List<SolutionReference> References
		{
			get { return this.m_references; }
		}

		#endregion properties

		/// <summary>
		/// Collects the list of solutions available within the entry paths recursively.
		/// </summary>
		public void Refresh()
		{
			this.m_references.Clear();

			// Missing or blank entry paths are skipped silently; overlapping entry paths are
			// scanned twice and give duplicate references.
			foreach (string entryPath in this.m_entryPaths.Where(i => !string.IsNullOrWhiteSpace(i) && Directory.Exists(i)))
			{
				this.ScanDirectory(new DirectoryInfo(entryPath));
			}
		}

		private void ScanDirectory(DirectoryInfo di)
		{
			// Checked first so that an entry path itself named like "bin" is not scanned either.
			if (this.m_skipDirs.Contains(di.Name))
				return;

			try
			{
				//Visual Studio solutions (.sln/.slnx)
				foreach (FileInfo fiSolution in di.EnumerateFiles("*.*", SearchOption.TopDirectoryOnly).Where(i => i.HasExtension(new[] { ".sln", ".slnx" }, true)))
				{
					this.m_references.Add(new SolutionReference
					{
						FullName = fiSolution.FullName,
						Name = Path.GetFileNameWithoutExtension(fiSolution.Name),
						RootDirectory = fiSolution.DirectoryName,
						LastWriteTimeUtc = fiSolution.LastWriteTimeUtc,
						ProjectCount = CountProjects(fiSolution.FullName),
						Type = SolutionType.VisualStudio,
						DisplayType = SolutionType.VisualStudio.ToDisplayString()
					});
				}

				// One directory may be reported several times, for example as both a Visual Studio
				// solution and a Gradle workspace.
				this.TryAddEclipseWorkspace(di);
				this.TryAddVSCodeGradleWorkspace(di);
				this.TryAddWebPage(di);

				// Recursion continues below found solutions, so nested solutions are reported too;
				// access errors end the scan of only this branch.
				foreach (DirectoryInfo subDi in di.EnumerateDirectories())
				{
					this.ScanDirectory(subDi);
				}
			}
			catch (UnauthorizedAccessException)
			{
				//can happen for reparse points / protected directories
			}
			catch (DirectoryNotFoundException)
			{
				//directory disappeared in the meantime
			}
		}

		private void TryAddEclipseWorkspace(DirectoryInfo di)
		{
			DirectoryInfo diMetadata = di.EnumerateDirectories(".metadata", SearchOption.TopDirectoryOnly).FirstOrDefault();

			if (diMetadata == null)
				return;

			// Counts only direct sub-folders holding a ".project" file; deeper projects are not
			// counted.
			int nbProjects = di.EnumerateDirectories().Count(subDir => !this.m_skipDirs.Contains(subDir.Name) && subDir.EnumerateFiles(".project", SearchOption.TopDirectoryOnly).Any());

			this.m_references.Add(new SolutionReference
			{
				FullName = di.FullName,
				Name = di.Name,
				RootDirectory = di.FullName,
				LastWriteTimeUtc = diMetadata.LastWriteTimeUtc,
				ProjectCount = nbProjects,
				Type = SolutionType.Eclipse,
				DisplayType = SolutionType.Eclipse.ToDisplayString()
			});
		}

		private void TryAddVSCodeGradleWorkspace(DirectoryInfo di)
		{
			FileInfo fiSettings = di.EnumerateFiles("settings.gradle", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? di.EnumerateFiles("settings.gradle.kts", SearchOption.TopDirectoryOnly).FirstOrDefault();

			if (fiSettings == null)
				return;

			this.m_references.Add(new SolutionReference
			{
				FullName = di.FullName,
				Name = di.Name,
				RootDirectory = di.FullName,
				LastWriteTimeUtc = fiSettings.LastWriteTimeUtc,
				ProjectCount = this.CountGradleModules(di, 0),
				Type = SolutionType.VSCodeGradle,
				DisplayType = SolutionType.VSCodeGradle.ToDisplayString()
			});
		}

		private int CountGradleModules(DirectoryInfo di, int depth)
		{
			// Depth 0 to 2 is searched, so modules at most three folder levels below the workspace
			// are counted.
			if (depth > 2)
				return 0;

			int cnt = 0;

			foreach (DirectoryInfo subDi in di.EnumerateDirectories())
			{
				if (this.m_skipDirs.Contains(subDi.Name))
					continue;

				bool isModule = subDi.EnumerateFiles("build.gradle", SearchOption.TopDirectoryOnly).Any() || subDi.EnumerateFiles("build.gradle.kts", SearchOption.TopDirectoryOnly).Any() || subDi.EnumerateFiles(".project", SearchOption.TopDirectoryOnly).Any();
				
				// A module folder is counted once and not searched further, so nested sub-modules
				// are not added.
				if (isModule)
					cnt++;
				else
					cnt += this.CountGradleModules(subDi, depth + 1);
			}

			return cnt;
		}

		private void TryAddWebPage(DirectoryInfo di)
		{
			//a domain name like directory that directly contains an index/default page is considered to be a web-site root
			if (!DomainNameRegex.IsMatch(di.Name))
				return;

			bool hasWebRootMarker = WebRootMarkers.Any(marker => di.EnumerateFiles(marker, SearchOption.TopDirectoryOnly).Any());

			if (!hasWebRootMarker)
				return;

			this.m_references.Add(new SolutionReference
			{
				FullName = di.FullName,
				Name = di.Name,
				RootDirectory = di.FullName,
				LastWriteTimeUtc = di.LastWriteTimeUtc,
				ProjectCount = 0,
				Type = SolutionType.Web,
				DisplayType = SolutionType.Web.ToDisplayString()
			});
		}

		private static int CountProjects(string solutionFile)
		{
			try
			{
				//the slnx format is XML based - just count the occurrences of the project elements
				if (string.Equals(Path.GetExtension(solutionFile), ".slnx", StringComparison.OrdinalIgnoreCase))
					return File.ReadLines(solutionFile).Count(l => l.IndexOf("<Project", StringComparison.OrdinalIgnoreCase) >= 0);

				return File.ReadLines(solutionFile).Count(l => ProjectLineRegex.IsMatch(l));
			}
			catch
			{
				// An unreadable solution reports zero projects instead of stopping the scan.
				return 0;
			}
		}
	}
}
