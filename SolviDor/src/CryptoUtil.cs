/*
 * Encrypts and decrypts bytes with AES in GCM mode through BouncyCastle, and draws random 32-byte
 * keys and 16-byte IVs from the platform random generator. Each cipher method builds a new cipher,
 * initialises it with the key and IV, and streams the data through a CipherStream. Failures while
 * initialising or streaming are caught and come back as null. Encryption returns Base64 text but
 * decryption takes raw bytes, so callers decode the Base64 before decrypting.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Security;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System;

namespace SolviDor
{

    public class CryptoUtil
    {
        public CryptoUtil()
        {
        }

        /// <summary>
        /// Returns the plaintext, or null when the cipher can't be initialised with this key and IV
        /// or when reading through the cipher stream throws.
        /// </summary>
        public static byte[] aesGcmDecrypt(byte[] aesKey, byte[] iv, byte[] data)
        {
            KeyParameter key = new KeyParameter(aesKey);
            byte[] result = null;
            IBufferedCipher cipher = CipherUtilities.GetCipher("AES/GCM/NoPadding");

            try
            {
                ParametersWithIV parametersIV = new ParametersWithIV(key, iv);
                cipher.Init(false, parametersIV);
            }
            catch (Exception)
            {
                return result;
            }

            try
            {
                BinaryReader reader = new BinaryReader(new CipherStream(new MemoryStream(data, false), cipher, null));
                // Asks for data.Length bytes, but GCM output is shorter than its input by the
                // 16-byte tag, so ReadBytes stops at the end of the stream: 48 input bytes yield
                // 32 plaintext bytes.
                result = reader.ReadBytes(data.Length);
            }
            catch (Exception)
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Returns the ciphertext with its GCM tag appended, as Base64, or null if initialisation
        /// or writing throws.
        /// </summary>
        public static string aesGcmEncrypt(byte[] aesKey, byte[] iv, byte[] data)
        {
            KeyParameter key = new KeyParameter(aesKey);
            byte[] result = null;
            IBufferedCipher cipher = CipherUtilities.GetCipher("AES/GCM/NoPadding");
            try
            {
                ParametersWithIV parametersIV = new ParametersWithIV(key, iv);
                cipher.Init(true, parametersIV);
            }
            catch (Exception)
            {
                return null;
            }

            try
            {
                MemoryStream memoryStream = new MemoryStream();
                Stream eStream = new CipherStream(memoryStream, null, cipher);

                eStream.Write(data, 0, data.Length);
                // Disposing finalises the cipher, which writes the last bytes and the tag into
                // memoryStream; reading the array before this would miss them.
                eStream.Dispose();
                result = memoryStream.ToArray();
            }
            catch (Exception)
            {
                return null;
            }
            return Convert.ToBase64String(result);
        }

        public static byte[] getRandomAesKey()
        {
            // 32 bytes gives an AES-256 key.
            byte[] b = new byte[32];
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetBytes(b);
            }
            return b;
        }

        public static byte[] getRandomIv()
        {
            byte[] b = new byte[16];
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetBytes(b);
            }
            return b;
        }

    }

}
