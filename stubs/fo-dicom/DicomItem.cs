// 替代 fo-dicom 4 的最小实现（stand-in for fo-dicom, which no registry here serves）: data set items.
using System.Collections.Generic;
using Dicom.IO.Buffer;

namespace Dicom {
    /// <summary>
    /// 数据集中的一项。
    /// </summary>
    public abstract class DicomItem {
        /// <summary>以标签创建</summary>
        protected DicomItem(DicomTag tag) {
            Tag = tag;
        }

        /// <summary>标签</summary>
        public DicomTag Tag { get; }
    }

    /// <summary>
    /// 普通元素：值表示 (VR) 和原始值字节。
    /// </summary>
    public class DicomElement : DicomItem {
        internal DicomElement(DicomTag tag, string vr, byte[] value) : base(tag) {
            Vr = vr;
            Value = value;
        }

        /// <summary>
        /// fo-dicom gives the VR as a DicomVR; this stub keeps a string.
        /// </summary>
        internal string Vr { get; }

        internal byte[] Value { get; }

        /// <summary>值的字节</summary>
        public IByteBuffer Buffer => new MemoryByteBuffer(Value);
    }

    /// <summary>
    /// 封装（压缩）像素数据：基本偏移表之后的各个片段。
    /// </summary>
    public class DicomFragmentSequence : DicomItem {
        internal DicomFragmentSequence(DicomTag tag, IList<IByteBuffer> fragments) : base(tag) {
            Fragments = fragments;
        }

        /// <summary>片段（不含基本偏移表）</summary>
        public IList<IByteBuffer> Fragments { get; }
    }
}
