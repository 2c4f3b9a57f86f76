/*
 * Wraps Newtonsoft.Json with one shared setting set, camel-case names and nulls omitted. Result
 * builds the flat reply for the web interface: an ok flag, the data's properties lifted to the top
 * level, then optional error and message.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace SybeMex.Launcher.Infrastructure
{
    internal static class Json
    {
        private static readonly JsonSerializerSettings Settings = new()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        public static string Stringify(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public static JToken Parse(string value)
        {
            // Blank or whitespace input gives a JSON null token instead of throwing; malformed
            // text still throws.
            if (string.IsNullOrWhiteSpace(value)) return JValue.CreateNull();
            return JToken.Parse(value);
        }

        public static T Deserialize<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value, Settings);
        }

        public static string Result(bool ok, object data = null, string error = null, string message = null)
        {
            JObject result = new()
            {
                ["ok"] = ok
            };

            // Only object properties are merged; array or scalar data adds nothing, and a data
            // property named ok replaces the flag.
            if (data is JToken tokenData)
            {
                foreach (JProperty property in tokenData.Children<JProperty>())
                {
                    result[property.Name] = property.Value;
                }
            }
            else if (data != null)
            {
                // Round-tripping through Stringify camel-cases names and drops nulls: new {
                // FilePath = "a" } gives {"ok":true,"filePath":"a"}.
                JToken dataToken = JToken.Parse(Stringify(data));
                foreach (JProperty property in dataToken.Children<JProperty>())
                {
                    result[property.Name] = property.Value;
                }
            }

            // Set after the data, so these override any same-named data fields.
            if (!string.IsNullOrWhiteSpace(error)) result["error"] = error;
            if (!string.IsNullOrWhiteSpace(message)) result["message"] = message;

            return result.ToString(Formatting.None);
        }
    }
}
