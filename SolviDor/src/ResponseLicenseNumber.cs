/*
 * JSON reply type whose key and key_id fields are filled by name during deserialisation.
 */
namespace SolviDor
{
    public class ResponseLicenseNumber
    {
        public string key;
        public string key_id;

        public ResponseLicenseNumber()
        {

        }
    }
}
