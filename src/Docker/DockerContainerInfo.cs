/*
 * Holds one row of container listing output as raw text fields; Running is true only when State
 * equals running, ignoring letter case.
 */
namespace Belveza.Development.Docker;

public class DockerContainerInfo
{
    public string Id { get; set; }
    public string Names { get; set; }
    public string Image { get; set; }
    public string Command { get; set; }
    public string CreatedAt { get; set; }
    public string Status { get; set; }
    public string State { get; set; }
    public string Ports { get; set; }
    public string Size { get; set; }
    public bool Running => string.Equals(State, "running", StringComparison.OrdinalIgnoreCase);
}
