/*
 * Holds one row of image listing output, with each field kept as raw text.
 */
namespace Belveza.Development.Docker;

public class DockerImageInfo
{
    public string Id { get; set; }
    public string Repository { get; set; }
    public string Tag { get; set; }
    public string CreatedAt { get; set; }
    public string Size { get; set; }
}
