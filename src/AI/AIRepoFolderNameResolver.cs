using System;

namespace Belveza.Development.AI
{
    /// <summary>
    /// Maps an AI work session's working directory to a git-repo-shaped folder name:
    /// <c>C:\Belveza.Development</c> -> <c>Belveza.Development</c>,
    /// <c>C:\Entwicklung\Some.Repo</c> -> <c>Some.Repo</c>.
    /// For a path under a repo root the nested-directory levels are joined with <c>.</c> instead of
    /// splitting into further folders: e.g. <c>C:\Entwicklung\Group\Some.Api\Client</c> ->
    /// <c>Group.Some.Api.Client</c>.
    /// Pure string derivation - deliberately no filesystem/git-remote probing, so it works the same
    /// off-machine and needs no repo to actually exist on disk.
    /// </summary>
    public static class AIRepoFolderNameResolver
    {
        public const string DefaultRepoBaseRoot = @"C:\Entwicklung";

        public static string Resolve(string projectPath, string repoBaseRoot = DefaultRepoBaseRoot)
        {
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                return string.Empty;
            }

            var normalized = NormalizeFullPath(projectPath);
            var normalizedBase = NormalizeFullPath(repoBaseRoot);

            // The extra separator check matches only whole folder names. "C:\EntwicklungX\A" is
            // not treated as under "C:\Entwicklung", and a path equal to the base falls to the
            // leaf name.
            if (normalized.Length > normalizedBase.Length &&
                normalized.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase) &&
                (normalizedBase.EndsWith("\\") || normalized[normalizedBase.Length] == '\\'))
            {
                var relative = normalized[normalizedBase.Length..].Trim('\\');
                var segments = relative.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length > 0)
                {
                    return string.Join(".", segments);
                }
            }

            return GetLeafFolderName(normalized);
        }

        private static string NormalizeFullPath(string path)
        {
            // Trailing separators are removed first, so "C:\Entwicklung\" and "C:\Entwicklung"
            // compare the same.
            var trimmed = path.Trim().TrimEnd('\\', '/');
            return trimmed.Replace('/', '\\');
        }

        private static string GetLeafFolderName(string path)
        {
            var trimmed = path.TrimEnd('\\', '/');
            var lastSeparator = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            return lastSeparator >= 0 ? trimmed[(lastSeparator + 1)..] : trimmed;
        }
    }
}
