/*
 * Hashes UTF-8 text with MD5 and returns the 16-byte digest as 32 lowercase hex characters.
 */
using System.Linq;
using System.Text;

namespace Prinolin.Library.Encryptor {
    /// <summary>
    /// MD5摘要
    /// </summary>
    public class MD5 {
        /// <summary>
        /// 计算UTF-8文本的MD5摘要（32位小写十六进制）
        /// </summary>
        /// <param name="text">原文</param>
        /// <returns></returns>
        public static string Encrypt(string text) {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create()) {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                // "x2" pads each byte to two digits, so 0x0A becomes "0a".
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }
    }
}
