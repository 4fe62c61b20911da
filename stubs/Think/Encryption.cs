// Stand-in for the maker's Think.Encryption library (not to be had): RSA and AES through
// System.Security.Cryptography. RSA works in blocks (OAEP with SHA-1), so data longer than one block fits.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Think.Encryption
{
    public interface IAsymmetricEncryption : IDisposable
    {
        byte[] PublicKey { get; }
        byte[] Encrypt(byte[] data);
        byte[] Decrypt(byte[] data);
    }

    public interface ISymmetricEncryption : IDisposable
    {
        SymmetricAlgorithm Algorithm { get; }
        byte[] Key { get; set; }
        byte[] Salt { get; set; }
        byte[] Encrypt(byte[] data);
        byte[] Decrypt(byte[] data);
    }

    public class RSAEncryption : IAsymmetricEncryption
    {
        private readonly RSA _rsa;

        public RSAEncryption(byte[] publicKey = null)
        {
            _rsa = RSA.Create(2048);

            if (publicKey != null)
                _rsa.ImportSubjectPublicKeyInfo(publicKey, out _);
        }

        public byte[] PublicKey => _rsa.ExportSubjectPublicKeyInfo();

        public byte[] Encrypt(byte[] data)
        {
            return Transform(data, _rsa.KeySize / 8 - 42, block => _rsa.Encrypt(block, RSAEncryptionPadding.OaepSHA1));
        }

        public byte[] Decrypt(byte[] data)
        {
            return Transform(data, _rsa.KeySize / 8, block => _rsa.Decrypt(block, RSAEncryptionPadding.OaepSHA1));
        }

        private static byte[] Transform(byte[] data, int blockSize, Func<byte[], byte[]> transform)
        {
            using (var output = new MemoryStream())
            {
                foreach (var block in data.Chunk(blockSize))
                {
                    var result = transform(block);
                    output.Write(result, 0, result.Length);
                }
                return output.ToArray();
            }
        }

        public void Dispose()
        {
            _rsa.Dispose();
        }
    }

    public class AesEncryption : ISymmetricEncryption
    {
        public SymmetricAlgorithm Algorithm { get; } = Aes.Create();

        public byte[] Key { get => Algorithm.Key; set => Algorithm.Key = value; }

        public byte[] Salt { get => Algorithm.IV; set => Algorithm.IV = value; }

        public byte[] Encrypt(byte[] data)
        {
            using (var encryptor = Algorithm.CreateEncryptor())
            {
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        public byte[] Decrypt(byte[] data)
        {
            using (var decryptor = Algorithm.CreateDecryptor())
            {
                var result = decryptor.TransformFinalBlock(data, 0, data.Length);
                var length = result.Length;

                if (Algorithm.Padding == PaddingMode.Zeros)
                    while (length > 0 && result[length - 1] == 0)
                        length--;

                return result.Take(length).ToArray();
            }
        }

        public void Dispose()
        {
            Algorithm.Dispose();
        }
    }
}
