// 替代 fo-dicom 4 的最小实现（stand-in for fo-dicom, which no registry here serves）: DICOM tag.
namespace Dicom {
    /// <summary>
    /// DICOM 标签（组号, 元素号），按组号和元素号判等。
    /// </summary>
    public sealed class DicomTag {
        /// <summary>SOP 实例 UID</summary>
        public static readonly DicomTag SOPInstanceUID = new DicomTag(0x0008, 0x0018);
        /// <summary>患者姓名</summary>
        public static readonly DicomTag PatientName = new DicomTag(0x0010, 0x0010);
        /// <summary>传输语法 UID</summary>
        public static readonly DicomTag TransferSyntaxUID = new DicomTag(0x0002, 0x0010);
        /// <summary>检查实例 UID</summary>
        public static readonly DicomTag StudyInstanceUID = new DicomTag(0x0020, 0x000D);
        /// <summary>序列实例 UID</summary>
        public static readonly DicomTag SeriesInstanceUID = new DicomTag(0x0020, 0x000E);
        /// <summary>序列号</summary>
        public static readonly DicomTag SeriesNumber = new DicomTag(0x0020, 0x0011);
        /// <summary>实例号</summary>
        public static readonly DicomTag InstanceNumber = new DicomTag(0x0020, 0x0013);
        /// <summary>每像素采样数</summary>
        public static readonly DicomTag SamplesPerPixel = new DicomTag(0x0028, 0x0002);
        /// <summary>光度解释</summary>
        public static readonly DicomTag PhotometricInterpretation = new DicomTag(0x0028, 0x0004);
        /// <summary>平面配置</summary>
        public static readonly DicomTag PlanarConfiguration = new DicomTag(0x0028, 0x0006);
        /// <summary>帧数</summary>
        public static readonly DicomTag NumberOfFrames = new DicomTag(0x0028, 0x0008);
        /// <summary>行数</summary>
        public static readonly DicomTag Rows = new DicomTag(0x0028, 0x0010);
        /// <summary>列数</summary>
        public static readonly DicomTag Columns = new DicomTag(0x0028, 0x0011);
        /// <summary>分配位数</summary>
        public static readonly DicomTag BitsAllocated = new DicomTag(0x0028, 0x0100);
        /// <summary>存储位数</summary>
        public static readonly DicomTag BitsStored = new DicomTag(0x0028, 0x0101);
        /// <summary>像素表示（1 为有符号）</summary>
        public static readonly DicomTag PixelRepresentation = new DicomTag(0x0028, 0x0103);
        /// <summary>窗位</summary>
        public static readonly DicomTag WindowCenter = new DicomTag(0x0028, 0x1050);
        /// <summary>窗宽</summary>
        public static readonly DicomTag WindowWidth = new DicomTag(0x0028, 0x1051);
        /// <summary>重缩放截距</summary>
        public static readonly DicomTag RescaleIntercept = new DicomTag(0x0028, 0x1052);
        /// <summary>重缩放斜率</summary>
        public static readonly DicomTag RescaleSlope = new DicomTag(0x0028, 0x1053);
        /// <summary>像素数据</summary>
        public static readonly DicomTag PixelData = new DicomTag(0x7FE0, 0x0010);

        /// <summary>
        /// Internal here, so code outside the stub cannot create tags such as private ones, whereas
        /// fo-dicom's DicomTag constructor is public; only the listed tags exist.
        /// </summary>
        internal DicomTag(ushort group, ushort element) {
            Group = group;
            Element = element;
        }

        /// <summary>组号</summary>
        public ushort Group { get; }

        /// <summary>元素号</summary>
        public ushort Element { get; }

        /// <summary>按组号和元素号判等</summary>
        public override bool Equals(object obj) {
            DicomTag other = obj as DicomTag;
            return other != null && other.Group == Group && other.Element == Element;
        }

        /// <summary>哈希值</summary>
        public override int GetHashCode() {
            return (Group << 16) | Element;
        }
    }
}
