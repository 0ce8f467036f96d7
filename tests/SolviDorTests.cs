/*
 * Tests SolviDorClient against a StandInServer on a free loopback port. xUnit builds this class
 * anew for each test and calls Dispose afterwards, so every test gets a fresh server with no
 * sessions or records. Tests that encrypt or decrypt call KeyExchange first, because the server
 * opens request packets only with keys registered by a key exchange and answers 412 otherwise.
 * Respond swaps in a one-shot listener to check how callInit turns HTTP statuses into exceptions.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using SolviDor;
using SolviDorServer;
using Xunit;

namespace Tests
{
    public class SolviDorTests : IDisposable
    {
        static readonly byte[] data = Encoding.UTF8.GetBytes("secret payload");
        /// <summary>
        /// Field initializers run before the constructor, so url is set when the server is built on
        /// it.
        /// </summary>
        readonly string url = "http://127.0.0.1:" + FreePort() + "/";
        readonly StandInServer server;
        readonly SolviDorClient client;
        readonly byte[] ssk = CryptoUtil.getRandomAesKey();

        public SolviDorTests()
        {
            server = new StandInServer(url);
            server.Start();
            client = new SolviDorClient(url);
        }

        public void Dispose() { server.Stop(); }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port, which is read and then released for the
        /// server to take.
        /// </summary>
        internal static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        /// <summary>
        /// The server builds the token from 16 random bytes as 32 hex characters, so its UTF-8 form
        /// is 32 bytes, the length of an AES-256 key.
        /// </summary>
        byte[] KeyExchange() { return Encoding.UTF8.GetBytes(client.callInit(client.getCertificate(), ssk)); }

        [Fact]
        public void CertificateIsServersRsaCertificate()
        {
            var cert = client.getCertificate();
            Assert.Equal("CN=SolviDor stand-in", cert.Subject);
            Assert.Null(new SolviDorClient().getCertificate());
        }

        [Fact]
        public void KeyExchangeGivesSessionTokenUsableAsAesKey()
        {
            Assert.Equal(32, KeyExchange().Length);
        }

        [Fact]
        public void EncryptReturnsIdAndEncryptedData()
        {
            KeyExchange();
            ResponseEncrypt response = client.encrypt(ssk, data, "g", "777", "777", "pw");
            // The server numbers records as its count plus one, so the first record on a fresh
            // server gets id 1.
            Assert.Equal(1, response.id);
            Assert.NotEqual(Convert.ToBase64String(data), response.encryptedData);
        }

        [Fact]
        public void DecryptAndDownloadGiveBackTheOriginalData()
        {
            byte[] tsk = KeyExchange();
            ResponseEncrypt encrypted = client.encrypt(ssk, data, "g", "777", "777", "pw");
            ResponseDecrypt decrypted = client.decrypt(ssk, tsk, "g", "777", encrypted.encryptedData, encrypted.id, "pw");
            Assert.Equal(url + decrypted.sid, decrypted.qrCodeData);
            Assert.NotNull(decrypted.validTo);
            Assert.Equal(data, client.getData(decrypted.sid, ssk, tsk));
            // The server answers 404 to an unknown sid, and the client is expected to return null
            // for that.
            Assert.Null(client.getData("unknown", ssk, tsk));
        }

        [Fact]
        public void DecryptWithWrongPasswordThrows()
        {
            byte[] tsk = KeyExchange();
            ResponseEncrypt encrypted = client.encrypt(ssk, data, "g", "777", "777", "pw");
            var e = Assert.Throws<SolviDorException>(() => client.decrypt(ssk, tsk, "g", "777", encrypted.encryptedData, encrypted.id, "wrong"));
            // The message is the body of the server's 403 reply.
            Assert.Equal("wrong phone number or password", e.Message);
        }

        [Fact]
        public void LicenceNumberIsRefused()
        {
            ResponseLicenseNumber licence = client.getLicenseNumber("a+b/c");
            Assert.Null(licence.key);
        }

        [Fact]
        public void SendDataStatusesBecomeExceptions()
        {
            var cert = client.getCertificate();
            // A 403 is expected to give an exception whose message is the reply body, 404 a
            // SolviDorException and 500 an InvalidCredentialException.
            Assert.Equal("unknown session token", Respond(403, "unknown session token", cert).Message);
            Assert.IsType<SolviDorException>(Respond(404, "none", cert));
            Assert.IsType<InvalidCredentialException>(Respond(500, "broken", cert));
            server.Stop();
            // With the server stopped, nothing listens on the port, and the failure surfaces as a
            // WebException.
            Assert.Throws<WebException>(() => client.callInit(cert, ssk));
        }

        // Answers one request to /data/ with a fixed status, and returns what callInit throws.
        Exception Respond(int status, string body, System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            // The listener answers only the first request it receives, whatever its path.
            // Record.Exception hands back what callInit threw instead of failing the test, and the
            // finally block stops the listener in every case.
            string other = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(other);
            listener.Start();
            listener.BeginGetContext(result =>
            {
                var context = listener.EndGetContext(result);
                context.Response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }, null);
            try { return Record.Exception(() => new SolviDorClient(other).callInit(cert, ssk)); }
            finally { listener.Stop(); }
        }

        [Fact]
        public void AesGcmRoundTripsAndBadTagGivesNull()
        {
            byte[] iv = CryptoUtil.getRandomIv();
            byte[] sealedData = Convert.FromBase64String(CryptoUtil.aesGcmEncrypt(ssk, iv, data));
            Assert.Equal(data, CryptoUtil.aesGcmDecrypt(ssk, iv, sealedData));
            // Flipping one bit of the sealed bytes is expected to make decryption return null
            // rather than throw.
            sealedData[sealedData.Length - 1] ^= 1;
            Assert.Null(CryptoUtil.aesGcmDecrypt(ssk, iv, sealedData));
        }
    }
}
