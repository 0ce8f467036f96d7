/*
 * Request body that is serialised to JSON and encrypted before upload; data carries Base64 text,
 * and the constructor stores its uid argument in the guid field.
 */
namespace SolviDor
{
    public class RequestEncryption
    {
        public string data;
        public string password;
        public string phoneNumber;
        public string guid;

        public RequestEncryption(string data, string uid, string phoneNumber, string password)
        {
            this.data = data;
            this.guid = uid;
            this.phoneNumber = phoneNumber;
            this.password = password;
        }
    }
}
