/*
 * Defines Maven coordinates that cannot change after construction, and a result holder that sorts
 * outcomes into lists. Equality and hashing ignore case on all three coordinates. As a result,
 * references that differ only in letter case count as one entry in sets and dictionary keys.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Belveza.Development.Maven
{
    /// <summary>
    /// A Maven artefact identified by its coordinates.
    /// </summary>
    public class MavenArtifactRef : System.IEquatable<MavenArtifactRef>
    {
        public string GroupId { get; }
        public string ArtifactId { get; }
        public string Version { get; }

        public MavenArtifactRef(string groupId, string artifactId, string version)
        {
            GroupId = groupId;
            ArtifactId = artifactId;
            Version = version;
        }

        /// <summary>
        /// The key omits the version, so every version of one artefact shares a key; for example,
        /// group org.x and artefact lib give org.x:lib.
        /// </summary>
        public string Key { get => GroupId + ":" + ArtifactId; }

        public bool Equals(MavenArtifactRef other) => other != null
            && string.Equals(GroupId, other.GroupId, System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(ArtifactId, other.ArtifactId, System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(Version, other.Version, System.StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => Equals(obj as MavenArtifactRef);
        /// <summary>
        /// Lower-casing before hashing keeps the hash in step with the case-insensitive Equals
        /// above; null parts are passed to the hash as null.
        /// </summary>
        public override int GetHashCode() => System.HashCode.Combine(GroupId?.ToLowerInvariant(), ArtifactId?.ToLowerInvariant(), Version?.ToLowerInvariant());
        public override string ToString() => GroupId + ":" + ArtifactId + ":" + Version;
    }

    /// <summary>Result of a resolve-and-download cycle.</summary>
    public class MavenDownloadResult
    {
        public List<MavenArtifactRef> Downloaded { get; } = new List<MavenArtifactRef>();
        public List<MavenArtifactRef> Failed { get; } = new List<MavenArtifactRef>();
        /// <summary>
        /// Removed holds plain strings rather than artefact references.
        /// </summary>
        public List<string> Removed { get; } = new List<string>();
    }
}
