/*
 * Hashes a file's content with MD5.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Tools
{
    public class MD5Helper
    {
        /// <summary>
        /// Returns the digest as upper-case hex text without separators.
        /// </summary>
        public static string GetMd5OfFile(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path)) {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
            }
        }
    }
}
