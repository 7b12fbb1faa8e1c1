/*
 * Sends an error record to a logging service through Http.Post and never lets the logging itself
 * fail the caller.
 */
using System;

namespace Prinolin.Library {
    /// <summary>
    /// 日志服务
    /// </summary>
    public class Log {
        /// <summary>
        /// 记录错误日志，日志服务不可用时不影响调用方
        /// </summary>
        /// <param name="url">日志服务地址（/log/add）</param>
        /// <param name="application">应用名称</param>
        /// <param name="function">方法</param>
        /// <param name="parameter">参数</param>
        /// <param name="message">提示信息</param>
        /// <param name="exceptionMessage">异常信息</param>
        /// <param name="stackTrace">堆栈</param>
        /// <param name="extra">附加信息</param>
        public static void Error(string url, string application, string function, string parameter, string message, string exceptionMessage, string stackTrace, string extra) {
            // A null or empty URL turns logging off without any request.
            if (string.IsNullOrEmpty(url)) {
                return;
            }
            try {
                // The reply is ignored, so a service that answers with a failed Result counts the
                // same as success; only exceptions are caught below.
                Http.Post(url, new {
                    Application = application,
                    Function = function,
                    Parameter = parameter,
                    Message = message,
                    ExceptionMessage = exceptionMessage,
                    StackTrace = stackTrace,
                    Extra = extra
                });
            }
            catch (Exception) {
                // 日志服务异常不影响业务
            }
        }
    }
}
