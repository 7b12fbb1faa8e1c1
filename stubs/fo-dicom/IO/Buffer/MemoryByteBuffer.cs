// 替代 fo-dicom 4 的最小实现（stand-in for fo-dicom, which no registry here serves）: byte buffers.
namespace Dicom.IO.Buffer {
    /// <summary>
    /// 字节缓冲区。
    /// </summary>
    public interface IByteBuffer {
        /// <summary>全部字节</summary>
        byte[] Data { get; }
    }

    /// <summary>
    /// 内存中的字节缓冲区。
    /// </summary>
    public sealed class MemoryByteBuffer : IByteBuffer {
        /// <summary>包装给定字节</summary>
        public MemoryByteBuffer(byte[] data) {
            Data = data;
        }

        /// <summary>全部字节</summary>
        public byte[] Data { get; }
    }
}
