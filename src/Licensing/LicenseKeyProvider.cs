/*
 * Checks licence files for components. GetLicense loads a .lic file placed next to the component
 * type's assembly and passes its bytes to ValidateLicense. When they are accepted, it returns a
 * LicenseRecord wrapping those bytes. Licence data is laid out as length-prefixed parts that
 * ReadKeyPart reads in turn through a shared offset, and key parts are held as KeyPart values
 * inside PublicKeyInfo. VerifySignature checks a signature against a payload using only a key's
 * modulus and exponent.
 */
namespace Licensing
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Security.Cryptography;

    internal partial class LicenseKeyProvider : System.ComponentModel.LicenseProvider
    {
    internal class KeyPart
    {
    /// <summary>
    /// Holds the array passed in rather than a copy, so later changes to that array show here.
    /// </summary>
    internal byte[] Bytes;
                internal KeyPart(byte[] bytes)
                {
                        Bytes = bytes;
                }
    }

    internal class PublicKeyInfo
    {
    internal int KeySize;
    internal KeyPart Modulus;
    internal KeyPart Exponent;
    internal KeyPart PrimeP;
    internal KeyPart PrimeQ;
    internal KeyPart ExponentP;
    internal KeyPart ExponentQ;
    internal KeyPart Coefficient;
    internal KeyPart PrivateExponent;
                internal PublicKeyInfo(int keySize)
                {
                        KeySize = keySize;
                }
    }

    internal partial class LicenseRecord : System.ComponentModel.License
    {
    /// <summary>
    /// The licence bytes exactly as read from the file; LicenseKey exposes them Base64-encoded.
    /// </summary>
    private readonly byte[] data;
                internal LicenseRecord(byte[] data)
                {
                        this.data = data;
                }

                public override string LicenseKey
                {
                        get { return Convert.ToBase64String(data); }
                }

                public override void Dispose()
                {
                }

                // Reads one part laid out as a 4-byte little-endian length, then that many bytes,
                // and moves offset past it.
                internal static byte[] ReadKeyPart(ref int offset, byte[] data)
                {
                        // For example, the bytes 03 00 00 00 then 1, 2, 3 give a length of 3,
                        // return {1, 2, 3} and advance the offset by 7. A negative length, or one
                        // running past the array, makes AsSpan throw ArgumentOutOfRangeException.
                        int length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset, 4));
                        byte[] part = data.AsSpan(offset + 4, length).ToArray();
                        offset += 4 + length;
                        return part;
                }
    }

                // Checks an RSA PKCS#1 v1.5 signature over SHA-1 of the payload with the key's
                // modulus and exponent.
                internal static bool VerifySignature(PublicKeyInfo key, byte[] payload, byte[] signature)
                {
                        using (RSA rsa = RSA.Create())
                        {
                                // Only the public parts are set, so this RSA instance can verify
                                // signatures but not create them.
                                RSAParameters parameters = new RSAParameters();
                                parameters.Modulus = key.Modulus.Bytes;
                                parameters.Exponent = key.Exponent.Bytes;
                                rsa.ImportParameters(parameters);
                                return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                        }
                }

                // Reads the licence file named after the type's full name plus .lic, in the folder
                // of the type's assembly, and hands its bytes to ValidateLicense.
                public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
                {
                        // The licence must sit in the folder of the loaded assembly, named after
                        // the type's full name, for example Example.LicensedComponent.lic.
                        string path = Path.Combine(Path.GetDirectoryName(type.Assembly.Location), type.FullName + ".lic");
                        // A missing file becomes null rather than an exception, which leaves the
                        // decision to ValidateLicense.
                        byte[] licenseData = File.Exists(path) ? File.ReadAllBytes(path) : null;
                        if (LicenseRecord.ValidateLicense(licenseData))
                        {
                                return new LicenseRecord(licenseData);
                        }
                        // When the caller disallows exceptions, a refusal is reported as null
                        // instead of a LicenseException.
                        if (allowExceptions)
                        {
                                throw new LicenseException(type, instance);
                        }
                        return null;
                }
    }
}
