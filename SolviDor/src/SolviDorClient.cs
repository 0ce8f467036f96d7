/*
 * Talks to a remote service over REST with a hybrid scheme: a random session key is encrypted with
 * the RSA public key of the server certificate, and later bodies are AES-GCM encrypted with that
 * key. Calls run in order: getCertificate, then callInit to send the session key and receive the
 * session token, then encrypt or decrypt, then getData with a sid from a reply. encodeByRandomIv
 * wraps outgoing JSON in an EncryptedPacket, and decryptData opens incoming ones with the same
 * key. sendData turns several HTTP statuses into exceptions, while parse and crypto failures
 * mostly return null.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Security.Cryptography;
using System.Net.Security;
using RestSharp;
using Newtonsoft.Json;
using System.Diagnostics;
using NLog;
using System.Security.Authentication;

namespace SolviDor
{
    public class SolviDorClient
    {
        private readonly static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static initialisers run in textual order, so each URL below is built from this value
        /// once, when the class is first used; changing it afterwards doesn't change them.
        /// </summary>
        static string serverUrl = "";
        /// <summary>
        /// Never filled, so every getData call uses the same IV for the inner layer.
        /// </summary>
        static byte[] emptyIv = new byte[16];
        private RestClient client;
        static string remoteCertificateUrl = serverUrl + "/public_cert";
        static string statusMessageUrl = serverUrl + "/status_message";
        static string encryptDataUrl = serverUrl + "/encrypt/send";
        static string dataUrl = serverUrl + "/data/";
        /// <summary>
        /// getLicenseNumber replaces the {guid} placeholder with a URL-safe guid.
        /// </summary>
        static string getLicenseNumberUrl = serverUrl + "/laws/licenses/{guid}";

        /// <summary>
        /// Creates a client without a base URL, proxy or timeout, unlike the other constructor.
        /// </summary>
        public SolviDorClient()
        {
            client = new RestClient();
        }

        public SolviDorClient(string server)
        {
            logger.Debug("SolviDorClient(server={0})", server);
            // Adds a process-wide handler that accepts a server certificate only when no SSL
            // policy error was reported; it applies to every HttpWebRequest in the process, and
            // each instance built here adds another handler.
            ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            // Also process-wide; it replaces any earlier setting.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            client = new RestClient(server);
            client.Proxy = WebRequest.GetSystemWebProxy();
            // In milliseconds, so requests give up after 10 seconds.
            client.Timeout = 10000;
        }

        /// <summary>
        /// Обмен сессионными ключами
        /// </summary>
        /// <param name="cert">Сертификат от сервера</param>
        /// <param name="ssk">Собственный сессионный ключ, который будет использоваться, для дальнейшего взаимодействия с сервером</param>
        /// <returns>Возвращает токен сессии, ключ, который будет использоваться для дальнейших запросов</returns>
        public string callInit(X509Certificate2 cert, byte[] ssk)
        {
            // The session key travels RSA-encrypted, and the reply is an EncryptedPacket that this
            // same ssk opens.
            byte[] encryptedSsk = encryptByX509(cert, ssk);
            byte[] response = sendData(dataUrl, encryptedSsk);
            byte[] rawTsk = decryptData(ssk, response);
            string tsk = string.Empty;
            try
            {
                // If decryption failed, rawTsk is null and GetString throws; the error is logged
                // and an empty string is returned instead of null.
                tsk = Encoding.UTF8.GetString(rawTsk);
            }
            catch (Exception e)
            {
                logger.Error("TSK error message {0}", e.Message);
            }

            return tsk;
        }
        /// <summary>
        /// Получение данных результата разшифровки,а именно ссылки для скачивания результата запроса
        /// </summary>
        /// <param name="ssk">Сессионный ключ</param>
        /// <param name="tsk">Токен сессии</param>
        /// <param name="guid">ID запроса</param>
        /// <param name="phoneNumber">Номер телефона</param>
        /// <param name="encDataBase64">Зашифрованные данные</param>
        /// <param name="id">ID типа разшифровки</param>
        /// <param name="password">Пароль</param>
        /// <returns>sid - уникальный id, по которому даный результат можно скачать, qrCodeData - QR-код</returns>
        public ResponseDecrypt decrypt(byte[] ssk, byte[] tsk, string guid, string phoneNumber, string encDataBase64, int id, string password)
        {
            // The token bytes travel as Base64 text inside the request JSON, which is then
            // encrypted as a whole with ssk.
            String tskBase64 = Convert.ToBase64String(tsk);
            RequestDecryption requestDecryption = new RequestDecryption(id, phoneNumber, password, tskBase64, encDataBase64);

            byte[] encryptedRequest = encodeByRandomIv(ssk, requestDecryption);

            String endPoint = statusMessageUrl.Replace("{guid}", guid);
            byte[] encryptedResponse = sendData(endPoint, encryptedRequest);

            byte[] r = decryptData(ssk, encryptedResponse);
            // Null here means the reply was not a readable packet or failed GCM decryption.
            if (r == null)
            {
                return null;
            }

            ResponseDecrypt responseDecrypt = null;

            try
            {
                // A JSON parse failure is logged and also ends as a null result.
                responseDecrypt = JsonUtil.deserializeObject<ResponseDecrypt>(Encoding.UTF8.GetString(r));
            }
            catch (Exception e)
            {
                logger.Error("ResponseDecrypt error message {0}", e.Message);
            }

            return responseDecrypt;
        }
        /// <summary>
        /// Шифрует данные
        /// </summary>
        /// <param name="ssk">Сессионный ключ</param>
        /// <param name="dataToEncrypt">Данные для шифрования</param>
        /// <param name="guid">ID запроса</param>
        /// <param name="phoneNumber">Номер телефона</param>
        /// <param name="uid">Телефон кассира</param>
        /// <param name="password">Пароль</param>
        /// <returns>Возвращает зашифрованные данные, ID типа разшифровки, которые будет использоваться для расшифровки сервисом.</returns>
        public ResponseEncrypt encrypt(byte[] ssk, byte[] dataToEncrypt, string guid, string uid, string phoneNumber, string password)
        {
            logger.Debug("ENCRYPT DATA:");
            logger.Debug("  GUID       : {0}", guid);
            logger.Debug("  UID        : {0}", uid);
            logger.Debug("  PHONENUMBER: {0}", phoneNumber);

            // Raw bytes become Base64 so they fit in a JSON string field.
            String dataB64 = Convert.ToBase64String(dataToEncrypt);
            RequestEncryption requestEncryption = new RequestEncryption(dataB64, uid, phoneNumber, password);

            byte[] encryptedRequest = encodeByRandomIv(ssk, requestEncryption);

            String endPoint = encryptDataUrl.Replace("{guid}", guid);
            byte[] encryptedResponse = sendData(endPoint, encryptedRequest);

            byte[] r = decryptData(ssk, encryptedResponse);

            String json = String.Empty;

            try
            {
                // r is null when the reply couldn't be decrypted; GetString then throws and the
                // method returns null.
                json = Encoding.UTF8.GetString(r);
            }
            catch (Exception e)
            {
                logger.Error("Response data error message {0}", e.Message);
                return null;
            }


            // Logs both the packet bytes and the plaintext as hex at debug level.
            logger.Debug("  encrypted  : {0}", GetByteArray(encryptedResponse));
            logger.Debug("  r          : {0}", GetByteArray(r));
            logger.Debug("  json       : {0}", json);

            ResponseEncrypt responseEncrypt = null;

            try
            {
                // A parse failure is logged and leaves the result null.
                responseEncrypt = JsonUtil.deserializeObject<ResponseEncrypt>(json);
            }
            catch (Exception e)
            {
                logger.Error("ResponseEncrypt error message {0}", e.Message);
            }

            logger.Debug("ENCRYPT DATA END");

            return responseEncrypt;
        }

        /// <summary>
        /// Formats bytes as two-digit upper-case hex inside braces, each padded by spaces: bytes 1
        /// and 171 give "{ 01  AB }". A null array throws.
        /// </summary>
        public String GetByteArray(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder("{");
            foreach (var b in bytes)
            {
                sb.Append(" " + b.ToString("X2") + " "); // как Base64 выводится мусор
            }
            sb.Append('}');
            return sb.ToString();

        }
        /// <summary>
        /// Запрос открытого ключа с сервера
        /// </summary>
        /// <returns>X509Certificate2</returns>
        public X509Certificate2 getCertificate()
        {
            IRestResponse response = null;
            Stopwatch executeTimeWatch = new Stopwatch();
            executeTimeWatch.Start();
            logger.Debug("getCertificate");
            RestRequest request = new RestRequest(remoteCertificateUrl, Method.GET);
            // RestSharp reports transport failures through ErrorException and ErrorMessage on the
            // response rather than by throwing.
            response = client.Execute(request);
            if (response.ErrorException != null && response.ErrorMessage != string.Empty)
            {
                logger.Error(response.ErrorMessage);
            }
            if (response == null)
            {
                logger.Error("response is null");
                return null;
            }
            String statusName = Enum.GetName(typeof(HttpStatusCode), response.StatusCode);
            logger.Debug("endpoint {0}", statusName);
            executeTimeWatch.Stop();

            // The body goes to X509Certificate2 unchanged; if the constructor can't parse it, the
            // error is logged and null is returned.
            byte[] responseBytes = response.RawBytes;
            if (responseBytes == null)
            {
                logger.Error("endpoint {0} return null rawbytes for {1}s", statusName, executeTimeWatch.ElapsedMilliseconds / 1000.0);
                return null;
            }

            logger.Debug("  res        : {0}", GetByteArray(responseBytes));

            X509Certificate2 cert = null;

            try
            {
                cert = new X509Certificate2(responseBytes);
            }
            catch (Exception e)
            {
                logger.Error("X509Certificate create failed: {0}, for {1}s", e.Message, executeTimeWatch.ElapsedMilliseconds / 1000.0);
            }

            logger.Debug("executed with {0}s", executeTimeWatch.ElapsedMilliseconds / 1000.0);

            return cert;
        }
        /// <summary>
        /// Запрос данных, которые были зашифрованы с сервера
        /// </summary>
        /// <param name="sid">Уникальный id, который был получен от предыдущих методов</param>
        /// <param name="ssk">Сессионный ключ</param>
        /// <param name="tsk">Токен сессии</param>
        /// <returns>Возвращает зашифрованные данные</returns>
        public byte[] getData(string sid, byte[] ssk, byte[] tsk)
        {
            Stopwatch executeTimeWatch = new Stopwatch();
            executeTimeWatch.Start();
            // sid is used as the resource path, appended to serverUrl without a separator.
            RestRequest request = new RestRequest(serverUrl + sid, Method.GET);
            IRestResponse response = client.Execute(request);
            executeTimeWatch.Stop();
            // Any status other than 200 returns null here, unlike sendData, which throws.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                logger.Error("response status code {0} for {1}s", response.StatusCode, executeTimeWatch.ElapsedMilliseconds / 1000.0);
                return null;
            }
            byte[] encryptedResponse = response.RawBytes;

            // There are two layers: the outer EncryptedPacket is opened with the session key, and
            // its content is then AES-GCM decrypted with the token as key and the fixed IV. If the
            // outer layer fails, data is null and the inner call also returns null.
            byte[] data = decryptData(ssk, encryptedResponse);

            byte[] r = CryptoUtil.aesGcmDecrypt(tsk, emptyIv, data);


            logger.Error("finished for {0}s", executeTimeWatch.ElapsedMilliseconds / 1000.0);
            return r;
        }
        /// <summary>
        /// Запрос лицензионного номера
        /// </summary>
        /// <param name="guid">GUID запроса</param>
        /// <returns></returns>
        public ResponseLicenseNumber getLicenseNumber(string guid)
        {
            logger.Debug("GetLicenseNumber");
            logger.Debug("  GUID       : {0}", guid);

            Stopwatch executeTimeWatch = new Stopwatch();
            executeTimeWatch.Start();

            // Maps the Base64 characters '+' and '/' to '-' and '_' so the guid fits in a path;
            // "a+b/c=" becomes "a-b_c=", and the padding is kept.
            String urlSafeGuid = guid.Replace('+', '-').Replace('/', '_');

            String endPoint = getLicenseNumberUrl.Replace("{guid}", urlSafeGuid);

            RestRequest request = new RestRequest(endPoint, Method.GET);

            logger.Debug("  URL        : {0}", (client.BaseUrl + endPoint));

            // No status is checked here; any body that arrives is parsed as plain, unencrypted
            // JSON.
            IRestResponse response = client.Execute(request);

            logger.Debug("  StatusCode : {0}", response.StatusCode);

            byte[] res = response.RawBytes;

            String json = String.Empty;

            try
            {
                // If RawBytes is null, GetString throws and null is returned.
                json = Encoding.UTF8.GetString(res);
            }
            catch (Exception e)
            {
                logger.Error("Response data error message {0}", e.Message);
                return null;
            }

            logger.Debug("  res        : {0}", GetByteArray(res));
            logger.Debug("  json       : {0}", json);


            ResponseLicenseNumber responseLicenseNumber = null;

            try
            {
                // A parse failure is logged together with the JSON text and leaves the result
                // null.
                responseLicenseNumber = JsonUtil.deserializeObject<ResponseLicenseNumber>(json);
            }
            catch (Exception e)
            {
                logger.Error("Convert {0} to ResponseLicenseNumber error message {1}", json, e.Message);
            }

            executeTimeWatch.Stop();
            logger.Debug("GetLicenseNumber finished for {0}s", executeTimeWatch.ElapsedMilliseconds / 1000.0);

            return responseLicenseNumber;
        }

        /// <summary>
        /// Encrypts with the RSA public key of the certificate using PKCS#1 v1.5 padding, since
        /// fOAEP is false. A CryptographicException, for example when data exceeds the key size in
        /// bytes minus 11 (245 bytes for a 2048-bit key), is written to the console and null is
        /// returned. A key that is not an RSACryptoServiceProvider makes the cast throw
        /// InvalidCastException, which is not caught here.
        /// </summary>
        static byte[] encryptByX509(X509Certificate2 certificate, byte[] data)
        {
            byte[] res = null;
            try
            {
                using (RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)certificate.PublicKey.Key)
                {
                    res = rsa.Encrypt(data, false);
                }
            }
            catch (CryptographicException e)
            {
                Console.WriteLine(e.ToString());
            }
            return res;
        }

        /// <summary>
        /// Parses the body as EncryptedPacket JSON, decodes its Base64 IV and ciphertext, and opens
        /// them with AES-GCM under ssk. Unparsable JSON or a missing field gives null, while a null
        /// encData or invalid Base64 throws instead.
        /// </summary>
        private byte[] decryptData(byte[] ssk, byte[] encData)
        {
            string encDataString = Encoding.UTF8.GetString(encData);
            EncryptedPacket encryptedPacket = null;

            try
            {
                encryptedPacket = JsonUtil.deserializeObject<EncryptedPacket>(encDataString);
            }
            catch (Exception e)
            {
                logger.Error("encryptedPacket error message {0}", e.Message);
                return null;
            }

            if (encryptedPacket == null || encryptedPacket.encryptedData == null || encryptedPacket.iv == null)
            {
                return null;
            }
            byte[] aesData = Convert.FromBase64String(encryptedPacket.encryptedData);
            byte[] iv = Convert.FromBase64String(encryptedPacket.iv);

            return CryptoUtil.aesGcmDecrypt(ssk, iv, aesData);
        }

        /// <summary>
        /// Posts data as a multipart file part named "data" and returns the raw reply body, but
        /// only for status 200.
        /// </summary>
        private byte[] sendData(String endpoint, byte[] data)
        {
            Stopwatch executeTimeWatch = new Stopwatch();
            executeTimeWatch.Start();
            logger.Debug("calling {0}", endpoint);

            RestRequest request = new RestRequest(endpoint, Method.POST);
            request.AddFileBytes("data", data, "data", "binary/octet-stream");
            IRestResponse response = client.Execute(request);
            if (response.ErrorException != null && response.ErrorMessage != string.Empty)
            {
                logger.Error(response.ErrorMessage);
            }
            if (response == null)
            {
                logger.Error("response is null");
                return null;
            }
            String statusName = Enum.GetName(typeof(HttpStatusCode), response.StatusCode);
            logger.Debug("endpoint {0}", statusName);
            executeTimeWatch.Stop();

            // 403, 426, 404 and 412 each raise SolviDorException with the response body as its
            // message, so callers receive the server's text.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                logger.Error("endpoint {0} {1} return for {2}s", response.StatusCode, response.ErrorMessage, executeTimeWatch.ElapsedMilliseconds / 1000.0);
                throw new SolviDorException(response.Content);
            }

            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                logger.Error("endpoint {0} {1} return for {2}s", response.StatusCode, response.ErrorMessage, executeTimeWatch.ElapsedMilliseconds / 1000.0);
                throw new SolviDorException(response.Content);
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                logger.Error("endpoint {0} {1} return for {2}s", response.StatusCode, response.ErrorMessage, executeTimeWatch.ElapsedMilliseconds / 1000.0);
                throw new SolviDorException(response.Content);
            }
            if (response.StatusCode == HttpStatusCode.PreconditionFailed)
            {
                logger.Error("endpoint {0} {1} return for {2}s", response.StatusCode, response.ErrorMessage, executeTimeWatch.ElapsedMilliseconds / 1000.0);
                throw new SolviDorException(response.Content);
            }
            // RestSharp reports status 0 when no HTTP response arrived, such as on a timeout or
            // failed connection; this becomes a WebException.
            if ((int)response.StatusCode == 0)
            {
                logger.Error("endpoint {0} {1} return for {2}s", response.StatusCode, response.ErrorMessage, executeTimeWatch.ElapsedMilliseconds / 1000.0);
                throw new WebException();
            }
            // Any other status apart from 200, such as 500, becomes InvalidCredentialException.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                logger.Error("endpoint {0} {1} return for {2}s", response.StatusCode, response.ErrorMessage, executeTimeWatch.ElapsedMilliseconds / 1000.0);
                throw new InvalidCredentialException();
            }
            logger.Debug("endpoint {0} {1} return for {2}s", response.StatusCode, response.ErrorMessage, executeTimeWatch.ElapsedMilliseconds / 1000.0);

            return response.RawBytes;
        }

        /// <summary>
        /// Serialises o to JSON, encrypts it with ssk under a new random 16-byte IV, and wraps the
        /// Base64 IV and ciphertext in EncryptedPacket JSON, the same shape decryptData reads. A
        /// new IV per message matters because GCM must not reuse an IV with the same key. If
        /// encryption fails, encryptedData is null in the packet that is sent.
        /// </summary>
        private byte[] encodeByRandomIv(byte[] ssk, object o)
        {
            byte[] bMessage = JsonUtil.serializeObject(o);
            byte[] iv = CryptoUtil.getRandomIv();
            string data = CryptoUtil.aesGcmEncrypt(ssk, iv, bMessage);
            return JsonUtil.serializeObject(new EncryptedPacket(Convert.ToBase64String(iv), data));
        }
    }

    /// <summary>
    /// Thrown by sendData for the HTTP statuses it maps, carrying the response body as the message.
    /// </summary>
    public class SolviDorException : Exception
    {
        public SolviDorException()
        {
        }

        public SolviDorException(string message)
            : base(message)
        {
        }

        public SolviDorException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

}
