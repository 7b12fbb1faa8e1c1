/*
 * Posts an object as JSON to a service URL and parses the reply into a Result.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Prinolin.Library {
    /// <summary>
    /// 后台服务调用
    /// </summary>
    internal class Http {
        /// <summary>
        /// 以JSON提交数据，返回服务的Result
        /// </summary>
        /// <param name="url">服务地址</param>
        /// <param name="data">提交数据</param>
        /// <returns></returns>
        public static Result Post(string url, object data) {
            using (WebClient client = new WebClient()) {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                // UploadString throws WebException on connection failures and non-2xx replies; an
                // empty reply body deserializes to null.
                return JsonConvert.DeserializeObject<Result>(client.UploadString(url, "POST", JsonConvert.SerializeObject(data)));
            }
        }
    }
}
