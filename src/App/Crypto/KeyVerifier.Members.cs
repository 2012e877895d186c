using System.Security.Cryptography;

namespace App.Crypto
{
    internal partial class KeyVerifier
    {
        /// <summary>
        /// The decrypted embedded resource; empty until VerifyEmbeddedKey first fills it.
        /// </summary>
        private static byte[] decryptedResource = new byte[0];

        /// <summary>
        /// The bytes of this assembly's file; empty until VerifyEmbeddedKey first fills it.
        /// </summary>
        private static byte[] assemblyBytes = new byte[0];

        /// <summary>
        /// Creates the cipher that decrypts the embedded resources.
        /// </summary>
        internal static SymmetricAlgorithm CreateSymmetricAlgorithm()
        {
            return Aes.Create();
        }
    }
}
