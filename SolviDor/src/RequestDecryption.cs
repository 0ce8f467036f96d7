/*
 * Request body that the client serialises to JSON and encrypts with the session key; the public
 * field names become the JSON keys, so renaming a field changes what is sent.
 */
namespace SolviDor
{
    public class RequestDecryption
    {
        public string data;
        public int id;
        public string password;
        public string phoneNumber;
        public string tsk;

        public RequestDecryption()
        {
        }

        public RequestDecryption(int id, string phoneNumber, string password, string tsk, string data)
        {
            this.id = id;
            this.phoneNumber = phoneNumber;
            this.password = password;
            this.tsk = tsk;
            this.data = data;
        }
    }
}
