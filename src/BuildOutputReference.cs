/*
 * Describes one located build artifact: the project it belongs to, its full path, the
 * configuration and target framework inferred from its folder, whether it is an executable, its
 * version strings and its last write time.
 */
using System;

namespace Belveza.Development
{
    public class BuildOutputReference
    {
        public string ProjectFilePath { get; set; }
        public string ProjectName { get; set; }

        public string FullName { get; set; }
        public string Configuration { get; set; }  // Debug or Release
        public string TargetFramework { get; set; } // net7.0, net8.0, etc.

        public bool IsExecutable { get; set; }
        public string FileVersion { get; set; }
        public string ProductVersion { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }

        public override string ToString() => $"{ProjectName} -> {FullName}";
    }
}
