/*
 * Data holder for an Eclipse project built with Ant: its paths, build file, Ant flags and an
 * optional auto-build setting. It displays as its Name.
 */
namespace Belveza.Development
{
    public class EclipseAntProject
    {
        public string Name { get; set; }
        public string ProjectPath { get; set; }
        public string BuildFile { get; set; }
        public bool HasAntBuildFile { get; set; }
        public bool HasAntBuilder { get; set; }
        public bool? AutoBuildEnabled { get; set; }
        public override string ToString() => Name;
    }
}
