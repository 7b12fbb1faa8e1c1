/*
 * Checks that the configured storage root is reachable, running net use for a UNC path that is not
 * yet visible, and reports success as Code 1 and failure as Code 0 with a message.
 */
using System;
using System.Diagnostics;
using System.IO;
using Prinolin.Library.Config;

namespace Prinolin.Library {
    /// <summary>
    /// 网络映射
    /// </summary>
    public class Netuse {
        /// <summary>
        /// 连接DICOM存储根目录：本地目录存在即可，网络共享（\\server\share）以 net use 连接
        /// </summary>
        /// <param name="root">存储根目录配置</param>
        /// <param name="logFile">日志文件</param>
        /// <returns></returns>
        public static Result Connect(Xml root, string logFile) {
            if (Directory.Exists(root.Value)) {
                return Result.Get(1, null, null);
            }
            if (!root.Value.StartsWith(@"\\")) {
                return Result.Get(0, "目录不存在: " + root.Value, null);
            }
            try {
                string[] names = root.Value.TrimStart('\\').Split('\\');
                // Keeps only server and share: \\srv\dicom\ct\a becomes \\srv\dicom, and a bare
                // \\srv stays \\srv.
                string share = @"\\" + names[0] + (names.Length > 1 ? @"\" + names[1] : string.Empty);
                ProcessStartInfo info = new ProcessStartInfo("net", "use " + share) {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (Process process = Process.Start(info)) {
                    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    // Each attempt appends the command and its output to logFile; if writing that
                    // log throws, the catch below reports failure even when net use succeeded.
                    File.AppendAllText(logFile, "\r\nnet use " + share + "\r\n" + output);
                    return process.ExitCode == 0 ? Result.Get(1, null, null) : Result.Get(0, output.Trim(), null);
                }
            }
            catch (Exception ex) {
                return Result.Get(0, ex.Message, null);
            }
        }
    }
}
