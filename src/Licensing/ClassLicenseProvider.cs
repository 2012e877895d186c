/*
 * Checks a license blob against a signature, using a key cached in a shared static field. On first
 * use, ValidateLicense reads an embedded resource and decrypts it with a symmetric cipher in CBC
 * mode. It then fills the key's parts in a fixed order through ReadKeyPart, which advances a
 * shared offset. Next it splits the license bytes into a signature and a payload and passes both,
 * with the cached key, to VerifySignature.
 */
namespace Licensing
{
    using System.ComponentModel;
    using System.IO;
    using System.Management;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Security.Permissions;
    using System.Security.Principal;

    internal partial class LicenseKeyProvider : System.ComponentModel.LicenseProvider
    {
    internal partial class LicenseRecord
    {
    /// <summary>
    /// Set only by ValidateLicense; once it is non-null, the resource is never read again.
    /// </summary>
    internal static LicenseKeyProvider.PublicKeyInfo Instance;
    [MethodImpl(MethodImplOptions.NoInlining)]
                internal static bool ValidateLicense(
                        byte[] licenseData)
                {
                        // The empty catch means a missing resource or a failed decryption does not
                        // stop the check; it falls through with Instance as it stands.
                        try
                        {
                                if (LicenseRecord.Instance == null)
                                {
                                        System.IO.BinaryReader reader = new System.IO.BinaryReader(typeof(LicenseKeyProvider).Assembly.GetManifestResourceStream(App.Crypto.KeyVerifier.DecryptString(1612)));
                                        reader.BaseStream.Position = 0L;
                                        // Reads the whole resource stream from position zero in
                                        // one call.
                                        byte[] encrypted = reader.ReadBytes((int)reader.BaseStream.Length);
                                        byte[] key = new byte[32];
                                        byte[] iv = new byte[16];
                                        System.Security.Cryptography.SymmetricAlgorithm algorithm = App.Crypto.KeyVerifier.CreateSymmetricAlgorithm();
                                        algorithm.Mode = System.Security.Cryptography.CipherMode.CBC;
                                        System.Security.Cryptography.ICryptoTransform decryptor = algorithm.CreateDecryptor(key, iv);
                                        System.IO.MemoryStream output = new System.IO.MemoryStream();
                                        System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(output, decryptor, System.Security.Cryptography.CryptoStreamMode.Write);
                                        cryptoStream.Write(encrypted, 0, encrypted.Length);
                                        // Processes the last block and strips its padding; without
                                        // this, ToArray would return data missing its final block.
                                        cryptoStream.FlushFinalBlock();
                                        byte[] decrypted = output.ToArray();
                                        output.Close();
                                        cryptoStream.Close();
                                        reader.Close();
                                        // The key is stored before its parts are read. An
                                        // exception during parsing leaves a non-null but partly
                                        // filled key, which later calls will not reload.
                                        LicenseRecord.Instance = new LicenseKeyProvider.PublicKeyInfo(1024);
                                        int offset = 0;
                                        LicenseRecord.Instance.Modulus = new LicenseKeyProvider.KeyPart(LicenseKeyProvider.LicenseRecord.ReadKeyPart(ref offset, decrypted));
                                        LicenseRecord.Instance.Exponent = new LicenseKeyProvider.KeyPart(LicenseKeyProvider.LicenseRecord.ReadKeyPart(ref offset, decrypted));
                                        // The remaining parts are read only if at least two bytes
                                        // are left after the modulus and exponent. A blob holding
                                        // just those two parts stops here.
                                        if (offset < decrypted.Length - 1)
                                        {
                                                LicenseRecord.Instance.PrimeP = new LicenseKeyProvider.KeyPart(LicenseKeyProvider.LicenseRecord.ReadKeyPart(ref offset, decrypted));
                                                LicenseRecord.Instance.PrimeQ = new LicenseKeyProvider.KeyPart(LicenseKeyProvider.LicenseRecord.ReadKeyPart(ref offset, decrypted));
                                                LicenseRecord.Instance.ExponentP = new LicenseKeyProvider.KeyPart(LicenseKeyProvider.LicenseRecord.ReadKeyPart(ref offset, decrypted));
                                                LicenseRecord.Instance.ExponentQ = new LicenseKeyProvider.KeyPart(LicenseKeyProvider.LicenseRecord.ReadKeyPart(ref offset, decrypted));
                                                LicenseRecord.Instance.Coefficient = new LicenseKeyProvider.KeyPart(LicenseKeyProvider.LicenseRecord.ReadKeyPart(ref offset, decrypted));
                                                LicenseRecord.Instance.PrivateExponent = new LicenseKeyProvider.KeyPart(LicenseKeyProvider.LicenseRecord.ReadKeyPart(ref offset, decrypted));
                                        }
                                }
                        } catch
                        {

                        }
                        try
                        {
                                // A null blob is rejected before any parsing.
                                if (licenseData == null)
                                {
                                        return false;
                                }
                                System.IO.MemoryStream stream = new System.IO.MemoryStream(licenseData);
                                System.IO.BinaryReader licenseReader = new System.IO.BinaryReader(stream);
                                stream.Position = 0L;
                                // The layout is a 4-byte little-endian length, then that many
                                // signature bytes. For a 100-byte blob with a length field of 64,
                                // the signature is bytes 4 to 67.
                                byte[] signature = licenseReader.ReadBytes(licenseReader.ReadInt32());
                                // The payload is whatever follows the signature: 100 - 4 - 64 = 32
                                // bytes in the example. A negative count from a short blob throws,
                                // and the catch turns that into false.
                                byte[] payload = licenseReader.ReadBytes((int)(stream.Length - 4L - signature.Length));
                                licenseReader.Close();
                                // The cached key is passed as is, so it may be null or partly
                                // filled if loading failed.
                                if (LicenseKeyProvider.VerifySignature(LicenseRecord.Instance, payload, signature))
                                {
                                        return true;
                                }
                                return false;
                        } catch
                        {
                                // Any exception while parsing or verifying yields false rather
                                // than propagating.
                                return false;
                        }
                }
                
        }
    }
}
