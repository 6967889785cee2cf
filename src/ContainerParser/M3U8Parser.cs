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
            // Entries are the non-empty lines that don't start with "#", so a tag's title after
            // its comma stays part of the tag.
            return ZlpIOHelper.ReadAllText(path)
                .Split(new[] { '\n', '\r' })
                .Where(p => !p.StartsWith("#") && !p.Equals(string.Empty))
                .ToList();
        }
    }
}
