using System;
using System.Collections.Generic;
using System.IO;
using NuGet.Packaging;
using NuGet.Packaging.Core;

namespace Belveza.Development
{
	/// <summary>
	/// Finds every .nupkg (every version) in one folder, reading id and version from each package.
	/// </summary>
	public class NuPackageFinder
	{
		private readonly string m_folder;

		public NuPackageFinder(string folder)
		{
			m_folder = folder;
		}

		/// <summary>Every package found by the last <see cref="Refresh"/>.</summary>
		public List<NuPackage> PackageList { get; } = new List<NuPackage>();

		/// <summary>The same packages keyed "Id|Version", for example "SDK|12.0.166".</summary>
		public Dictionary<string, NuPackage> Packages { get; } = new Dictionary<string, NuPackage>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Rescans the folder; a file that is no readable package is passed over.
		/// </summary>
		public void Refresh()
		{
			PackageList.Clear();
			Packages.Clear();
			if (!Directory.Exists(m_folder)) return;

			foreach (string file in Directory.EnumerateFiles(m_folder, "*.nupkg"))
			{
				NuPackage package;
				try
				{
					using (var reader = new PackageArchiveReader(file))
					{
						NuspecReader nuspec = reader.NuspecReader;
						package = new NuPackage
						{
							Name = nuspec.GetId(),
							Version = nuspec.GetVersion().OriginalVersion ?? nuspec.GetVersion().ToNormalizedString(),
							FullName = Path.GetFullPath(file)
						};
					}
				}
				catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is PackagingException)
				{
					continue;
				}

				PackageList.Add(package);
				Packages[package.Name + "|" + package.Version] = package;
			}
		}
	}
}
