/*
 * Holds compression settings filled by Constant.GetCompressConfig. The defaults apply when a
 * setting is never assigned, and Expire defaults to seven.
 */
using System.Collections.Generic;

namespace Web.Dicom.Server.Models {
    public class CompressConfig {
        public List<string> DicomPath { get; set; } = new List<string>();
        public string ViewerPath { get; set; } = string.Empty;
        public string UncompressPath { get; set; } = string.Empty;
        public string CompressPath { get; set; } = string.Empty;
        public string DownloadPath { get; set; } = string.Empty;
        public string CompressType { get; set; } = string.Empty;
        public int Expire { get; set; } = 7;
    }
}
