/*
 * Thin wrappers over Json.NET that turn any object into JSON text and parse JSON text back into
 * the requested type.
 */
using Newtonsoft.Json;

namespace CommonUtils.Common
{
    public static class JsonUtils
    {
        public static string ToJSON(object obj) => JsonConvert.SerializeObject(obj);

        public static T FromJSON<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
