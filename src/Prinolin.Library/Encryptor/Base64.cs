using System;
using System.Text;

namespace Prinolin.Library.Encryptor {
    /// <summary>
    /// Base64编码（UTF-8）
    /// </summary>
    public class Base64 {
        /// <summary>
        /// 编码
        /// </summary>
        /// <param name="text">原文</param>
        /// <returns></returns>
        public static string Encrypt(string text) {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
        /// <summary>
        /// 解码
        /// </summary>
        /// <param name="text">密文</param>
        /// <returns></returns>
        public static string Decrypt(string text) {
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }
    }
}
