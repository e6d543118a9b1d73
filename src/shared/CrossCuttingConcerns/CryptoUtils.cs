/*
 * Produces hex-encoded MD5 and SHA-256 digests with Windows Runtime cryptography, for strings and
 * for file contents. String digests are taken over the raw UTF-16 code units, copied in the
 * platform's byte order, not over UTF-8 bytes. Any other code that compares against these digests
 * must encode the text the same way.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using Windows.Storage.Streams;

namespace DraleRel.shared.CrossCuttingConcerns
{
    class CryptoUtils
    {
        public static string GetStringMD5(string str)
        {
            HashAlgorithmProvider hashAlgorithmProvider = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);
            // Two bytes per char: "ab" gives a 4-byte buffer.
            var strBytes = new byte[str.Length * sizeof(char)]; 
            System.Buffer.BlockCopy(str.ToCharArray(), 0, strBytes, 0, strBytes.Length);
            IBuffer buffTxtIBUff = strBytes.AsBuffer();
            string result = CryptographicBuffer.EncodeToHexString(hashAlgorithmProvider.HashData(buffTxtIBUff));
            return result;
        }

        public static async Task<string> GetFileMD5Async(StorageFile file)
        {
            var buffFile = await FileIO.ReadBufferAsync(file);

            // The whole file is read into memory first, then handed to the IBuffer overload, which
            // hashes synchronously.
            return CryptoUtils.GetFileMD5Async(buffFile);
        }

        public static string GetFileMD5Async(IBuffer buffFile)
        {
            HashAlgorithmProvider hashAlgorithmProvider = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);
            string result = CryptographicBuffer.EncodeToHexString(hashAlgorithmProvider.HashData(buffFile));
            return result;
        }

        public static string GetStringSHA256(string str)
        {
            HashAlgorithmProvider hashAlgorithmProvider = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256);
            var strBytes = new byte[str.Length * sizeof(char)]; 
            System.Buffer.BlockCopy(str.ToCharArray(), 0, strBytes, 0, strBytes.Length);
            IBuffer buffTxtIBUff = strBytes.AsBuffer();
            string result = CryptographicBuffer.EncodeToHexString(hashAlgorithmProvider.HashData(buffTxtIBUff));
            return result;
        }
    }
}
