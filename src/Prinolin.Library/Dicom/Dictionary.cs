/*
 * Opens a file with fo-dicom and copies a fixed set of study, series and image tags, plus the
 * file's name, size and folder, into a flat record. A file that cannot be opened gives null
 * instead of an exception.
 */
using System;
using System.IO;
using global::Dicom;

namespace Prinolin.Library.Dicom {
    /// <summary>
    /// DICOM文件字典信息
    /// </summary>
    public class Dictionary {
        /// <summary>
        /// 检查UID
        /// </summary>
        public string StudyUID { get; set; }
        /// <summary>
        /// 患者姓名
        /// </summary>
        public string PatientName { get; set; }
        /// <summary>
        /// 序列UID
        /// </summary>
        public string SeriesUID { get; set; }
        /// <summary>
        /// 序列号
        /// </summary>
        public int SeriesNumber { get; set; }
        /// <summary>
        /// 图像UID
        /// </summary>
        public string SopUID { get; set; }
        /// <summary>
        /// 图像号
        /// </summary>
        public int InstanceNumber { get; set; }
        /// <summary>
        /// 帧数
        /// </summary>
        public int NumberOfFrames { get; set; }
        /// <summary>
        /// 行数
        /// </summary>
        public int Rows { get; set; }
        /// <summary>
        /// 列数
        /// </summary>
        public int Columns { get; set; }
        /// <summary>
        /// 文件名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 文件大小（字节）
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// 文件所在目录
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// 读取DICOM文件字典信息，非DICOM文件返回null
        /// </summary>
        /// <param name="fileName">文件名称</param>
        /// <returns></returns>
        public static Dictionary ToDictionary(string fileName) {
            DicomDataset dataset;
            // Every failure to open or parse is swallowed, including a missing file or denied
            // access, so null does not tell a non-DICOM file from an unreadable one.
            try {
                dataset = DicomFile.Open(fileName).Dataset;
            }
            catch (Exception) {
                return null;
            }
            // Name, Length and DirectoryName come from the path after the open succeeded; Length
            // throws FileNotFoundException if the file is removed in between.
            FileInfo file = new FileInfo(fileName);
            // Absent tags fall back to empty strings or 0, except NumberOfFrames, which falls back
            // to 1 because a single-frame image normally lacks that tag and must still count as
            // one frame.
            return new Dictionary {
                StudyUID = dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, string.Empty),
                PatientName = dataset.GetSingleValueOrDefault(DicomTag.PatientName, string.Empty),
                SeriesUID = dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, string.Empty),
                SeriesNumber = dataset.GetSingleValueOrDefault(DicomTag.SeriesNumber, 0),
                SopUID = dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, string.Empty),
                InstanceNumber = dataset.GetSingleValueOrDefault(DicomTag.InstanceNumber, 0),
                NumberOfFrames = dataset.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1),
                Rows = dataset.GetSingleValueOrDefault(DicomTag.Rows, 0),
                Columns = dataset.GetSingleValueOrDefault(DicomTag.Columns, 0),
                Name = file.Name,
                Size = file.Length,
                Path = file.DirectoryName
            };
        }
    }
}
