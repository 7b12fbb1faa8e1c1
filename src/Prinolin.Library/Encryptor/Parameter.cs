namespace Prinolin.Library.Encryptor {
    /// <summary>
    /// URL参数加密：多次URL安全的Base64编码，填充符“=”以分隔符代替
    /// </summary>
    public class Parameter {
        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="value">原文</param>
        /// <param name="separator">代替“=”的分隔符</param>
        /// <param name="times">编码次数</param>
        /// <returns></returns>
        public static string Encrypt(string value, string separator, int times) {
            for (int i = 0; i < times; i++) {
                value = Base64.Encrypt(value).Replace('+', '-').Replace('/', '_').Replace("=", separator);
            }
            return value;
        }
        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="value">密文</param>
        /// <param name="separator">代替“=”的分隔符</param>
        /// <param name="times">编码次数</param>
        /// <returns></returns>
        public static string Decrypt(string value, string separator, int times) {
            for (int i = 0; i < times; i++) {
                value = Base64.Decrypt(value.Replace(separator, "=").Replace('-', '+').Replace('_', '/'));
            }
            return value;
        }
    }
}
