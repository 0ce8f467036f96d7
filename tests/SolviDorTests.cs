using System;
using System.Text;
using SolviDor;
using Xunit;

namespace Tests
{
    public class SolviDorTests
    {
        static readonly byte[] data = Encoding.UTF8.GetBytes("secret payload");
        readonly byte[] ssk = CryptoUtil.getRandomAesKey();

        [Fact]
        public void AesGcmRoundTripsAndBadTagGivesNull()
        {
            byte[] iv = CryptoUtil.getRandomIv();
            byte[] sealedData = Convert.FromBase64String(CryptoUtil.aesGcmEncrypt(ssk, iv, data));
            Assert.Equal(data, CryptoUtil.aesGcmDecrypt(ssk, iv, sealedData));
            sealedData[sealedData.Length - 1] ^= 1;
            Assert.Null(CryptoUtil.aesGcmDecrypt(ssk, iv, sealedData));
        }
    }
}
