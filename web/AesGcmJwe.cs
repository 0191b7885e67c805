/*
 * Implements A256GCM content encryption for jose-jwt with BouncyCastle's GCM mode. Encrypt draws a
 * random 12-byte IV, seals the plain text together with the additional authenticated data, and
 * splits the result into cipher text and a 16-byte tag. Decrypt joins cipher text and tag again,
 * and the final step checks the tag, throwing when it does not match. Both directions go through
 * Run with the same key, IV and AAD.
 */
using System;
using System.Security.Cryptography;
using Jose;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace NorsaNo.Web
{
    /// <summary>
    /// A256GCM content encryption of JWE tokens for jose-jwt. Its .NET Framework build takes AES-GCM
    /// from Windows (bcrypt.dll), which Mono lacks; this one is BouncyCastle's. Global registers it.
    /// </summary>
    public class AesGcmJwe : IJweAlgorithm
    {
        /// <summary>
        /// A 16-byte tag, which is 128 bits as AeadParameters expects.
        /// </summary>
        private const int TagBytes = 16;

        /// <summary>
        /// Key size in bits, so the content encryption key is 32 bytes.
        /// </summary>
        public int KeySize
        {
            get { return 256; }
        }

        public byte[][] Encrypt(byte[] aad, byte[] plainText, byte[] cek)
        {
            // 12 bytes is GCM's standard IV length. A fresh random IV for each message matters
            // because reusing an IV with the same key breaks GCM.
            var iv = new byte[12];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(iv);
            var sealedText = Run(true, cek, iv, aad, plainText);
            // BouncyCastle appends the tag to the cipher text. For example, 30 bytes of plain text
            // seal to 46 bytes: 30 of cipher text followed by 16 of tag.
            var cipherText = new byte[sealedText.Length - TagBytes];
            var authTag = new byte[TagBytes];
            Buffer.BlockCopy(sealedText, 0, cipherText, 0, cipherText.Length);
            Buffer.BlockCopy(sealedText, cipherText.Length, authTag, 0, TagBytes);
            return new[] { iv, cipherText, authTag };
        }

        public byte[] Decrypt(byte[] aad, byte[] cek, byte[] iv, byte[] cipherText, byte[] authTag)
        {
            // The cipher text and tag are joined in the same order that Encrypt split them, so
            // that DoFinal can find the tag at the end.
            var sealedText = new byte[cipherText.Length + authTag.Length];
            Buffer.BlockCopy(cipherText, 0, sealedText, 0, cipherText.Length);
            Buffer.BlockCopy(authTag, 0, sealedText, cipherText.Length, authTag.Length);
            return Run(false, cek, iv, aad, sealedText);
        }

        private static byte[] Run(bool encrypt, byte[] key, byte[] iv, byte[] aad, byte[] input)
        {
            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), TagBytes * 8, iv, aad));
            // When decrypting, the output size excludes the tag, so the returned array holds only
            // the plain text.
            var output = new byte[cipher.GetOutputSize(input.Length)];
            var length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            // DoFinal writes the last block and the tag when encrypting. When decrypting, it
            // verifies the tag and throws on a mismatch, so altered data never returns plain text.
            cipher.DoFinal(output, length);
            return output;
        }
    }
}
