/*
 * Checks that Encryption round-trips values under a pass phrase, that each call gives a different
 * cipher text, and that a wrong phrase fails loudly.
 */
using System.Security.Cryptography;
using Xunit;

namespace QuaveRex.EncryptionTool.Tests
{
    public class EncryptionTests
    {
        /// <summary>
        /// The empty row shows an empty value also survives the round trip.
        /// </summary>
        [Theory]
        [InlineData("db01")]
        [InlineData("")]
        public void DecryptGivesBackWhatWasEncrypted(string value)
        {
            Assert.Equal(value, Encryption.Decrypt(Encryption.Encrypt(value, "pass phrase"), "pass phrase"));
        }

        [Fact]
        public void EachCallUsesAFreshSaltAndIv()
        {
            // The same text and phrase must not give the same cipher text twice.
            Assert.NotEqual(Encryption.Encrypt("db01", "pass phrase"), Encryption.Encrypt("db01", "pass phrase"));
        }

        [Fact]
        public void WrongPassPhraseThrows()
        {
            //  "value" encrypted once with "right phrase"; fixed, so the check of the padding never
            //  passes by chance.
            string cipherText = "TdoYjiFask+vXHy37GWW+Uy7YccjaEMRnjOAE6cP07+rG+rKqojng+hvkIiDAjqQK4GPM7p83A5vaBNuDHMOS2J6r1Cu+OPvpxmhb7vJGXJQAam78MnwxxXlJQAXzLSw";

            Assert.Equal("value", Encryption.Decrypt(cipherText, "right phrase"));
            // A wrong phrase shows up as CryptographicException, not as garbled text.
            Assert.Throws<CryptographicException>(() => Encryption.Decrypt(cipherText, "wrong phrase"));
        }
    }
}
