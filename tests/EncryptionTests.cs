/*
 * Checks that EncryptionClass turns a password into base64 text beginning with a fixed four-byte
 * header and back again. It also checks that the empty password round-trips and that undecodable
 * input decrypts to an empty string.
 */
using TF6420DBSrv.Encryption;
using Xunit;

namespace TF6420DBSrv.Tests
{
    public class EncryptionTests
    {
        [Theory]
        [InlineData("s3cret-Passw0rd")]
        [InlineData("")]
        public void Password_RoundTrips(string password)
        {
            string encrypted = EncryptionClass.EncryptString(password);
            // The empty password skips the header and inequality checks; only its round trip is
            // asserted.
            if (password.Length > 0)
            {
                Assert.NotEqual(password, encrypted);
                Assert.Equal(new byte[] { 0x54, 0x44, 0x42, 0x01 }, Convert.FromBase64String(encrypted).Take(4));
            }
            Assert.Equal(password, EncryptionClass.DecryptString(encrypted));
        }

        [Fact]
        public void Decrypt_OfGarbageIsEmpty()
        {
            Assert.Equal("", EncryptionClass.DecryptString("not base64 !"));
        }
    }
}
