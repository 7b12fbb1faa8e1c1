// 替代 fo-dicom 4 的最小实现（stand-in for fo-dicom, which no registry here serves）: rendering of uncompressed pixel data.
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Dicom.Imaging {
    /// <summary>
    /// DICOM 图像；只渲染未压缩的 8/16 位单色和 8 位 RGB。
    /// </summary>
    public class DicomImage {
        private readonly DicomFile file;

        /// <summary>打开 DICOM 文件</summary>
        public DicomImage(string fileName) {
            file = DicomFile.Open(fileName);
        }

        /// <summary>渲染第 frame 帧（从 0 起）；压缩的像素数据抛出 NotSupportedException</summary>
        public IImage RenderImage(int frame = 0) {
            DicomDataset dataset = file.Dataset;
            DicomItem pixelData = dataset.GetDicomItem<DicomItem>(DicomTag.PixelData);
            if (pixelData == null) {
                throw new InvalidOperationException("No pixel data.");
            }
            if (pixelData is DicomFragmentSequence) {
                // Encapsulated (compressed) pixel data always throws here, whereas fo-dicom
                // decodes it when a matching codec is available.
                throw new NotSupportedException("Compressed pixel data is not decoded (transfer syntax " + file.TransferSyntax + ").");
            }
            byte[] data = ((DicomElement)pixelData).Value;
            int rows = dataset.GetSingleValueOrDefault(DicomTag.Rows, 0);
            int columns = dataset.GetSingleValueOrDefault(DicomTag.Columns, 0);
            int samples = dataset.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, 1);
            int bits = dataset.GetSingleValueOrDefault(DicomTag.BitsAllocated, 8);
            string photometric = dataset.GetSingleValueOrDefault(DicomTag.PhotometricInterpretation, string.Empty).Trim();
            if (frame < 0 || frame >= dataset.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1)) {
                throw new ArgumentOutOfRangeException(nameof(frame));
            }
            int count = rows * columns;
            int frameSize = count * samples * bits / 8;
            if (count == 0 || (long)(frame + 1) * frameSize > data.Length) {
                throw new InvalidDataException("Pixel data is too short.");
            }
            int offset = frame * frameSize;
            int[] argb;
            if (samples == 1 && (bits == 8 || bits == 16) && photometric.StartsWith("MONOCHROME")) {
                argb = RenderMonochrome(dataset, data, offset, count, bits, photometric == "MONOCHROME1");
            }
            else if (samples == 3 && bits == 8 && photometric == "RGB") {
                argb = RenderRgb(data, offset, count, dataset.GetSingleValueOrDefault(DicomTag.PlanarConfiguration, 0) == 1);
            }
            else {
                // Other formats such as palette color or YBR throw here, whereas fo-dicom renders
                // them.
                throw new NotSupportedException("Unsupported pixel format: " + photometric + ", " + samples + " x " + bits + " bits.");
            }
            return new RenderedImage(columns, rows, argb);
        }

        // 重缩放后按窗位/窗宽（没有时按本帧最小..最大值）映射到灰度；MONOCHROME1 反相
        private static int[] RenderMonochrome(DicomDataset dataset, byte[] data, int offset, int count, int bits, bool invert) {
            int mask = (1 << Math.Min(dataset.GetSingleValueOrDefault(DicomTag.BitsStored, bits), bits)) - 1;
            bool signed = dataset.GetSingleValueOrDefault(DicomTag.PixelRepresentation, 0) == 1;
            double slope = dataset.GetNumber(DicomTag.RescaleSlope, 1);
            double intercept = dataset.GetNumber(DicomTag.RescaleIntercept, 0);
            double[] values = new double[count];
            for (int i = 0; i < count; i++) {
                int raw = (bits == 8 ? data[offset + i] : BitConverter.ToUInt16(data, offset + 2 * i)) & mask;
                values[i] = (signed && raw > mask >> 1 ? raw - mask - 1 : raw) * slope + intercept;
            }
            double center = dataset.GetNumber(DicomTag.WindowCenter, double.NaN);
            double width = dataset.GetNumber(DicomTag.WindowWidth, 0);
            bool windowed = width > 0 && !double.IsNaN(center);
            double min = windowed ? center - width / 2 : values.Min();
            double max = windowed ? center + width / 2 : values.Max();
            int[] argb = new int[count];
            for (int i = 0; i < count; i++) {
                double level = max > min ? Math.Min(Math.Max((values[i] - min) / (max - min), 0), 1) : 0;
                int grey = (int)Math.Round((invert ? 1 - level : level) * 255);
                argb[i] = Color.FromArgb(grey, grey, grey).ToArgb();
            }
            return argb;
        }

        // 平面配置 0 为 RGBRGB...，1 为 RR..GG..BB..
        private static int[] RenderRgb(byte[] data, int offset, int count, bool planar) {
            int step = planar ? 1 : 3;
            int plane = planar ? count : 1;
            int[] argb = new int[count];
            for (int i = 0; i < count; i++) {
                int p = offset + i * step;
                argb[i] = Color.FromArgb(data[p], data[p + plane], data[p + 2 * plane]).ToArgb();
            }
            return argb;
        }
    }

    /// <summary>
    /// 渲染出的图像。
    /// </summary>
    public interface IImage {
    }

    // 按行排列的 ARGB 像素
    internal sealed class RenderedImage : IImage {
        /// <summary>
        /// The pixels stay in internal properties and IImage has no members, so callers outside the
        /// stub cannot read the result, unlike fo-dicom's IImage, which converts through
        /// As&lt;T&gt;().
        /// </summary>
        internal RenderedImage(int width, int height, int[] pixels) {
            Width = width;
            Height = height;
            Pixels = pixels;
        }

        internal int Width { get; }

        internal int Height { get; }

        internal int[] Pixels { get; }
    }
}
