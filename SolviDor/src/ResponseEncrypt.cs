/*
 * Holds the decrypted reply to an encryption request, filled from JSON by field name.
 */
using Newtonsoft.Json.Linq;

namespace SolviDor
{
    public class ResponseEncrypt
    {
        public string encryptedData;
        public int id;

        public ResponseEncrypt()
        {
        }

        public ResponseEncrypt(int id, string encryptedData)
        {
            this.id = id;
            this.encryptedData = encryptedData;
        }

        /// <summary>
        /// Builds the JSON by hand with the same two keys as the field names, so this text
        /// deserialises back into the same type.
        /// </summary>
        override public string ToString()
        {
            JObject jsonObject = new JObject();
            jsonObject.Add("id", id);
            jsonObject.Add("encryptedData", encryptedData);
            return jsonObject.ToString();
        }

    }
}
