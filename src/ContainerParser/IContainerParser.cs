/*
 * Contract for turning a downloaded container file into entry strings.
 */
using System.Collections.Generic;

namespace DraneRia.ContainerParser
{
    public interface IContainerParser
    {
        List<string> Parse(string path);
    }
}
