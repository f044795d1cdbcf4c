// Stand-in for the csproj reader library: reads a project file's OutputPath from its XML.
using System.Linq;
using System.Xml.Linq;

namespace CreateMSBuildProject
{
    public class CSProj
    {
        public CSProj(string path)
        {
            OutputPath = XDocument.Load(path).Descendants().FirstOrDefault(e => e.Name.LocalName == "OutputPath")?.Value ?? string.Empty;
        }

        public string OutputPath { get; }
    }
}
