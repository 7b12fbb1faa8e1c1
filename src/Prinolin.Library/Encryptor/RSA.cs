/*
 * Encrypts UTF-8 text with an RSA key in .NET XML key format and returns Base64; Decrypt needs the
 * XML that holds the private key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Prinolin.Library.Encryptor {
    /// <summary>
    /// RSA加解密（XML格式密钥，PKCS#1填充，密文Base64）
    /// </summary>
    public class RSA {
        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="key">XML格式密钥</param>
        /// <param name="text">原文</param>
        /// <returns></returns>
        public static string Encrypt(string key, string text) {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                rsa.FromXmlString(key);
                // false selects PKCS#1 v1.5 padding, which limits the plaintext to the key size in
                // bytes minus 11, e.g. 117 bytes for a 1024-bit key; longer text throws
                // CryptographicException.
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), false));
            }
        }
        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="key">XML格式私钥</param>
        /// <param name="text">密文</param>
        /// <returns></returns>
        public static string Decrypt(string key, string text) {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                rsa.FromXmlString(key);
                return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(text), false));
            }
        }
    }
}
