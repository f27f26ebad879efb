using System.IO;
using System.Text;
using DordaVio.Toolset.Setups.Comparison;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Carries a setup's comparison report from the metadata application domain that renders it to the shell that
    /// compares it: the renderer written as JSON into a stream, read back as a JSON object. A value the renderer
    /// leaves unset is not written: the comparison pairs only values that one side or the other holds.
    /// </summary>
    internal static class JsonConverter
    {
        public static Stream Serialize(SetupRenderer renderer)
        {
            var stream = new MemoryStream();
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
            {
                JsonSerializer.CreateDefault(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }).Serialize(writer, renderer);
            }

            stream.Position = 0;
            return stream;
        }

        public static JObject Deserialize(Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            using (var jsonReader = new JsonTextReader(reader))
            {
                return JObject.Load(jsonReader);
            }
        }
    }
}
