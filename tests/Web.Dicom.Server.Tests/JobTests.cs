/*
 * xUnit tests that call each Web API route through the in-memory client of the shared
 * ServerFixture, using the sample DICOM folders, the config file and the separate log and database
 * process it prepared. The tests share one fixture and files on disk. Several of them first
 * request dicom/files so the dictionary and thumbnails exist before the route under test runs.
 * Tests that change a config entry restore it in a finally block, so later tests see the fixture's
 * values.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Prinolin.Library.Encryptor;
using Xunit;

namespace Web.Dicom.Server.Tests {
    /// <summary>
    /// 每个功能一个测试：经 WebApiConfig.Register 注册的路由
    /// </summary>
    [Collection("Server")]
    public class JobTests {
        private readonly ServerFixture server;
        /// <summary>
        /// The fixture's register ID, encoded the way the routes decode their id parameter: three
        /// rounds of URL-safe Base64 with "$" in place of "=".
        /// </summary>
        private static readonly string Id = ServerFixture.Enc(ServerFixture.RegisterID);

        public JobTests(ServerFixture server) {
            this.server = server;
        }

        [Fact]
        public void StartConfiguresAndConnectsEachRoot() {
            string log = Path.Combine(ServerFixture.Base, "App_Data", "LOG.txt");
            // Application_Start is non-public, so it is invoked by reflection on a new instance.
            // Its results are then read back from App_Data/LOG.txt.
            typeof(WebApiApplication).GetMethod("Application_Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new WebApiApplication(), null);
            string text = File.ReadAllText(log);
            Assert.Contains("Application_Start Successful", text);
            Assert.DoesNotContain("Exception", text);
            // Splitting on the marker gives one more piece than there are matches, so this expects
            // exactly two successful root checks. The fixture configures three roots: two local
            // folders and the unreachable \\nohost share, which is expected to log False with a
            // message.
            Assert.Equal(2, text.Split(new[] { "Result => True" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("Result => False\r\nMessage => ", text);
            Assert.NotNull(System.Web.Http.GlobalConfiguration.Configuration.Routes["DefaultApi"]);
            Assert.NotNull(System.Web.Routing.RouteTable.Routes["Default"]);
        }

        [Fact]
        public void FilesByRegisterIDBuildsDictionaryAndThumbnails() {
            // ty=0 looks up by register ID. The folder also holds bad.dcm and an Image subfolder,
            // yet only the three real DICOM files are expected in the answer.
            JObject result = server.Get("dicom/files?ty=0&id=" + Id);
            Assert.Equal(1, (int)result["Code"]);
            Assert.Equal(new[] { "1-1.dcm", "1-2.dcm", "2-1.dcm" }, ServerFixture.Names(result));
            // The dictionary folder uses zero-padded 08 and 01, unlike the DICOM root's 8 and 1.
            string dictionary = Path.Combine(ServerFixture.Base, "App_Data", "Dictionary", "2026", "08", "01", ServerFixture.RegisterID);
            Assert.True(File.Exists(Path.Combine(dictionary, ServerFixture.RegisterID + ".xml")));
            foreach (string series in new[] { "1.2.3.1", "1.2.3.2" }) {
                using (Image thumb = Image.FromFile(Path.Combine(dictionary, series + ".jpg"))) {
                    Assert.Equal(128, thumb.Width);
                }
            }
            // A second request for the same ID must list the same names, and its Data must not
            // contain the text Path.
            JObject cached = server.Get("dicom/files?ty=0&id=" + Id);
            Assert.Equal(ServerFixture.Names(result), ServerFixture.Names(cached));
            Assert.DoesNotContain("Path", (string)cached["Data"]);
        }

        [Fact]
        public void FilesByRegisterIDFromIniFirst() {
            string old = ServerFixture.SetConfig("Config_Dictioanry_IniFirst", "1");
            try {
                // With IniFirst on, the study is read from filedic/uiddic.ini. Series UIDs come
                // from the [se…] section names, and the size 1182 is the seventh "|"-separated
                // field of the fl1-2.dcm line.
                JObject result = server.Get("dicom/files?ty=0&id=" + ServerFixture.Enc("01202608020001"));
                JToken study = JToken.Parse((string)result["Data"])[0]["Study"];
                Assert.Equal("1.2.3", (string)study["StudyUID"]);
                Assert.Equal(new[] { "1.2.3.1", "1.2.3.2" }, study["Series"].Select(s => (string)s["SeriesUID"]));
                Assert.Equal("1182", (string)study["Series"][0]["Instance"][1]["Size"]);
                Assert.True(File.Exists(Path.Combine(ServerFixture.Base, "App_Data", "Dictionary", "2026", "08", "02", "01202608020001", "1.2.3.2.jpg")));
            }
            finally {
                ServerFixture.SetConfig("Config_Dictioanry_IniFirst", old);
            }
        }

        [Theory]
        [InlineData("1", "E001", null)]
        [InlineData("2", "A100", "2026-08-01")]
        [InlineData("3", "T200", "2026-08-01 10:30:00")]
        public void FilesAndFileByExamAccessionAndTime(string ty, string id, string eti) {
            // ty 1 finds E001 through the ExamInfo row the fixture inserted. ty 2 and 3 find the
            // A100 and T200 folders under 2026/08/01 by date or time. With eti null, the query
            // ends in an empty "&eti=".
            string query = "?ty=" + ty + "&id=" + ServerFixture.Enc(id) + "&eti=" + eti;
            JObject result = server.Get("dicom/files" + query);
            Assert.Equal(new[] { "1-1.dcm", "1-2.dcm", "2-1.dcm" }, ServerFixture.Names(result));
            // The downloaded bytes must match the sample file exactly, so the route must return
            // the raw file.
            byte[] file = server.Client.GetByteArrayAsync("dicom/file" + query + "&file=" + ServerFixture.Enc("2-1.dcm")).Result;
            Assert.Equal(File.ReadAllBytes(Path.Combine(ServerFixture.Base, "Data", "2-1.dcm")), file);
        }

        [Theory]
        [InlineData("0")]
        [InlineData("1")]
        public void FileByRegisterIDFromDictionaryOrFolder(string iniFirst) {
            string old = ServerFixture.SetConfig("Config_Dictioanry_IniFirst", iniFirst);
            try {
                // The files request first builds the dictionary, so the file route can be checked
                // both with IniFirst on and off. The file request itself carries no ty.
                server.Get("dicom/files?ty=0&id=" + Id);
                byte[] file = server.Client.GetByteArrayAsync("dicom/file?id=" + Id + "&file=" + ServerFixture.Enc("1-2.dcm")).Result;
                Assert.Equal(File.ReadAllBytes(Path.Combine(ServerFixture.Base, "Data", "1-2.dcm")), file);
            }
            finally {
                ServerFixture.SetConfig("Config_Dictioanry_IniFirst", old);
            }
        }

        [Fact]
        public void ImageFromImageFolder() {
            server.Get("dicom/files?ty=0&id=" + Id);
            // The Image subfolder holds 1-2.jpg, whose text content is returned as is. 1-1 has no
            // image, and 9-9 does not exist. Both must give the server's plain error text instead
            // of a Result.
            string image = server.Client.GetStringAsync("dicom/image?ty=0&id=" + Id + "&file=" + ServerFixture.Enc("1-2.dcm")).Result;
            Assert.Equal("jpeg 1-2", image);
            foreach (string missing in new[] { "1-1.dcm", "9-9.dcm" }) {
                string url = "dicom/image?ty=0&id=" + Id + "&file=" + ServerFixture.Enc(missing);
                Assert.Equal("服务端异常", server.Client.GetAsync(url).Result.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void ThumbOfSeriesAsDataUri() {
            server.Get("dicom/files?ty=0&id=" + Id);
            JObject result = server.Get("dicom/thumb?ty=0&id=" + Id + "&series=" + ServerFixture.Enc("1.2.3.2"));
            string data = (string)result["Data"];
            Assert.StartsWith("data:image/jpg;base64,", data);
            // 22 is the length of the "data:image/jpg;base64," prefix. Removing it leaves the
            // Base64 of the JPEG thumbnail.
            using (Image thumb = Image.FromStream(new MemoryStream(Convert.FromBase64String(data.Substring(22))))) {
                Assert.Equal(96, thumb.Height);
            }
            // An unknown series UID gives Code 0 rather than an exception.
            Assert.Equal(0, (int)server.Get("dicom/thumb?ty=0&id=" + Id + "&series=" + ServerFixture.Enc("9.9"))["Code"]);
        }

        [Theory]
        [InlineData("0")]
        [InlineData("1")]
        [InlineData("2")]
        [InlineData("3")]
        [InlineData("4")]
        public void ExistsDecryptsIdByType(string et) {
            string id = ServerFixture.RegisterID;
            // Indexed by et. 0 is plain text, 1 is Base64, 2 is the Parameter encoding, 3 is AES
            // with the fixture's private key and the configured vector, and 4 is RSA with the
            // public key, which the server reverses with the configured private key.
            string[] encrypted = {
                id, Base64.Encrypt(id), ServerFixture.Enc(id),
                AES.Encrypt(id, server.PrivateKey, "Web.Dicom.Server"), RSA.Encrypt(server.PublicKey, id)
            };
            // Escaped because Base64 and cipher text can contain "+", "/" and "=", which would be
            // changed in a query string.
            JObject result = server.Get("dicom/exists?ty=0&et=" + et + "&id=" + Uri.EscapeDataString(encrypted[int.Parse(et)]));
            Assert.Equal(1, (int)result["Code"]);
            // Data is a JSON string. It must list four entries for the register folder.
            Assert.Equal(4, JArray.Parse((string)result["Data"]).Count);
        }

        [Fact]
        public void ExistsDecryptsIdEncryptedByConstant() {
            // Sets Constant's private static Security_Decrypt field to null by reflection. After
            // that, an ID encrypted by Constant.Encrypt with type 3 must still be accepted.
            typeof(Web.Dicom.Server.Models.Constant).GetField("Security_Decrypt", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            string id = Web.Dicom.Server.Models.Constant.Encrypt(ServerFixture.RegisterID, "3");
            Assert.Equal(1, (int)server.Get("dicom/exists?ty=0&et=3&id=" + Uri.EscapeDataString(id))["Code"]);
        }

        [Fact]
        public void TestAnswersFirstFragment() {
            // dicom/test takes a full file path as its id. For the compressed sample, the answer
            // must be the first fragment, from the JPEG start marker FFD8 to the end marker FFD9.
            string folder = Path.Combine(ServerFixture.Root1, "test");
            ServerFixture.AddDicoms(folder, "jpeg", "1-1");
            byte[] fragment = server.Client.GetByteArrayAsync("dicom/test?ty=0&et=0&id=" + Uri.EscapeDataString(Path.Combine(folder, "jpeg.dcm"))).Result;
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, fragment.Take(2));
            Assert.Equal(new byte[] { 0xFF, 0xD9 }, fragment.Skip(fragment.Length - 2));
            // 未压缩：全部像素数据（12 x 16 RGB）
            byte[] dicom = File.ReadAllBytes(Path.Combine(folder, "1-1.dcm"));
            byte[] pixels = server.Client.GetByteArrayAsync("dicom/test?ty=0&et=0&id=" + Uri.EscapeDataString(Path.Combine(folder, "1-1.dcm"))).Result;
            // 12 × 16 pixels × 3 bytes = 576, the last 576 bytes of the uncompressed sample file.
            Assert.Equal(dicom.Skip(dicom.Length - 576), pixels);
            // DICOM 根目录之外的文件
            string outside = "dicom/test?ty=0&et=0&id=" + Uri.EscapeDataString(Path.Combine(ServerFixture.Base, "Data", "jpeg.dcm"));
            // A path outside every configured DICOM root must give 403.
            Assert.Equal(HttpStatusCode.Forbidden, server.Client.GetAsync(outside).Result.StatusCode);
        }

        [Fact]
        public void CompressAddZipsDicomsAndViewerAndDeletesExpired() {
            string compress = Path.Combine(ServerFixture.Work, "Compress");
            string expired = Path.Combine(compress, "expired.zip");
            File.WriteAllText(expired, "old");
            // Eight days old, past the 7 retention days in the config, so compress/add must delete
            // it.
            File.SetCreationTime(expired, DateTime.Now.AddDays(-8));
            File.SetLastWriteTime(expired, DateTime.Now.AddDays(-8));
            JObject result = server.Get("compress/add?rc=" + ServerFixture.RegisterID + "&pn=Zhang&eid=");
            Assert.Equal(1, (int)result["Code"]);
            Assert.False(File.Exists(expired));
            // The archive is named by the MD5 of "<patient name>_<register ID>". Each entry name
            // has its first folder removed before it is compared, so the test checks the viewer's
            // index.html and the DICOM file under 2026/8/1/<ID>.
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(compress, MD5.Encrypt("Zhang_" + ServerFixture.RegisterID) + ".zip"))) {
                string[] names = zip.Entries.Select(entry => entry.FullName.Substring(entry.FullName.IndexOf('/') + 1)).ToArray();
                Assert.Contains("index.html", names);
                Assert.Contains("2026/8/1/" + ServerFixture.RegisterID + "/2-1.dcm", names);
            }
        }

        [Fact]
        public void CompressGetAnswersDownloadAddress() {
            server.Get("compress/add?rc=" + ServerFixture.RegisterID + "&pn=Li&eid=");
            JObject result = server.Get("compress/get?rc=" + ServerFixture.RegisterID + "&pn=Li");
            Assert.Equal(1, (int)result["Code"]);
            // The address is Config_Path_Download, then "/", the MD5 name and ".zip". Wang never
            // had an archive made, so that request gives Code 0.
            Assert.Equal("http://127.0.0.1/Download/" + MD5.Encrypt("Li_" + ServerFixture.RegisterID) + ".zip", (string)result["Data"]);
            Assert.Equal(0, (int)server.Get("compress/get?rc=" + ServerFixture.RegisterID + "&pn=Wang")["Code"]);
        }

        [Fact]
        public void ErrorAnswersMinusOneAndReachesLogService() {
            // With ty=3, the time "x" cannot be used. The route must answer -1, and the request
            // URL must reach the log process's log.txt through Config_Server_Log.
            JObject result = server.Get("dicom/files?ty=3&eti=x&id=" + ServerFixture.Enc("T200"));
            Assert.Equal(-1, (int)result["Code"]);
            Assert.Contains("dicom/files?ty=3", File.ReadAllText(ServerFixture.ServiceLog));
        }
    }
}
