/*
 * Parses JSON text; the untyped form turns any parse failure into a JSON null wrapper.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LitJson
{
    public static class JsonMapper
    {
        public static JsonData ToObject(string json)
        {
            try
            {
                return new JsonData(JToken.Parse(json));
            }
            catch
            {
                return new JsonData(JValue.CreateNull());
            }
        }

        /// <summary>
        /// Uses Json.NET directly; its errors are not caught here.
        /// </summary>
        public static T ToObject<T>(string json) 
            => JsonConvert.DeserializeObject<T>(json);
    }
}
