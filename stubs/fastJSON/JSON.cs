// Stand-in for the outside fastJSON library, which no package registry here serves: only the
// members that src/fastJSON/json.cs calls, handing the work on to Newtonsoft.Json.
using Newtonsoft.Json;

namespace fastJSON
{
    public sealed class JSON
    {
        public static readonly JSON Instance = new JSON();

        private JSON()
        {
        }

        public string ToJSON(object obj, JSONParameters parameters)
        {
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = parameters.SerializeNullValues ? NullValueHandling.Include : NullValueHandling.Ignore,
                StringEscapeHandling = parameters.UseEscapedUnicode ? StringEscapeHandling.EscapeNonAscii : StringEscapeHandling.Default
            };
            return JsonConvert.SerializeObject(obj, settings);
        }

        public T ToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public object ToObject(string json)
        {
            return JsonConvert.DeserializeObject(json);
        }
    }
}
