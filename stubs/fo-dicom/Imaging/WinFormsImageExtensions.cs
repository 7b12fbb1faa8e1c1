// 替代 fo-dicom 4 的最小实现（stand-in for fo-dicom, which no registry here serves）: IImage to System.Drawing.Bitmap.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Dicom.Imaging {
    /// <summary>
    /// IImage 到 System.Drawing 的转换。
    /// </summary>
    public static class WinFormsImageExtensions {
        /// <summary>复制为新的 32 位 ARGB Bitmap，由调用方释放</summary>
        public static Bitmap AsClonedBitmap(this IImage image) {
            RenderedImage rendered = image as RenderedImage;
            if (rendered == null) {
                throw new ArgumentException("The image was not rendered by DicomImage.", nameof(image));
            }
            Bitmap bitmap = new Bitmap(rendered.Width, rendered.Height, PixelFormat.Format32bppArgb);
            Rectangle rect = new Rectangle(0, 0, rendered.Width, rendered.Height);
            BitmapData bits = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try {
                Marshal.Copy(rendered.Pixels, 0, bits.Scan0, rendered.Pixels.Length);
            }
            finally {
                bitmap.UnlockBits(bits);
            }
            return bitmap;
        }
    }
}
