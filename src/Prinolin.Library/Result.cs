namespace Prinolin.Library {
    /// <summary>
    /// 统一返回结果
    /// </summary>
    public class Result {
        /// <summary>
        /// 状态码 1:成功 0:失败 -1:异常
        /// </summary>
        public int Code { get; set; }
        /// <summary>
        /// 提示信息
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// 数据
        /// </summary>
        public object Data { get; set; }
        /// <summary>
        /// 生成返回结果
        /// </summary>
        /// <param name="code">状态码</param>
        /// <param name="message">提示信息</param>
        /// <param name="data">数据</param>
        /// <returns></returns>
        public static Result Get(int code, string message, object data) {
            return new Result { Code = code, Message = message, Data = data };
        }
    }
}
