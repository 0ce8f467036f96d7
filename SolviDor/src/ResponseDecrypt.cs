/*
 * Target type for a decrypted JSON reply; fields are filled by name, and validTo is set only by
 * deserialisation.
 */
namespace SolviDor
{
    public class ResponseDecrypt
    {
        public string qrCodeData;
        public string sid;
        public string validTo;

        public ResponseDecrypt()
        {
        }

        public ResponseDecrypt(string sid, string qrCodeData)
        {
            this.sid = sid;
            this.qrCodeData = qrCodeData;
        }
    }
}
