/*
 * Runs one pass of the client flow against the server named on the command line, and each step
 * feeds the next. It fetches the certificate and sends a fresh random AES key through callInit,
 * then keeps that key (ssk) and the returned token's UTF-8 bytes (tsk). It encrypts the file under
 * a new GUID and decrypts it by the returned id to get a sid, then downloads by sid and compares
 * the result with the file. Last it asks for a licence number. It exits with 2 after printing
 * usage when fewer than four arguments are given, and otherwise with 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NLog;
using SolviDor;

namespace SolviDorExample
{
    // Runs the whole flow against a server: SolviDorExample.exe <server url> <file> <phone> <password>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: SolviDorExample.exe <server url> <file> <phone> <password>");
                return 2;
            }
            Logger logger = LogManager.GetCurrentClassLogger();
            byte[] data = File.ReadAllBytes(args[1]);
            var client = new SolviDorClient(args[0]);

            var cert = client.getCertificate();
            Console.WriteLine("certificate: " + cert.Subject);
            byte[] ssk = CryptoUtil.getRandomAesKey();
            // The token is used as bytes from here on, and the same tsk goes to both decrypt and
            // getData.
            byte[] tsk = Encoding.UTF8.GetBytes(client.callInit(cert, ssk));
            Console.WriteLine("session token: {0} bytes", tsk.Length);

            string guid = Guid.NewGuid().ToString();
            ResponseEncrypt encrypted = client.encrypt(ssk, data, guid, args[2], args[2], args[3]);
            Console.WriteLine("encrypted: id " + encrypted.id);

            ResponseDecrypt decrypted = client.decrypt(ssk, tsk, guid, args[2], encrypted.encryptedData, encrypted.id, args[3]);
            Console.WriteLine("sid: " + decrypted.sid);
            Console.WriteLine("QR data: " + decrypted.qrCodeData);
            Console.WriteLine("valid to: " + decrypted.validTo);

            byte[] downloaded = client.getData(decrypted.sid, ssk, tsk);
            // The null check makes a failed download print false rather than throw.
            Console.WriteLine("downloaded bytes equal the file: " + (downloaded != null && downloaded.SequenceEqual(data)));

            ResponseLicenseNumber licence = client.getLicenseNumber(guid);
            // A null response and a response without a key both print "refused".
            Console.WriteLine("licence number: " + (licence == null || licence.key == null ? "refused" : licence.key_id + " " + licence.key));
            logger.Info("flow finished");
            // Shutdown flushes and closes the NLog targets before the process ends, so the last
            // message isn't lost.
            LogManager.Shutdown();
            return 0;
        }
    }
}
