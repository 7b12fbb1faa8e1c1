// 替代 fo-dicom 4 的最小实现（stand-in for fo-dicom, which no registry here serves）: data set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Dicom {
    /// <summary>
    /// DICOM 数据集（只含顶层元素）。
    /// </summary>
    public class DicomDataset {
        private readonly Dictionary<DicomTag, DicomItem> items = new Dictionary<DicomTag, DicomItem>();

        /// <summary>是否含有该标签</summary>
        public bool Contains(DicomTag tag) {
            return items.ContainsKey(tag);
        }

        /// <summary>取该标签的项；不存在或类型不符时为 null</summary>
        public T GetDicomItem<T>(DicomTag tag) where T : DicomItem {
            DicomItem item;
            return items.TryGetValue(tag, out item) ? item as T : null;
        }

        /// <summary>取单个值（T 为 string 或 int）；不存在、为空或无法解析时返回 defaultValue</summary>
        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue) {
            string text = GetText(tag);
            if (string.IsNullOrEmpty(text)) {
                return defaultValue;
            }
            if (typeof(T) == typeof(string)) {
                return (T)(object)text;
            }
            if (typeof(T) == typeof(int)) {
                int number;
                return int.TryParse(text.Split('\\')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? (T)(object)number : defaultValue;
            }
            // Only string and int are converted here; any other T throws NotSupportedException,
            // whereas fo-dicom also converts types such as double, ushort and DateTime.
            throw new NotSupportedException("GetSingleValueOrDefault<" + typeof(T).Name + "> is not supported.");
        }

        internal void Add(DicomItem item) {
            items[item.Tag] = item;
        }

        // 首个值作为数字；不存在或无法解析时为 defaultValue
        internal double GetNumber(DicomTag tag, double defaultValue) {
            double number;
            string text = GetText(tag);
            return text != null && double.TryParse(text.Split('\\')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : defaultValue;
        }

        // 二进制数值 VR 取首个值；其余按文本，去掉尾部空格和 NUL
        private string GetText(DicomTag tag) {
            DicomElement element = GetDicomItem<DicomElement>(tag);
            if (element == null) {
                return null;
            }
            byte[] v = element.Value;
            CultureInfo c = CultureInfo.InvariantCulture;
            switch (element.Vr) {
                case "US": return v.Length >= 2 ? BitConverter.ToUInt16(v, 0).ToString(c) : null;
                case "SS": return v.Length >= 2 ? BitConverter.ToInt16(v, 0).ToString(c) : null;
                case "UL": return v.Length >= 4 ? BitConverter.ToUInt32(v, 0).ToString(c) : null;
                case "SL": return v.Length >= 4 ? BitConverter.ToInt32(v, 0).ToString(c) : null;
                case "FL": return v.Length >= 4 ? BitConverter.ToSingle(v, 0).ToString("R", c) : null;
                case "FD": return v.Length >= 8 ? BitConverter.ToDouble(v, 0).ToString("R", c) : null;
                default: return Encoding.UTF8.GetString(v).TrimEnd(' ', '\0');
            }
        }
    }
}
