/*
 * Reads settings from App_Data/Config.xml through Xml.GetConfig and turns them into storage roots,
 * service URLs and a CompressConfig. It also formats date parts as zero-padded strings and maps
 * type codes "0" to "4" to an encoding. It derives a relative storage path from a register ID and
 * wraps exceptions into a logged error Result. Most getters re-read the configuration on each
 * call. The security key and vector are the only shared state and are cached in static fields
 * after their first non-empty read.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Prinolin.Library;
using Prinolin.Library.Config;
using Prinolin.Library.Encryptor;

namespace Web.Dicom.Server.Models {
    public class Constant {
        public const string Application_Name = "Web.Dicom.Server";
        /// <summary>
        /// Absolute path under the application base directory, so it does not depend on the current
        /// working directory.
        /// </summary>
        public static readonly string Path_Dictionary = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data/Dictionary");
        /// <summary>
        /// Every Xml.GetConfig call in this class reads from this one file.
        /// </summary>
        private static readonly string Path_Config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data/Config.xml");
        public const string Type_File_Dicom_Thumb = "jpg";
        public const string Type_File_Dicom_Image = "jpg";
        public const string Type_File_Dicom_Dictionary = "xml";
        /// <summary>
        /// Filled lazily by Encrypt or Decrypt in modes 3 and 4 and never reset. A value changed in
        /// the file after the first successful read is not seen until the application domain
        /// reloads.
        /// </summary>
        private static string Security_Decrypt = null;
        private static string Security_Vector = null;
        /// <summary>
        /// 获取Dicom存储配置
        /// </summary>
        /// <param name="serverCode"></param>
        /// <returns></returns>
        public static List<Xml> GetDicomRoot(string serverCode = null) {
            // This new list is returned only when there are no children or when a filter is
            // applied.
            List<Xml> roots = new List<Xml>();
            Xml config = Xml.GetConfig("Config_Root_Dicom", Path_Config);
            if (config.Children.Count < 1) {
                return roots;
            }
            if (string.IsNullOrEmpty(serverCode)) {
                return config.Children;
            }
            foreach (Xml root in config.Children) {
                // Uses substring matching, so a filter of "A1" also keeps a root whose ServerCode
                // is "A10".
                if (root.ServerCode.IndexOf(serverCode) >= 0) {
                    roots.Add(root);
                }
            }
            return roots;
        }
        /// <summary>
        /// 获取图片存储目录
        /// </summary>
        /// <returns></returns>
        public static string GetImageRoot() {
            // Returns the raw configured value without any null or empty check.
            return Xml.GetConfig("Config_Root_Image", Path_Config).Value;
        }
        public static string GetIniFirst() {
            return Xml.GetConfig("Config_Dictioanry_IniFirst", Path_Config).Value;
        }
        public static string DictionaryCompare() {
            return Xml.GetConfig("Config_Dictionary_Compare", Path_Config).Value;
        }
        /// <summary>
        /// 获取日志服务地址
        /// </summary>
        /// <returns></returns>
        public static string GetLogAdd() {
            // A configured base B yields B/log/add. An unset base yields null, which callers such
            // as ExceptionHandler pass on.
            string server = Prinolin.Library.Config.Xml.GetConfig("Config_Server_Log", Path_Config).Value;
            if (string.IsNullOrEmpty(server)) {
                return null;
            }
            return server + "/log/add";
        }
        /// <summary>
        /// 获取数据库服务地址 （单例查询）
        /// </summary>
        /// <returns></returns>
        public static string GetDatabaseQuery() {
            string server = Prinolin.Library.Config.Xml.GetConfig("Config_Server_Database", Path_Config).Value;
            if (string.IsNullOrEmpty(server)) {
                return null;
            }
            return server + "/database/query";
        }
        /// <summary>
        /// 获取数据库服务地址 （多列查询）
        /// </summary>
        /// <returns></returns>
        public static string GetDatabaseNQuery() {
            // Uses the same base key as GetDatabaseQuery and differs only in the nquery suffix.
            string server = Prinolin.Library.Config.Xml.GetConfig("Config_Server_Database", Path_Config).Value;
            if (string.IsNullOrEmpty(server)) {
                return null;
            }
            return server + "/database/nquery";
        }
        /// <summary>
        /// 获取数据库服务地址 （Dicom）
        /// </summary>
        /// <returns></returns>
        public static string GetDatabaseDicom() {
            // Unlike the two query getters, returns the raw value with no suffix and no null
            // conversion.
            return Prinolin.Library.Config.Xml.GetConfig("Config_Server_Database_Dicom", Path_Config).Value;
        }
        /// <summary>
        /// 获取压缩配置
        /// </summary>
        /// <returns></returns>
        public static CompressConfig GetCompressConfig() {
            // Builds a fresh object on each call, so the result reflects the file as it stands at
            // call time.
            CompressConfig config = new CompressConfig();
            List<Xml> roots = GetDicomRoot();
            if (roots.Count > 0) {
                // Adds one DicomPath entry per storage root, in configuration order, taking only
                // each root's value.
                roots.ForEach(root => { config.DicomPath.Add(root.Value); });
            }
            config.ViewerPath = Prinolin.Library.Config.Xml.GetConfig("Config_Path_Viewer", Path_Config).Value;
            config.UncompressPath = Prinolin.Library.Config.Xml.GetConfig("Config_Path_Uncompress", Path_Config).Value;
            config.CompressPath = Prinolin.Library.Config.Xml.GetConfig("Config_Path_Compress", Path_Config).Value;
            config.DownloadPath = Prinolin.Library.Config.Xml.GetConfig("Config_Path_Download", Path_Config).Value;
            string type = Prinolin.Library.Config.Xml.GetConfig("Config_Type_Compress", Path_Config).Value;
            string expire = Prinolin.Library.Config.Xml.GetConfig("Config_Retention_Days", Path_Config).Value;
            config.CompressType = string.IsNullOrEmpty(type) ? "zip" : type;
            // An empty value falls back to seven days. A non-numeric value such as "7d" makes
            // Convert.ToInt32 throw FormatException, and a value beyond int range throws
            // OverflowException.
            config.Expire = string.IsNullOrEmpty(expire) ? 7 : Convert.ToInt32(expire);
            return config;
        }
        /// <summary>
        /// 获取年份
        /// </summary>
        /// <param name="datetime"></param>
        /// <returns></returns>
        public static string GetYear(DateTime datetime) {
            return datetime.Year.ToString();
        }
        /// <summary>
        /// 获取月份
        /// </summary>
        /// <param name="datetime"></param>
        /// <returns></returns>
        public static string GetMonth(DateTime datetime) {
            // Pads to two digits: month 3 gives "03", and month 11 gives "11".
            int month = datetime.Month;
            if (month < 10) {
                return "0" + month.ToString();
            }
            return month.ToString();
        }
        /// <summary>
        /// 获取日
        /// </summary>
        /// <param name="datetime"></param>
        /// <returns></returns>
        public static string GetDay(DateTime datetime) {
            int day = datetime.Day;
            if (day < 10) {
                return "0" + day.ToString();
            }
            return day.ToString();
        }
        public static string GetHour(DateTime datetime) {
            // Hour is the 24-hour value from 0 to 23, so 9 gives "09" and 21 gives "21".
            int hour = datetime.Hour;
            if (hour < 10) {
                return "0" + hour.ToString();
            }
            return hour.ToString();
        }
        public static string GetMinute(DateTime datetime) {
            // Minute and second below follow the same padding, so 5 gives "05".
            int minute = datetime.Minute;
            if (minute < 10) {
                return "0" + minute.ToString();
            }
            return minute.ToString();
        }
        public static string GetSecond(DateTime datetime) {
            int second = datetime.Second;
            if (second < 10) {
                return "0" + second.ToString();
            }
            return second.ToString();
        }
        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="id">ID</param>
        /// <param name="type">0:不加密 1:Base64加密 2:参数加密 3:AES加密 4:RSA加密</param>
        /// <returns></returns>
        public static string Encrypt(string id, string type) {
            // Matching is exact and ordinal, so " 3" is rejected. Any code other than "0" to "4"
            // throws ArgumentException, and a null type throws NullReferenceException from Equals.
            if (type.Equals("0")) {
                // 原文
                return id;
            }
            else if (type.Equals("1")) {
                // BASE64
                return Base64.Encrypt(id);
            }
            else if (type.Equals("2")) {
                // 参数
                return Parameter.Encrypt(id, "$", 3);
            }
            else if (type.Equals("3")) {
                // AES（对称加密，与解密使用同一密钥）
                if (string.IsNullOrEmpty(Security_Decrypt)) {
                    // Loaded on first use and reused by later calls in both Encrypt and Decrypt.
                    Security_Decrypt = Xml.GetConfig("Config_Security_Decrypt", Path_Config).Value;
                }
                if (string.IsNullOrEmpty(Security_Vector)) {
                    Security_Vector = Xml.GetConfig("Config_Security_Vector", Path_Config).Value;
                }
                // If either value is missing, the call throws on each attempt until both are
                // configured.
                if (string.IsNullOrEmpty(Security_Decrypt) || string.IsNullOrEmpty(Security_Vector)) {
                    throw new ConfigurationErrorsException("加解密服务配置错误");
                }
                // The text comes first here, then the key and the vector.
                return AES.Encrypt(id, Security_Decrypt, Security_Vector);
            }
            else if (type.Equals("4")) {
                // RSA
                if (string.IsNullOrEmpty(Security_Decrypt)) {
                    Security_Decrypt = Xml.GetConfig("Config_Security_Decrypt", Path_Config).Value;
                }
                if (string.IsNullOrEmpty(Security_Vector)) {
                    Security_Vector = Xml.GetConfig("Config_Security_Vector", Path_Config).Value;
                }
                // Both values are required here too, though only the key is passed to RSA.Encrypt.
                if (string.IsNullOrEmpty(Security_Decrypt) || string.IsNullOrEmpty(Security_Vector)) {
                    throw new ConfigurationErrorsException("加解密服务配置错误");
                }
                // The argument order is key first, then text, the reverse of the AES call.
                return RSA.Encrypt(Security_Decrypt, id);
            }
            else {
                throw new ArgumentException("参数错误");
            }
        }
        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="id">ID</param>
        /// <param name="type">0:不加密 1:Base64加密 2:参数加密 3:AES加密 4:RSA加密</param>
        /// <returns></returns>
        public static string Decrypt(string id, string type) {
            // Mirrors Encrypt branch for branch, so a round trip needs the same type code on both
            // sides.
            if (type.Equals("0")) {
                // 原文
                return id;
            }
            else if (type.Equals("1")) {
                // BASE64
                return Base64.Decrypt(id);
            }
            else if (type.Equals("2")) {
                // 参数
                return Parameter.Decrypt(id, "$", 3);
            }
            else if (type.Equals("3")) {
                // AES
                if (string.IsNullOrEmpty(Security_Decrypt)) {
                    Security_Decrypt = Xml.GetConfig("Config_Security_Decrypt", Path_Config).Value;
                }
                if (string.IsNullOrEmpty(Security_Vector)) {
                    Security_Vector = Xml.GetConfig("Config_Security_Vector", Path_Config).Value;
                }
                if (string.IsNullOrEmpty(Security_Decrypt) || string.IsNullOrEmpty(Security_Vector)) {
                    throw new ConfigurationErrorsException("加解密服务配置错误");
                }
                // Uses the same cached key and vector as AES.Encrypt.
                return AES.Decrypt(id, Security_Decrypt, Security_Vector);
            }
            else if (type.Equals("4")) {
                // RSA
                if (string.IsNullOrEmpty(Security_Decrypt)) {
                    Security_Decrypt = Xml.GetConfig("Config_Security_Decrypt", Path_Config).Value;
                }
                if (string.IsNullOrEmpty(Security_Vector)) {
                    Security_Vector = Xml.GetConfig("Config_Security_Vector", Path_Config).Value;
                }
                if (string.IsNullOrEmpty(Security_Decrypt) || string.IsNullOrEmpty(Security_Vector)) {
                    throw new ConfigurationErrorsException("加解密服务配置错误");
                }
                // As in Encrypt, only the key goes to RSA.Decrypt, and it comes before the text.
                return RSA.Decrypt(Security_Decrypt, id);
            }
            else {
                throw new ArgumentException("参数错误");
            }
        }
        /// <summary>
        /// 获取文件相对目录
        /// </summary>
        /// <param name="registerID"></param>
        /// <param name="examID"></param>
        /// <returns></returns>
        public static string GetRelativeDirectory(string registerID, string examID) {
            // A missing or invalid register ID gives null rather than throwing, so callers must
            // handle null.
            if (string.IsNullOrEmpty(registerID) || !Register.IsRegisterID(registerID)) {
                return null;
            }
            if (string.IsNullOrEmpty(examID)) {
                // Without an exam ID, the path comes entirely from Register.GetRegisterPath.
                return Register.GetRegisterPath(registerID);
            }
            // Characters 2 to 5 give the year, 6 to 7 the month and 8 to 9 the day. An ID shorter
            // than ten characters makes Substring throw ArgumentOutOfRangeException.
            string year = registerID.Substring(2, 4);
            string month = registerID.Substring(6, 2);
            string day = registerID.Substring(8, 2);
            // Leading zeros are removed, so month "05" becomes "5" while day "10" stays "10".
            // Path.Combine then joins year, month, day and exam ID with the platform separator.
            year = year.TrimStart(new char[] { '0' });
            month = month.TrimStart(new char[] { '0' });
            day = day.TrimStart(new char[] { '0' });
            return Path.Combine(year, month, day, examID);
        }
        /// <summary>
        /// 内部异常处理
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="paramString"></param>
        /// <param name="functionString"></param>
        /// <returns></returns>
        public static Prinolin.Library.Result ExceptionHandler(Exception ex, string paramString, string functionString) {
            // The caller gets code -1 with a generic message and no data. The exception details go
            // only to the log.
            Prinolin.Library.Result result = Prinolin.Library.Result.Get(-1, "服务端异常", null);
            // GetLogAdd returns null when no log server is configured, and that null is passed
            // here as the address.
            Prinolin.Library.Log.Error(GetLogAdd(), Application_Name, functionString, paramString, "服务端异常", ex.Message, ex.StackTrace, "");
            return result;
        }
    }
}
