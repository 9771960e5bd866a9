/*
 * Checks key handling: generated private and public keys both pass RSA_VerifyKey, and extracting
 * from either key yields the same public key. Malformed input gives false or null rather than
 * throwing.
 */
using CryptosNS;
using Xunit;

namespace CryptosTests
{
    public class KeyManagementTests
    {
        [Fact]
        public void GeneratedKeysVerify_AndThePublicKeyIsExtractedFromEitherKey()
        {
            string strPublicKey;
            string strPrivateKey = ServerFixture.NewKey(out strPublicKey);
            Assert.True(Encryption.RSA_VerifyKey(strPrivateKey));
            Assert.True(Encryption.RSA_VerifyKey(strPublicKey));
            Assert.Equal(strPublicKey, Encryption.RSA_ExtractPublicKeyFromPrivateKey(strPrivateKey));
            Assert.Equal(strPublicKey, Encryption.RSA_ExtractPublicKeyFromPrivateKey(strPublicKey));

            Assert.False(Encryption.RSA_VerifyKey("<RSAKeyValue>no key</RSAKeyValue>"));
            Assert.Null(Encryption.RSA_ExtractPublicKeyFromPrivateKey("no key"));
        }
    }
}
