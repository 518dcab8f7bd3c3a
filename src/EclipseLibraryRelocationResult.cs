/*
 * Result container for a relocation run: workspace and library directory, plus lists of libraries,
 * relocated files and unmatched files.
 */
using System.Collections.Generic;

namespace Belveza.Development {
    public class EclipseLibraryRelocationResult {
        public string WorkspacePath { get; set; }
        public string LibraryDirectory { get; set; }

        public List<EclipseLibraryInfo> Libraries { get; } = new();
        public List<EclipseLibraryRelocation> RelocatedFiles { get; } = new();
        public List<string> UnmatchedFiles { get; } = new();
    }
}
