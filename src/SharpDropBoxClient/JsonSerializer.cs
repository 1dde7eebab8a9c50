using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharpDropBoxClient
{
    /// <summary>
    /// Turns JSON text into JsonObject, JsonArray and plain values, and objects back into text.
    /// </summary>
    public static class JsonSerializer
    {
        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Integers come back as long and other numbers as double; dates stay strings. Null or empty
        /// text gives null, and bad JSON throws.
        /// </summary>
        public static object DeserializeObject(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                var token = JToken.ReadFrom(reader);
                if (reader.Read())
                {
                    throw new JsonReaderException("Additional text after the JSON value.");
                }
                return ToValue(token);
            }
        }

        private static object ToValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var jsonObject = new JsonObject();
                    foreach (var property in ((JObject)token).Properties())
                    {
                        jsonObject[property.Name] = ToValue(property.Value);
                    }
                    return jsonObject;
                case JTokenType.Array:
                    var jsonArray = new JsonArray();
                    foreach (var item in token.Children())
                    {
                        jsonArray.Add(ToValue(item));
                    }
                    return jsonArray;
                case JTokenType.Integer:
                    return (long)token;
                case JTokenType.Float:
                    return (double)token;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
