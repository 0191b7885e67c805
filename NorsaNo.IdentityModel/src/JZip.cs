/*
 * Converts a string to base64 text of its gzip-compressed UTF-8 bytes and back, turning any
 * failure into an empty string.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace NorsaNo.IdentityModel
{
    internal static class JZip
    {
        public static string Zip(string json)
        {
            try
            {
                using (var srcStream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                using (var destStream = new MemoryStream())
                {
                    // The gzip stream is disposed before ToArray so it flushes its final block and
                    // trailer into destStream. Reading earlier gives truncated output that UnZip
                    // cannot decode.
                    using (var gzipStream = new GZipStream(destStream, CompressionLevel.Optimal))
                    {
                        srcStream.CopyTo(gzipStream);
                    }

                    return Convert.ToBase64String(destStream.ToArray());
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }

        }


        public static string UnZip(string blob)
        {
            try
            {
                using (var compressedStream = new MemoryStream(Convert.FromBase64String(blob)))
                using (var outputStream = new MemoryStream())
                {
                    using (var decompressor = new GZipStream(compressedStream, CompressionMode.Decompress))
                    {
                        decompressor.CopyTo(outputStream);
                    }

                    var decompressedBytes = outputStream.ToArray();

                    return Encoding.UTF8.GetString(decompressedBytes);
                }
            }
            catch (Exception)
            {
                // Invalid base64, data that is not gzip and a null blob all end here.
                return string.Empty;
            }
        }
    }
}
