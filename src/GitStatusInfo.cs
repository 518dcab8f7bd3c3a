/*
 * Snapshot built by GitRepository.GetStatus: branch, upstream presence, ahead and behind counts,
 * and uncommitted changes.
 */
namespace Belveza.Development
{
    public class GitStatusInfo
    {
        public bool HasUpstream { get; set; }
        public string BranchName { get; set; } = "";
        public int Ahead { get; set; }
        public int Behind { get; set; }
        public bool HasPendingChanges { get; set; }
    }
}
