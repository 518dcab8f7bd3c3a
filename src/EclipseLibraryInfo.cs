/*
 * Holds one user library's name, jar paths, missing paths and referring projects as mutable lists,
 * with flags derived from the list counts.
 */
using System.Collections.Generic;

namespace Belveza.Development {
    public class EclipseLibraryInfo {
        public string Name { get; set; }
        public string LibName => this.Name;

        public List<string> JarFiles { get; } = new();
        /// <summary>
        /// Returns the same list instance as JarFiles, so adding through either changes both.
        /// </summary>
        public List<string> FileNames => this.JarFiles;
        public List<string> MissingFiles { get; } = new();
        public List<string> ReferencedProjects { get; } = new();
        public bool HasReferences => this.ReferencedProjects.Count > 0;
        public bool HasMissingFiles => this.MissingFiles.Count > 0;

        public override string ToString() => Name;
    }
}
