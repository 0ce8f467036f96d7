/*
 * JSON envelope for an AES-GCM message: both fields hold Base64 text, the IV and the ciphertext
 * with its tag.
 */
namespace SolviDor
{
    public class EncryptedPacket
    {
        public string encryptedData;
        public string iv;

        public EncryptedPacket()
        {
        }

        public EncryptedPacket(string iv, string encryptedData)
        {
            this.iv = iv;
            this.encryptedData = encryptedData;
        }
    }
}
