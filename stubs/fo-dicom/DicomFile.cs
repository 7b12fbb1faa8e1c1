// 替代 fo-dicom 4 的最小实现（stand-in for fo-dicom, which no registry here serves）: Part 10 file reading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Dicom.IO.Buffer;

namespace Dicom {
    /// <summary>
    /// DICOM Part 10 文件。
    /// </summary>
    public class DicomFile {
        private const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";

        private DicomFile(DicomDataset dataset, string transferSyntax) {
            Dataset = dataset;
            TransferSyntax = transferSyntax;
        }

        /// <summary>数据集（不含 0002 组文件元信息）</summary>
        public DicomDataset Dataset { get; }

        internal string TransferSyntax { get; }

        /// <summary>打开文件；不是 DICOM Part 10 文件时抛出 DicomFileException</summary>
        public static DicomFile Open(string fileName) {
            try {
                byte[] data = File.ReadAllBytes(fileName);
                if (data.Length < 132 || Encoding.ASCII.GetString(data, 128, 4) != "DICM") {
                    throw new DicomFileException("Not a DICOM Part 10 file: " + fileName);
                }
                Reader reader = new Reader(data, 132);
                DicomDataset meta = new DicomDataset();
                reader.Read(meta, true, true);
                string transferSyntax = meta.GetSingleValueOrDefault(DicomTag.TransferSyntaxUID, string.Empty);
                DicomDataset dataset = new DicomDataset();
                // Always reads little endian, choosing only implicit or explicit VR from the
                // transfer syntax; fo-dicom also decodes explicit VR big endian and deflated data
                // sets.
                reader.Read(dataset, transferSyntax != ImplicitVRLittleEndian, false);
                return new DicomFile(dataset, transferSyntax);
            }
            catch (Exception e) when (!(e is DicomFileException)) {
                throw new DicomFileException("Cannot read DICOM file " + fileName + ": " + e.Message, e);
            }
        }

        /// <summary>异步打开文件</summary>
        public static Task<DicomFile> OpenAsync(string fileName) {
            return Task.Run(() => Open(fileName));
        }

        // 小端读取器：元信息为显式 VR，数据集为隐式或显式 VR；只保留顶层元素
        private sealed class Reader {
            private const uint UndefinedLength = 0xFFFFFFFF;
            private static readonly string[] LongVRs = { "OB", "OD", "OF", "OL", "OW", "SQ", "UC", "UN", "UR", "UT" };
            private static readonly DicomTag[] USTags = {
                DicomTag.SamplesPerPixel, DicomTag.PlanarConfiguration, DicomTag.Rows, DicomTag.Columns,
                DicomTag.BitsAllocated, DicomTag.BitsStored, DicomTag.PixelRepresentation
            };
            private readonly byte[] data;
            private int pos;

            internal Reader(byte[] data, int pos) {
                this.data = data;
                this.pos = pos;
            }

            // 读元素直到文件末尾或条目结束符；meta 时读完 0002 组即止；dataset 为 null 时只跳过
            internal void Read(DicomDataset dataset, bool explicitVR, bool meta) {
                while (pos < data.Length) {
                    ushort group = BitConverter.ToUInt16(data, pos);
                    if (meta && group != 0x0002) {
                        return;
                    }
                    DicomTag tag = new DicomTag(group, BitConverter.ToUInt16(data, pos + 2));
                    if (group == 0xFFFE) {
                        pos += 8;
                        return;
                    }
                    string vr;
                    uint length;
                    if (explicitVR) {
                        vr = Encoding.ASCII.GetString(data, pos + 4, 2);
                        bool longVR = Array.IndexOf(LongVRs, vr) >= 0;
                        length = longVR ? BitConverter.ToUInt32(data, pos + 8) : BitConverter.ToUInt16(data, pos + 6);
                        pos += longVR ? 12 : 8;
                    }
                    else {
                        // In implicit VR this stub knows only the listed tags and calls the rest
                        // UN, whereas fo-dicom takes the VR from its data dictionary.
                        vr = tag.Equals(DicomTag.PixelData) ? "OW" : Array.IndexOf(USTags, tag) >= 0 ? "US" : "UN";
                        length = BitConverter.ToUInt32(data, pos + 4);
                        pos += 8;
                    }
                    if (length == UndefinedLength) {
                        bool pixelData = tag.Equals(DicomTag.PixelData);
                        List<IByteBuffer> fragments = ReadItems(explicitVR && vr != "UN", pixelData);
                        if (pixelData) {
                            dataset?.Add(new DicomFragmentSequence(tag, fragments));
                        }
                    }
                    else {
                        byte[] value = Take(length);
                        // Sequence values, like the undefined-length elements other than pixel
                        // data above, are dropped, so nested items never reach the data set;
                        // fo-dicom keeps them as DicomSequence items.
                        if (vr != "SQ") {
                            dataset?.Add(new DicomElement(tag, vr, value));
                        }
                    }
                }
            }

            // 读条目直到序列结束符 (FFFE,E0DD)；keep 时返回第一项（基本偏移表）之后的片段，否则全部跳过
            private List<IByteBuffer> ReadItems(bool explicitVR, bool keep) {
                List<IByteBuffer> fragments = new List<IByteBuffer>();
                for (int i = 0; ; i++) {
                    ushort element = BitConverter.ToUInt16(data, pos + 2);
                    uint length = BitConverter.ToUInt32(data, pos + 4);
                    pos += 8;
                    if (element == 0xE0DD) {
                        return fragments;
                    }
                    if (length == UndefinedLength) {
                        Read(null, explicitVR, false);
                    }
                    else if (keep && i > 0) {
                        fragments.Add(new MemoryByteBuffer(Take(length)));
                    }
                    else {
                        Take(length);
                    }
                }
            }

            private byte[] Take(uint length) {
                if (length > data.Length - pos) {
                    throw new EndOfStreamException("Value runs past the end of the file.");
                }
                byte[] value = new byte[length];
                Buffer.BlockCopy(data, pos, value, 0, value.Length);
                pos += value.Length;
                return value;
            }
        }
    }

    /// <summary>
    /// 文件不是（合法的）DICOM Part 10 文件时抛出。
    /// </summary>
    public class DicomFileException : Exception {
        internal DicomFileException(string message, Exception innerException = null) : base(message, innerException) {
        }
    }
}
