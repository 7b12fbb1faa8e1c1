/*
 * Serves DICOM data to image viewers over HTTP. It lists a study's files, streams single DICOM or
 * derived image files, returns series thumbnails as data URIs and reports whether a register ID
 * has images. Incoming identifiers go through Parameter.Decrypt, or Constant.Decrypt in exists,
 * before DictionaryHelper resolves them to names and streams. The ty value picks the lookup in
 * most endpoints: "0" register ID, "1" exam ID, "2" query/retrieve and "3" exam time, with the
 * last two also needing eti. JSON endpoints return a serialized Result, and stream endpoints
 * answer 500 with a fixed body on any failure.
 */
using Dicom;
using Dicom.IO.Buffer;
using Web.Dicom.Server.Models;
using Prinolin.Library;
using Prinolin.Library.Encryptor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using Image = System.Drawing.Image;

namespace Web.Dicom.Server.Controllers
{
    /// <summary>
    /// The routes under dicom/ are files, file, image, thumb, exists and test.
    /// </summary>
    [RoutePrefix("dicom")]
    public class DicomController : ApiController
    {
        /// <summary>
        /// 读取文件
        /// </summary>
        /// <param name="ty">类型 0挂号，1检查</param>
        [HttpGet]
        [Route("files")]
        public string GetFiles(string id, string ty, string eti = null)
        {
            try
            {
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(ty))
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(Result.Get(0, "参数错误", null));
                }
                id = Parameter.Decrypt(id, "$", 3);
                // Only ty "0" format-checks the decrypted id; other types pass it straight to
                // their lookup.
                if (ty == "0" && !Register.IsRegisterID(id))
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(Result.Get(0, "参数错误", null));
                }
                string resultValue = null;
                // Any ty other than "1", "2" or "3" falls through to the register-ID lookup. An
                // unknown type therefore behaves like "0" but skips the IsRegisterID check above.
                if (ty == "1")
                {
                    resultValue = DictionaryHelper.GetDictionaryByExamID(id);
                }
                else if (ty == "2")
                {
                    // Types "2" and "3" also need eti, and without it the request is rejected
                    // before any lookup.
                    if (string.IsNullOrEmpty(eti))
                        return Newtonsoft.Json.JsonConvert.SerializeObject(Result.Get(0, "参数错误", null));

                    resultValue = DictionaryHelper.GetDictionaryByQueryRetrieve(id, eti);
                }
                else if (ty == "3")
                {
                    if (string.IsNullOrEmpty(eti))
                        return Newtonsoft.Json.JsonConvert.SerializeObject(Result.Get(0, "参数错误", null));

                    resultValue = DictionaryHelper.GetDictionaryByExamTime(eti, id);
                }
                else
                {
                    resultValue = DictionaryHelper.GetDictionaryByRegisterID(id);
                }
                // An empty lookup result is reported as missing images with status 0, not as an
                // exception.
                if (string.IsNullOrEmpty(resultValue))
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(Result.Get(0, "影像文件不存在", null));
                }
                return Newtonsoft.Json.JsonConvert.SerializeObject(Result.Get(1, null, resultValue));
            }
            catch (Exception e)
            {
                // id holds the decrypted value if decryption already ran, otherwise the raw input.
                return Newtonsoft.Json.JsonConvert.SerializeObject(Constant.ExceptionHandler(e, id, Request.RequestUri.AbsoluteUri));
            }
        }

        /// <summary>
        /// 打开文件
        /// </summary>
        [HttpGet]
        [Route("file")]
        public HttpResponseMessage GetFile(string id, string file, string ty = "0", string eti = null)
        {
            try
            {
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(file) || string.IsNullOrEmpty(ty))
                {
                    // Validation failures are thrown so that they share the catch path. That path
                    // always answers 500 with a fixed body instead of a JSON Result.
                    throw new ArgumentException("参数错误");
                }

                string fileName = null;

                id = Parameter.Decrypt(id, "$", 3);
                file = Parameter.Decrypt(file, "$", 3);
                if (ty == "0" && !Register.IsRegisterID(id))
                {
                    throw new ArgumentException("参数错误");
                }
                if (ty == "1")
                {
                    fileName = DictionaryHelper.GetDicomNameByExamID(id, file);
                }
                else if (ty == "2")
                {
                    fileName = DictionaryHelper.GetDicomNameByQueryRetrieve(id, eti, file);
                }
                else if (ty == "3")
                {
                    fileName = DictionaryHelper.GetDicomNameByExamTime(eti, id, file);
                }
                else if (Constant.GetIniFirst() == "1")
                {
                    fileName = DictionaryHelper.GetDicomName(id, file);
                }
                else
                {
                    fileName = DictionaryHelper.GetDicomNameFromDictionary(id, file);
                }
                if (string.IsNullOrEmpty(fileName))
                {
                    throw new Exception("服务端异常");
                }

                // A null stream, like an empty name, is turned into an exception, so the caller
                // gets the same 500 response.
                StreamContent dicomStream = DictionaryHelper.GetDicom(fileName);
                if (dicomStream == null)
                {
                    throw new Exception("服务端异常");
                }
                HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = dicomStream;
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                return response;
            }
            catch (Exception e)
            {
                // Logs id and file as a JSON object, in their decrypted form if decryption got
                // that far, before building the error response.
                Constant.ExceptionHandler(e, Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    Id = id,
                    File = file
                }), Request.RequestUri.AbsoluteUri);
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                result.Content = new StreamContent(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("服务端异常")));
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                return result;
            }
        }

        /// <summary>
        /// 打开Image文件
        /// </summary>
        [HttpGet]
        [Route("image")]
        public HttpResponseMessage GetImage(string id, string file, string ty)
        {
            try
            {
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(file))
                {
                    throw new ArgumentException("参数错误");
                }
                id = Parameter.Decrypt(id, "$", 3);
                file = Parameter.Decrypt(file, "$", 3);
                // The name always comes from the dictionary lookup, whatever ty holds.
                string fileName = DictionaryHelper.GetImageNameFromDictionary(id, file);
                if (string.IsNullOrEmpty(fileName))
                {
                    throw new Exception("服务端异常");
                }
                // Swaps the extension for Constant.Type_File_Dicom_Image and keeps the dot. For
                // "a/b.dcm" the kept prefix is "a/b.", and the constant is appended. With no dot,
                // LastIndexOf returns -1, the prefix is empty, and only the constant remains.
                fileName = fileName.Substring(0, fileName.LastIndexOf('.') + 1) + Constant.Type_File_Dicom_Image;
                StreamContent imageStream = DictionaryHelper.GetDicom(fileName);
                if (imageStream == null)
                {
                    throw new Exception("服务端异常");
                }
                HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = imageStream;
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                return response;
            }
            catch (Exception e)
            {
                Constant.ExceptionHandler(e, Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    Id = id,
                    File = file
                }), Request.RequestUri.AbsoluteUri);
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                result.Content = new StreamContent(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("服务端异常")));
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                return result;
            }
        }

        /// <summary>
        /// 打开缩略图
        /// </summary>
        [HttpGet]
        [Route("thumb")]
        public string GetThumb(string id, string series, string ty, string eti = null)
        {
            // Declared outside the try so the catch can assign the Result built by the exception
            // handler.
            Result result = null;
            try
            {
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(series))
                {
                    result = Result.Get(0, "参数错误", null);
                    return Newtonsoft.Json.JsonConvert.SerializeObject(result);
                }
                id = Parameter.Decrypt(id, "$", 3);
                series = Parameter.Decrypt(series, "$", 3);
                if (ty == "0" && !Register.IsRegisterID(id))
                {
                    result = Result.Get(0, "参数错误", null);
                    return Newtonsoft.Json.JsonConvert.SerializeObject(result);
                }
                string resultValue = null;
                // Only "1" and "3" have their own thumbnail lookups. "0", "2" and any other value
                // use the register-ID lookup, and only "0" gets the format check.
                if (ty == "1")
                {
                    resultValue = DictionaryHelper.GetThumbNameByExamID(id, series);
                }
                else if (ty == "3")
                {
                    if (string.IsNullOrEmpty(eti))
                    {
                        result = Result.Get(0, "参数错误", null);
                        return Newtonsoft.Json.JsonConvert.SerializeObject(result);
                    }

                    resultValue = DictionaryHelper.GetThumbNameByExamTime(eti, id, series);
                }
                else
                {
                    resultValue = DictionaryHelper.GetThumbNameByRegisterID(id, series);
                }

                // The thumbnail text is placed after a data:image/jpg;base64, prefix so a browser
                // can show it directly. An empty thumbnail gives status 0 with no message.
                string thumb = DictionaryHelper.GetThumb(resultValue);
                if (string.IsNullOrEmpty(thumb))
                {
                    result = Result.Get(0, null, null);
                    return Newtonsoft.Json.JsonConvert.SerializeObject(result);
                }
                result = Result.Get(1, null, "data:image/jpg;base64," + thumb);
                return Newtonsoft.Json.JsonConvert.SerializeObject(result);
            }
            catch (Exception e)
            {
                result = Constant.ExceptionHandler(e, Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    Id = id,
                    Series = series
                }), Request.RequestUri.AbsoluteUri);
                return Newtonsoft.Json.JsonConvert.SerializeObject(result);
            }
        }

        /// <summary>
        /// 查看关联检查是否有影像
        /// </summary>
        [HttpGet]
        [Route("exists")]
        public Result HasDicoms(string id, string et, string ty)
        {
            // Unlike the other endpoints, the id is decoded with Constant.Decrypt using et, and
            // only ty "0" is accepted. The Result is returned as an object for Web API to
            // serialize, and exceptions are not caught here.
            id = Constant.Decrypt(id, et);
            if (!"0".Equals(ty))
            {
                return Result.Get(0, "暂不支持此种类型参数", null);
            }
            List<string> dcmPaths = DictionaryHelper.GetDicomNameListByRegisterID(id);
            // An empty list means status 0. Otherwise the names are serialized to a JSON string
            // and carried as the Result data.
            if (dcmPaths.Count < 1)
            {
                return Result.Get(0, "未查询到您的影像信息", null);
            }
            return Result.Get(1, null, JsonConvert.SerializeObject(dcmPaths));
        }

        /// <summary>
        /// Takes a file path in id instead of a lookup key and returns that file's raw pixel-data
        /// bytes. The file must lie under a configured DICOM root, otherwise the answer is 403
        /// Forbidden.
        /// </summary>
        [HttpGet]
        [Route("test")]
        public HttpResponseMessage Test(string id, string ty, string et)
        {
            // GetFullPath resolves segments such as "..". The result must start with a configured
            // root plus a trailing separator, so root D:\dcm accepts D:\dcm\a.dcm but not
            // D:\dcm2\a.dcm. The comparison is ordinal and therefore case-sensitive.
            string fileName = Path.GetFullPath(id);
            //只打开DICOM根目录下的文件
            if (!Constant.GetDicomRoot().Exists(root => fileName.StartsWith(Path.GetFullPath(root.Value).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal)))
            {
                return new HttpResponseMessage(HttpStatusCode.Forbidden);
            }
            DicomFile dicomFile = DicomFile.Open(fileName);
            // Encapsulated pixel data is a fragment sequence, and only its first fragment's bytes
            // are sent. Native pixel data is sent as its whole buffer in one block.
            DicomItem pixelData = dicomFile.Dataset.GetDicomItem<DicomItem>(DicomTag.PixelData);
            //未压缩的像素数据不是片段序列
            byte[] bytes = pixelData is DicomFragmentSequence fragments ? fragments.Fragments[0].Data : (pixelData as DicomElement).Buffer.Data;

            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StreamContent(new MemoryStream(bytes));
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return response;
        }
    }
}
