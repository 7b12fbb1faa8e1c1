/*
 * xUnit tests for the rules beneath the routes: register ID format, mapping server codes to DICOM
 * roots, parameter encoding, relative folders, when the dictionary is rebuilt and how bad
 * parameters, unknown exams and non-DICOM files are answered. They share the ServerFixture and its
 * files with JobTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Prinolin.Library;
using Prinolin.Library.Config;
using Prinolin.Library.Encryptor;
using Web.Dicom.Server.Models;
using Xunit;

namespace Web.Dicom.Server.Tests {
    /// <summary>
    /// 功能所依赖的规则、分支与错误路径
    /// </summary>
    [Collection("Server")]
    public class RuleTests {
        private readonly ServerFixture server;

        public RuleTests(ServerFixture server) {
            this.server = server;
        }

        [Fact]
        public void RegisterIDShapeAndServerCodeOfRoots() {
            Assert.True(Register.IsRegisterID("01202608010001"));
            // Letters are allowed in the server code, 2024 has 29 February, and a one-digit serial
            // is enough. The three false cases have no serial, a date that does not exist in 2023,
            // and a hyphen the pattern rejects.
            Assert.True(Register.IsRegisterID("AB202402291"));
            Assert.False(Register.IsRegisterID("0120260801"));
            Assert.False(Register.IsRegisterID("01202302291"));
            Assert.False(Register.IsRegisterID("01-202608011"));
            // Code 03 maps to Root1 because that root's ServerCode attribute is "01,03". Code 05
            // is in no attribute, and with no argument all three roots are returned.
            Assert.Equal(new[] { ServerFixture.Root1 }, Constant.GetDicomRoot(Register.GetServerCode("03202608010001")).Select(root => root.Value));
            Assert.Equal(new[] { ServerFixture.Root2 }, Constant.GetDicomRoot("02").Select(root => root.Value));
            Assert.Empty(Constant.GetDicomRoot("05"));
            Assert.Equal(3, Constant.GetDicomRoot().Count);
            // The 02 ID is found in Root2, which holds two files. Serial 0009 has no folder, and
            // 05 has no root, so both give Code 0.
            JObject other = server.Get("dicom/exists?ty=0&et=0&id=02202608010001");
            Assert.Equal(2, JArray.Parse((string)other["Data"]).Count);
            Assert.Equal(0, (int)server.Get("dicom/exists?ty=0&et=0&id=01202608010009")["Code"]);
            Assert.Equal(0, (int)server.Get("dicom/exists?ty=0&et=0&id=05202608010001")["Code"]);
        }

        [Fact]
        public void ParameterEncodingSurvivesUrl() {
            string value = "a+b/c=d?&e 中文>>>";
            string encrypted = Parameter.Encrypt(value, "$", 3);
            // After escaping, only "$" may change, so apart from "$" the encoded text must contain
            // only unreserved URL characters. It must also decode back after URL decoding.
            Assert.Equal(encrypted, Uri.EscapeDataString(encrypted).Replace("%24", "$"));
            Assert.Equal(value, Parameter.Decrypt(WebUtility.UrlDecode(encrypted), "$", 3));
        }

        [Fact]
        public void RelativeDirectoryOfRegisterAndExam() {
            // The date parts lose their zeros. The last folder is the exam ID when one is given,
            // else the register ID, and an ID that is not a register ID gives null.
            Assert.Equal(Path.Combine("2026", "8", "1", "E1"), Constant.GetRelativeDirectory("01202608010001", "E1"));
            Assert.Equal(Path.Combine("2026", "10", "20", "01202610200001"), Constant.GetRelativeDirectory("01202610200001", null));
            Assert.Null(Constant.GetRelativeDirectory("E1", "E1"));
        }

        [Fact]
        public void DictionaryRebuiltOnlyWhenCompareAndCountChanged() {
            string folder = Path.Combine(ServerFixture.Root1, "2026", "08", "03", "T300");
            string url = "dicom/files?ty=3&eti=2026-08-03&id=" + ServerFixture.Enc("T300");
            ServerFixture.AddDicoms(folder, "1-1");
            Assert.Single(ServerFixture.Names(server.Get(url)));
            ServerFixture.AddDicoms(folder, "1-2");
            // A second file changes the count, so the dictionary must be rebuilt and list two
            // names.
            Assert.Equal(2, ServerFixture.Names(server.Get(url)).Length);
            string old = ServerFixture.SetConfig("Config_Dictionary_Compare", "0");
            try {
                ServerFixture.AddDicoms(folder, "2-1");
                // With Config_Dictionary_Compare at 0, a third file must not change the answer, so
                // the dictionary is not rebuilt.
                Assert.Equal(2, ServerFixture.Names(server.Get(url)).Length);
            }
            finally {
                ServerFixture.SetConfig("Config_Dictionary_Compare", old);
            }
        }

        [Fact]
        public void RoutesCheckTheirParameters() {
            // Month 13 makes this ID fail IsRegisterID.
            string bad = ServerFixture.Enc("01202613010001");
            string a100 = ServerFixture.Enc("A100");
            string x = ServerFixture.Enc("x");
            // Each URL lacks something: an id, a valid date, an eti for ty 2 or 3, or a series.
            // Each must give Code 0 with the parameter-error message.
            foreach (string url in new[] { "dicom/files?ty=0&id=", "dicom/files?ty=0&id=" + bad, "dicom/files?ty=2&id=" + a100, "dicom/files?ty=3&id=" + a100,
                "dicom/thumb?ty=0&id=" + bad + "&series=" + x, "dicom/thumb?ty=0&series=&id=" + a100, "dicom/thumb?ty=3&series=" + x + "&id=" + a100 }) {
                JObject result = server.Get(url);
                Assert.Equal(0, (int)result["Code"]);
                Assert.Equal("参数错误", (string)result["Message"]);
            }
            foreach (string url in new[] { "dicom/file?file=x&id=", "dicom/file?ty=0&id=" + bad + "&file=" + a100 }) {
                // The file route returns no Result on bad input, so a failure shows as HTTP 500.
                Assert.Equal(HttpStatusCode.InternalServerError, server.Client.GetAsync(url).Result.StatusCode);
            }
        }

        [Fact]
        public void ExamIDNotInDatabaseAnswersNoImages() {
            string e404 = ServerFixture.Enc("E404");
            // E404 has no ExamInfo row, so no folder is found and the answer is the no-images
            // message.
            Assert.Equal("影像文件不存在", (string)server.Get("dicom/files?ty=1&id=" + e404)["Message"]);
            Assert.Equal(0, (int)server.Get("dicom/thumb?ty=1&series=" + ServerFixture.Enc("1.2.3.1") + "&id=" + e404)["Code"]);
        }

        [Fact]
        public void FileThatIsNotDicom() {
            string bad = Path.Combine(ServerFixture.Root1, "2026", "8", "1", ServerFixture.RegisterID, "bad.dcm");
            // bad.dcm is plain text, so parsing gives null, and the test route gives 500.
            Assert.Null(Prinolin.Library.Dicom.Dictionary.ToDictionary(bad));
            string url = "dicom/test?ty=0&et=0&id=" + Uri.EscapeDataString(bad);
            Assert.Equal(HttpStatusCode.InternalServerError, server.Client.GetAsync(url).Result.StatusCode);
        }
    }
}
