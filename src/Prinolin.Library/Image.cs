using System;
using System.IO;

namespace Prinolin.Library {
    /// <summary>
    /// 图片
    /// </summary>
    public class Image {
        /// <summary>
        /// 读取图片文件为Base64
        /// </summary>
        /// <param name="fileName">文件名称</param>
        /// <returns></returns>
        public static string ToBase64(string fileName) {
            return Convert.ToBase64String(File.ReadAllBytes(fileName));
        }
    }
}
