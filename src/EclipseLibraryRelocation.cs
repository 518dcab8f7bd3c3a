/*
 * Pairs a file's old and new path; ToString shows the new one.
 */
namespace Belveza.Development {
    public class EclipseLibraryRelocation {
        public string OldPath { get; set; }
        public string NewPath { get; set; }

        public override string ToString() => NewPath;
    }
}
