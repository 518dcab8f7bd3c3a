/*
 * Defines a class with only an empty parameterless constructor and no state or members.
 */
using System.Net.Http;
using System.Net.Http.Headers;

using System.Text.Json;
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace Belveza.Development.Maven
{
    public class MavenCache
    {
        public MavenCache()
        {

        }
    }
}
