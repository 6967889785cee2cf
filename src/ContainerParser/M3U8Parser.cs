using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ZetaLongPaths;

namespace DraneRia.ContainerParser
{
    [DataContract]
    public class M3U8Parser : IContainerParser
    {
        public List<string> Parse(string path)
        {
            // Comma is a separator, so a tag's trailing title text after a comma becomes its own
            // entry unless it starts with "#".
            return ZlpIOHelper.ReadAllText(path)
                .Split(new[] { '\n', '\r', ',' })
                .Where(p => !p.StartsWith("#") && !p.Equals(string.Empty))
                .ToList();
        }
    }
}
