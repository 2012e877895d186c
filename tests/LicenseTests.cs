/*
 * Tests the licensing code in two ways. The provider is driven through LicenseManager, with a .lic
 * file written to the test output folder. ReadKeyPart, ValidateLicense and VerifySignature are
 * also called directly, with hand-built length-prefixed data and a freshly generated RSA key.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using Licensing;
using Xunit;

namespace Program.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// Because this is a nested type, the licence file name uses the nested type's full name.
        /// </summary>
        [LicenseProvider(typeof(LicenseKeyProvider))]
        private class LicensedComponent
        {
        }

        /// <summary>
        /// Builds one part as ReadKeyPart expects it: a 4-byte length from BitConverter, then the
        /// bytes, so {1, 2, 3} becomes 7 bytes.
        /// </summary>
        private static byte[] Part(byte[] bytes)
        {
            byte[] part = new byte[4 + bytes.Length];
            BitConverter.GetBytes(bytes.Length).CopyTo(part, 0);
            bytes.CopyTo(part, 4);
            return part;
        }

        [Fact]
        public void EveryLicenseIsRefused()
        {
            string path = Path.Combine(AppContext.BaseDirectory, typeof(LicensedComponent).FullName + ".lic");
            // Removes any leftover file so the first check sees no licence; File.Delete does
            // nothing when the file is absent.
            File.Delete(path);
            Assert.False(LicenseManager.IsValid(typeof(LicensedComponent)));

            // The file holds a 128-byte zero-filled part followed by three extra bytes, and the
            // test expects it to be refused.
            File.WriteAllBytes(path, [.. Part(new byte[128]), 1, 2, 3]);
            try
            {
                Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(LicensedComponent), new LicensedComponent()));
            }
            finally
            {
                // Deleting in finally keeps the file out of later runs even when the assertion
                // fails.
                File.Delete(path);
            }
        }

        [Fact]
        public void ValidateLicenseRefusesNullAndNegativeLength()
        {
            Assert.False(LicenseKeyProvider.LicenseRecord.ValidateLicense(null));
            // The first four bytes give a length of -1, followed by only two data bytes.
            Assert.False(LicenseKeyProvider.LicenseRecord.ValidateLicense([.. BitConverter.GetBytes(-1), 1, 2]));
        }

        [Fact]
        public void ReadKeyPartReadsPartsInTurn()
        {
            byte[] data = [.. Part([1, 2, 3]), .. Part([4])];
            int offset = 0;
            Assert.Equal(new byte[] { 1, 2, 3 }, LicenseKeyProvider.LicenseRecord.ReadKeyPart(ref offset, data));
            Assert.Equal(new byte[] { 4 }, LicenseKeyProvider.LicenseRecord.ReadKeyPart(ref offset, data));
            // The offset ends at 11, the sum of the 7-byte and 4-byte...
            Assert.Equal(data.Length, offset);
        }

        [Fact]
        public void VerifySignatureChecksPayload()
        {
            using RSA rsa = RSA.Create(1024);
            RSAParameters parameters = rsa.ExportParameters(false);
            LicenseKeyProvider.PublicKeyInfo key = new LicenseKeyProvider.PublicKeyInfo(1024);
            key.Modulus = new LicenseKeyProvider.KeyPart(parameters.Modulus);
            key.Exponent = new LicenseKeyProvider.KeyPart(parameters.Exponent);
            byte[] payload = [1, 2, 3];
            byte[] signature = rsa.SignData(payload, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);

            Assert.True(LicenseKeyProvider.VerifySignature(key, payload, signature));
            // Changing one payload byte changes the SHA-1 digest, so the same signature no longer
            // verifies.
            Assert.False(LicenseKeyProvider.VerifySignature(key, [1, 2, 4], signature));
        }
    }
}
