/*
 * Round-trips and signs strings with the Encryption helpers and hashes a file that is held open,
 * using keys from ServerFixture.NewKey or straight from RSACryptoServiceProvider.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CryptosNS;
using Xunit;

namespace CryptosTests
{
    public class EncryptionTests
    {
        static string Decrypt(string strCipherText, string strPrivateKey)
        {
            // Runs on a pool thread with a 30-second limit, so a decryption that never returns
            // fails the test instead of hanging it; Result rethrows any failure wrapped in
            // AggregateException.
            Task<string> decryption = Task.Run(() => Encryption.RSA_DecryptString(strCipherText, strPrivateKey));
            Assert.True(decryption.Wait(30000), "RSA_DecryptString did not return");
            return decryption.Result;
        }

        [Fact]
        public void RsaEncryption_RoundTripsWithKeysOfOtherSizes_AndFailsOnTruncatedText()
        {
            foreach (int iKeySize in new[] { 1536, 2048 })   // blocks with no and with double Base64 padding
            {
                RSACryptoServiceProvider provider = new RSACryptoServiceProvider(iKeySize);
                // ToXmlString(false) exports only the public key, while true also exports the
                // private parts.
                Assert.Equal("Größe", Decrypt(Encryption.RSA_EncryptString("Größe", provider.ToXmlString(false)), provider.ToXmlString(true)));
            }

            string strPublicKey;
            string strPrivateKey = ServerFixture.NewKey(out strPublicKey);
            string strCipherText = Encryption.RSA_EncryptString("some text", strPublicKey);
            // The text is cut to 100 characters; the AggregateException from Decrypt satisfies
            // ThrowsAny.
            Assert.ThrowsAny<Exception>(() => Decrypt(strCipherText.Substring(0, 100), strPrivateKey));
        }

        [Fact]
        public void RsaSignature_DoesNotVerifyTextThatDiffersInNonAsciiCharacters()
        {
            string strPublicKey;
            string strPrivateKey = ServerFixture.NewKey(out strPublicKey);
            string strSignature = Encryption.RSA_SignString("Größe", strPrivateKey);
            Assert.True(Encryption.RSA_VerifyString(strSignature, "Größe", strPublicKey));
            // ö and ü differ only outside ASCII, so verification must fail when just those
            // characters change.
            Assert.False(Encryption.RSA_VerifyString(strSignature, "Grüße", strPublicKey));
        }

        [Fact]
        public void Md5OfFile_IsComputedWhileAnotherReaderHoldsTheFile()
        {
            string strFile = Path.GetTempFileName();
            File.WriteAllText(strFile, "abc");
            try
            {
                // File.OpenRead shares the file only for reading, so the hash must open it
                // read-only with read sharing while this handle stays open.
                using (File.OpenRead(strFile))
                    Assert.Equal(Encryption.MD5_ComputeHashcodeFromString("abc"), Encryption.MD5_ComputeHashcodeFromFile(strFile));
            }
            finally
            {
                File.Delete(strFile);
            }
        }
    }
}
