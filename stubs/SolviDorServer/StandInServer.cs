// Stand-in for the remote encryption service that SolviDorClient talks to, which can't be had.
// HTTP on this machine (HttpListener), doing the real work with the project's own CryptoUtil,
// JsonUtil and EncryptedPacket. Its licence endpoint always refuses: no key is ever issued.
// Start: mono stubs/SolviDorServer/bin/Debug/net48/SolviDorServer.exe http://127.0.0.1:8085/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SolviDor;

namespace SolviDorServer
{
    public class StandInServer
    {
        class Record { public string phoneNumber, password, encryptedData; public byte[] iv; }
        class Download { public byte[] ssk, tskData; }

        readonly HttpListener listener = new HttpListener();
        readonly AsymmetricKeyParameter privateKey;
        readonly byte[] certificate;
        readonly byte[] storeKey = CryptoUtil.getRandomAesKey();
        readonly Dictionary<string, byte[]> sessions = new Dictionary<string, byte[]>(); // tsk -> ssk
        readonly Dictionary<int, Record> records = new Dictionary<int, Record>();
        readonly Dictionary<string, Download> downloads = new Dictionary<string, Download>();
        readonly string prefix;

        public static void Main(string[] args)
        {
            new StandInServer(args.Length > 0 ? args[0] : "http://127.0.0.1:8085/").Start();
            Console.WriteLine("listening; press Ctrl+C to stop");
            Thread.Sleep(Timeout.Infinite);
        }

        public StandInServer(string prefix)
        {
            this.prefix = prefix;
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair pair = keyGenerator.GenerateKeyPair();
            privateKey = pair.Private;
            var generator = new X509V3CertificateGenerator();
            var name = new X509Name("CN=SolviDor stand-in");
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(pair.Public);
            certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", privateKey)).GetEncoded();
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    try { Handle(context); }
                    catch (Exception e) { Reply(context, 500, Encoding.UTF8.GetBytes(e.Message)); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            lock (this)
            {
                if (path == "/public_cert") Reply(context, 200, certificate);
                else if (path == "/data/") KeyExchange(context);
                else if (path == "/encrypt/send") Encrypt(context);
                else if (path == "/status_message") Decrypt(context);
                else if (path.StartsWith("/laws/licenses/")) Reply(context, 403, Encoding.UTF8.GetBytes("{\"message\":\"no licence is issued\"}"));
                else if (downloads.ContainsKey(path.Substring(1)))
                {
                    Download download = downloads[path.Substring(1)];
                    Reply(context, 200, Packet(download.ssk, download.tskData));
                }
                else Reply(context, 404, Encoding.UTF8.GetBytes("not found"));
            }
        }

        void KeyExchange(HttpListenerContext context)
        {
            var rsa = new Pkcs1Encoding(new RsaEngine());
            rsa.Init(false, privateKey);
            byte[] encryptedSsk = ReadFile(context.Request);
            byte[] ssk = rsa.ProcessBlock(encryptedSsk, 0, encryptedSsk.Length);
            // The client uses the token's UTF-8 bytes as an AES-256 key, so it is 32 ASCII characters.
            string tsk = string.Concat(CryptoUtil.getRandomIv().Select(b => b.ToString("x2")));
            sessions[tsk] = ssk;
            Reply(context, 200, Packet(ssk, Encoding.UTF8.GetBytes(tsk)));
        }

        void Encrypt(HttpListenerContext context)
        {
            byte[] ssk;
            var request = Open<RequestEncryption>(context, out ssk);
            if (request == null) return;
            var record = new Record { phoneNumber = request.phoneNumber, password = request.password, iv = CryptoUtil.getRandomIv() };
            record.encryptedData = CryptoUtil.aesGcmEncrypt(storeKey, record.iv, Convert.FromBase64String(request.data));
            int id = records.Count + 1;
            records[id] = record;
            Reply(context, 200, Packet(ssk, JsonUtil.serializeObject(new ResponseEncrypt(id, record.encryptedData))));
        }

        void Decrypt(HttpListenerContext context)
        {
            byte[] ssk;
            var request = Open<RequestDecryption>(context, out ssk);
            if (request == null) return;
            string tsk = Encoding.UTF8.GetString(Convert.FromBase64String(request.tsk ?? ""));
            Record record;
            if (!sessions.ContainsKey(tsk) || sessions[tsk] != ssk)
                Reply(context, 412, Encoding.UTF8.GetBytes("unknown session token"));
            else if (!records.TryGetValue(request.id, out record) || record.encryptedData != request.data)
                Reply(context, 404, Encoding.UTF8.GetBytes("no such encrypted data"));
            else if (record.phoneNumber != request.phoneNumber || record.password != request.password)
                Reply(context, 403, Encoding.UTF8.GetBytes("wrong phone number or password"));
            else
            {
                byte[] data = CryptoUtil.aesGcmDecrypt(storeKey, record.iv, Convert.FromBase64String(record.encryptedData));
                string sid = string.Concat(CryptoUtil.getRandomIv().Select(b => b.ToString("x2")));
                string tskData = CryptoUtil.aesGcmEncrypt(Encoding.UTF8.GetBytes(tsk), new byte[16], data);
                downloads[sid] = new Download { ssk = ssk, tskData = Convert.FromBase64String(tskData) };
                var response = new ResponseDecrypt(sid, prefix + sid) { validTo = DateTime.UtcNow.AddHours(1).ToString("o") };
                Reply(context, 200, Packet(ssk, JsonUtil.serializeObject(response)));
            }
        }

        // Opens an EncryptedPacket with the session key it was made with; answers 412 when none fits.
        T Open<T>(HttpListenerContext context, out byte[] ssk) where T : class
        {
            var packet = JsonUtil.deserializeObject<EncryptedPacket>(Encoding.UTF8.GetString(ReadFile(context.Request)));
            byte[] iv = Convert.FromBase64String(packet.iv), data = Convert.FromBase64String(packet.encryptedData);
            foreach (byte[] key in sessions.Values)
            {
                byte[] plain = CryptoUtil.aesGcmDecrypt(key, iv, data);
                if (plain != null)
                {
                    ssk = key;
                    return JsonUtil.deserializeObject<T>(Encoding.UTF8.GetString(plain));
                }
            }
            ssk = null;
            Reply(context, 412, Encoding.UTF8.GetBytes("no session key opens the packet"));
            return null;
        }

        static byte[] Packet(byte[] ssk, byte[] data)
        {
            byte[] iv = CryptoUtil.getRandomIv();
            return JsonUtil.serializeObject(new EncryptedPacket(Convert.ToBase64String(iv), CryptoUtil.aesGcmEncrypt(ssk, iv, data)));
        }

        // The bytes of the multipart file part named "data".
        static byte[] ReadFile(HttpListenerRequest request)
        {
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            Encoding latin1 = Encoding.GetEncoding(28591);
            string text = latin1.GetString(body.ToArray());
            string boundary = "--" + request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"');
            foreach (string part in text.Split(new[] { boundary }, StringSplitOptions.None))
            {
                int headerEnd = part.IndexOf("\r\n\r\n");
                if (headerEnd > 0 && part.Substring(0, headerEnd).Contains("name=\"data\""))
                {
                    string content = part.Substring(headerEnd + 4);
                    return latin1.GetBytes(content.Substring(0, content.Length - 2));
                }
            }
            throw new InvalidDataException("no file part named data");
        }

        static void Reply(HttpListenerContext context, int status, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
