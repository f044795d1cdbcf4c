// Stand-in for the csproj reader library: reads a project file's OutputPath from its XML and, as MSBuild
// evaluates it, ends it with a separator (MSBuild appends "\" when the project file leaves it off).
using System.Linq;
using System.Xml.Linq;

namespace CreateMSBuildProject
{
    public class CSProj
    {
        public CSProj(string path)
        {
            var outputPath = XDocument.Load(path).Descendants().FirstOrDefault(e => e.Name.LocalName == "OutputPath")?.Value ?? string.Empty;
            OutputPath = outputPath.Length == 0 || outputPath.EndsWith("\\") || outputPath.EndsWith("/") ? outputPath : outputPath + "\\";
        }

        public string OutputPath { get; }
    }
}
