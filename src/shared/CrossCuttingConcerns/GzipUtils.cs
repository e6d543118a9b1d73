/*
 * Converts text to and from Base64-encoded gzip data, using UTF-8 on both sides.
 * GzipAndBase64EncodeString compresses and then encodes, and UnEncodeAndUnGzipString decodes and
 * then decompresses, so each one undoes the other. Input that is not Base64 or not gzip throws to
 * the caller.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using DraleRel.utils;

namespace DraleRel.shared.CrossCuttingConcerns
{
    class GzipUtils
    {
        internal static string UnEncodeAndUnGzipString(string encodedToken)
        {
            using (GZipStream gzip = new GZipStream(new MemoryStream(System.Convert.FromBase64String(encodedToken)), CompressionMode.Decompress))
            {
                const int size = 4096;
                byte[] buffer = new byte[size];
                using (MemoryStream memory = new MemoryStream())
                {
                    int count = 0;
                    // Reads up to 4096 bytes at a time until Read returns zero; 10000 decompressed
                    // bytes might arrive as 4096, 4096, 1808, then 0.
                    do
                    {
                        count = gzip.Read(buffer, 0, size);
                        if (count > 0)
                        {
                            memory.Write(buffer, 0, count);
                        }
                    }
                    while (count > 0);

                    memory.Flush();

                    return Encoding.UTF8.GetString(memory.ToArray());
                }
            }
        }

        internal static string GzipAndBase64EncodeString(string json)
        {
            using (MemoryStream original = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            using (MemoryStream compressed = new MemoryStream())
            {
                // The gzip stream must be disposed before ToArray so the final block and gzip
                // footer reach compressed. Disposal also closes compressed, but
                // MemoryStream.ToArray still works on a closed stream.
                using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Compress))
                { 
                    original.CopyTo(gzip);
                }

                original.Flush();

                return System.Convert.ToBase64String(compressed.ToArray());
            }
        }
    }
}
