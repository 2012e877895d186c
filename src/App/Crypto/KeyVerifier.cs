using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace App.Crypto
{
    internal partial class KeyVerifier
    {
        /// <summary>
        /// Keeps the JIT from inlining this method, so it always runs as its own call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool VerifyEmbeddedKey(int offset)
        {
            // Decryption runs only on the first call; afterwards decryptedResource holds the plaintext
            // and is reused.
            if (decryptedResource.Length == 0)
            {
                Assembly assembly = typeof(KeyVerifier).Assembly;
                BinaryReader br = new BinaryReader(assembly.GetManifestResourceStream("de2f154b-c16c-4f25-b06b-1ff4f77ab9ad"));
                br.BaseStream.Position = 0L;
                byte[] data = br.ReadBytes((int)br.BaseStream.Length);

                // Key material placeholder
                byte[] key = new byte[32];
                // Initialization vector placeholder
                byte[] iv = new byte[16];

                byte[] token = assembly.GetName().GetPublicKeyToken();
                if (token != null && token.Length > 0)
                {
                    // Token bytes fill the odd IV slots 1, 3, ... 15 and the even slots stay zero;
                    // a token shorter than 8 bytes throws here.
                    for (int i = 0; i < 8; i++)
                    {
                        iv[i * 2 + 1] = token[i];
                    }
                }

                SymmetricAlgorithm sa = CreateSymmetricAlgorithm();
                sa.Mode = CipherMode.CBC;
                ICryptoTransform ct = sa.CreateDecryptor(key, iv);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, ct, CryptoStreamMode.Write);
                cs.Write(data, 0, data.Length);
                // Processes the final padded block; it throws if the data is not validly padded.
                cs.FlushFinalBlock();
                decryptedResource = ms.ToArray();
                ms.Close();
                cs.Close();
                br.Close();
            }

            if (assemblyBytes.Length == 0)
            {
                assemblyBytes = File.ReadAllBytes(typeof(KeyVerifier).Assembly.Location);
            }

            int index = 0;
            try
            {
                byte[] buffer = new byte[4];
                // Reads four bytes at the offset as an Int32 in machine byte order, so 05 00 00 00
                // gives 5. If the offset is out of range, index stays 0.
                buffer[0] = decryptedResource[offset];
                buffer[1] = decryptedResource[offset + 1];
                buffer[2] = decryptedResource[offset + 2];
                buffer[3] = decryptedResource[offset + 3];
                index = BitConverter.ToInt32(buffer, 0);
            }
            catch
            {
            }

            try
            {
                // Only a value of 128 at that position passes; an out-of-range index returns
                // false.
                if (assemblyBytes[index] == 128)
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
