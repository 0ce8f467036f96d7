/*
 * Thin wrappers over Json.NET: one turns JSON text into a given type, the other turns any object
 * into the UTF-8 bytes of its JSON, which is what the client encrypts.
 */
using System.Text;
using Newtonsoft.Json;

namespace SolviDor
{
    public class JsonUtil
    {
        public JsonUtil()
        {
        }

        public static T deserializeObject<T>(string objectData)
        {
            T result = JsonConvert.DeserializeObject<T>(objectData);

            return result;
        }

        public static byte[] serializeObject(object o)
        {
            string objectSerialized = JsonConvert.SerializeObject(o);
            return Encoding.UTF8.GetBytes(objectSerialized);
        }
    }
}
