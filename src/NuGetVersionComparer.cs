using System;
using System.Collections.Generic;
using NuGet.Versioning;

namespace Belveza.Development
{
	/// <summary>
	/// Orders version strings as NuGet does ("1.10.0" after "1.9.0", a pre-release before its
	/// release); strings that are no version compare as text, after all versions.
	/// </summary>
	public class NuGetVersionComparer : IComparer<string>
	{
		public static readonly NuGetVersionComparer Instance = new NuGetVersionComparer();

		public int Compare(string x, string y)
		{
			bool xOk = NuGetVersion.TryParse(x, out NuGetVersion xv);
			bool yOk = NuGetVersion.TryParse(y, out NuGetVersion yv);
			if (xOk && yOk) return VersionComparer.Default.Compare(xv, yv);
			if (xOk != yOk) return xOk ? -1 : 1;
			return string.CompareOrdinal(x, y);
		}
	}
}
