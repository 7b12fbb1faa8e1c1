/*
 * Encrypts UTF-8 text with AES-CBC and PKCS7 padding and returns Base64, and Decrypt reverses each
 * step. Both directions derive key and IV from the same two strings through Create, so decryption
 * needs the exact strings used to encrypt.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Prinolin.Library.Encryptor {
    /// <summary>
    /// AES加解密（CBC，PKCS7，密文Base64）；密钥取配置字符串的SHA256，向量取配置字符串的MD5
    /// </summary>
    public class AES {
        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="text">原文</param>
        /// <param name="key">密钥</param>
        /// <param name="vector">向量</param>
        /// <returns></returns>
        public static string Encrypt(string text, string key, string vector) {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            using (Aes aes = Create(key, vector))
            using (ICryptoTransform transform = aes.CreateEncryptor()) {
                // TransformFinalBlock handles the whole input at once and pads it to a multiple of
                // 16 bytes: 5 bytes of text give 16 bytes of ciphertext, 16 bytes give 32.
                return Convert.ToBase64String(transform.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }
        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="text">密文</param>
        /// <param name="key">密钥</param>
        /// <param name="vector">向量</param>
        /// <returns></returns>
        public static string Decrypt(string text, string key, string vector) {
            byte[] bytes = Convert.FromBase64String(text);
            using (Aes aes = Create(key, vector))
            using (ICryptoTransform transform = aes.CreateDecryptor()) {
                // A wrong key or damaged ciphertext usually throws CryptographicException when the
                // padding is removed; a wrong vector only garbles the first 16 bytes.
                return Encoding.UTF8.GetString(transform.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }
        /// <summary>
        /// 创建AES算法
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="vector">向量</param>
        /// <returns></returns>
        private static Aes Create(string key, string vector) {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (SHA256 sha256 = SHA256.Create())
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create()) {
                // SHA-256 always yields 32 bytes (an AES-256 key) and MD5 16 bytes (one block), so
                // key and vector strings of any length fit.
                aes.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.IV = md5.ComputeHash(Encoding.UTF8.GetBytes(vector));
            }
            return aes;
        }
    }
}
