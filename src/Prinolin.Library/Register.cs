/*
 * Checks and splits registration numbers made of a two-character server code, an eight-digit
 * yyyyMMdd date and a serial. GetServerCode and GetRegisterPath only cut fixed positions and check
 * nothing, so callers should pass only IDs that IsRegisterID accepts.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Prinolin.Library {
    /// <summary>
    /// 登记号：两位服务器编码 + 登记日期(yyyyMMdd) + 流水号
    /// </summary>
    public class Register {
        /// <summary>
        /// 是否为登记号
        /// </summary>
        /// <param name="registerID">登记号</param>
        /// <returns></returns>
        public static bool IsRegisterID(string registerID) {
            // The pattern needs at least 11 characters: 2 for the code, 8 for the date and at
            // least one serial digit.
            if (string.IsNullOrEmpty(registerID) || !Regex.IsMatch(registerID, @"^[0-9A-Za-z]{2}\d{8}\d+$")) {
                return false;
            }
            DateTime date;
            // The regex alone would accept impossible dates, so this rejects an ID like
            // 01202302291, because 2023 has no 29 February.
            return DateTime.TryParseExact(registerID.Substring(2, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }
        /// <summary>
        /// 获取服务器编码
        /// </summary>
        /// <param name="registerID">登记号</param>
        /// <returns></returns>
        public static string GetServerCode(string registerID) {
            return registerID.Substring(0, 2);
        }
        /// <summary>
        /// 获取登记号在存储根目录下的相对目录：年/月/日/登记号
        /// </summary>
        /// <param name="registerID">登记号</param>
        /// <returns></returns>
        public static string GetRegisterPath(string registerID) {
            // Leading zeros are trimmed, so 01202608010001 gives the folders 2026, 8, 1 and then
            // the ID itself.
            string year = registerID.Substring(2, 4).TrimStart('0');
            string month = registerID.Substring(6, 2).TrimStart('0');
            string day = registerID.Substring(8, 2).TrimStart('0');
            return Path.Combine(year, month, day, registerID);
        }
    }
}
