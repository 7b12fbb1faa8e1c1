/*
 * Builds, once for all tests in the "Server" collection, a fresh work folder of sample DICOM
 * trees, an App_Data/Config.xml pointing at them, and a separate log and database process on a
 * free port. It also builds an in-memory Web API client, and tests run one at a time because of
 * the assembly attribute. The constructor order matters: the files come first, then the process
 * must be listening before Query creates the ExamInfo table, and the Web API is built last. Static
 * helpers copy samples, change config entries, encode IDs and pick names out of Result data.
 * Dispose stops the client and the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Web.Http;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prinolin.Library.Encryptor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Web.Dicom.Server.Tests {
    /// <summary>
    /// 测试环境：App_Data/Config.xml、DICOM 根目录与示例文件、日志/数据库服务替代程序、内存中的 Web API
    /// </summary>
    public class ServerFixture : IDisposable {
        public static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Work = Path.Combine(Base, "work");
        public static readonly string Root1 = Path.Combine(Work, "Root1");
        public static readonly string Root2 = Path.Combine(Work, "Root2");
        public static readonly string ServiceLog = Path.Combine(Work, "services", "log.txt");
        public const string RegisterID = "01202608010001";
        public readonly string PublicKey, PrivateKey, Server;
        public readonly HttpClient Client;
        /// <summary>
        /// The log and database process. It is killed in Dispose.
        /// </summary>
        private readonly Process services;

        public ServerFixture() {
            // Work and App_Data are deleted first, so a run starts without files, dictionaries or
            // config left by an earlier run.
            foreach (string dir in new[] { Work, Path.Combine(Base, "App_Data") }) {
                if (Directory.Exists(dir)) {
                    Directory.Delete(dir, true);
                }
            }
            // 按登记号（含一个非 DICOM 文件与图片）、uiddic.ini、检查号、accession、检查时间
            string register = Path.Combine(Root1, "2026", "8", "1", RegisterID);
            AddDicoms(register, "1-1", "1-2", "2-1");
            File.WriteAllText(Path.Combine(register, "bad.dcm"), "not dicom");
            Directory.CreateDirectory(Path.Combine(register, "Image"));
            File.WriteAllText(Path.Combine(register, "Image", "1-2.jpg"), "jpeg 1-2");
            // This folder answers from uiddic.ini. Each fl line lists a file name and
            // "|"-separated fields whose last field the tests read as the size.
            string ini = Path.Combine(Root1, "2026", "8", "2", "01202608020001");
            AddDicoms(ini, "1-1", "1-2", "2-1");
            Directory.CreateDirectory(Path.Combine(ini, "filedic"));
            File.WriteAllLines(Path.Combine(ini, "filedic", "uiddic.ini"), new[] {
                "[se1.2.3.1]", "study=1.2.3", "fl1-1.dcm=a|1|b|c|d|e|1182", "fl1-2.dcm=a|2|b|c|d|e|1182",
                "[se1.2.3.2]", "study=1.2.3", "fl2-1.dcm=a|1|b|c|d|e|1176" });
            // A100 and T200 sit under zero-padded 08/01, while the register folders use 8/1.
            AddDicoms(Path.Combine(Root1, "2026", "08", "01", "A100"), "1-1", "1-2", "2-1");
            AddDicoms(Path.Combine(Root1, "2026", "08", "01", "T200"), "1-1", "1-2", "2-1");
            AddDicoms(Path.Combine(Root2, "2026", "8", "1", "02202608010001"), "1-1", "2-1");
            Directory.CreateDirectory(Path.Combine(Work, "Compress"));
            Directory.CreateDirectory(Path.Combine(Work, "Viewer"));
            File.WriteAllText(Path.Combine(Work, "Viewer", "index.html"), "viewer");

            // Port 0 lets the OS choose a free port. The listener is stopped at once, so the
            // number can be handed to the log and database process.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Server = "http://127.0.0.1:" + port;
            string top = Base;
            // Climbs parent folders until it reaches the one holding the solution file, which is
            // where the process's build output is found.
            while (!File.Exists(Path.Combine(top, "Web.Dicom.Server.slnx"))) {
                top = Path.GetDirectoryName(top.TrimEnd(Path.DirectorySeparatorChar));
            }
            string dll = Path.Combine(top, "stubs", "Services", "bin", "Debug", "net10.0", "Services.dll");
            // Its data folder is work/services, which is why ServiceLog points at
            // work/services/log.txt.
            services = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port + " \"" + Path.Combine(Work, "services") + "\"") {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Standard output is redirected, so it is read in the background to keep the process
            // from blocking when the pipe fills.
            services.BeginOutputReadLine();
            // Waits up to 100 × 100 ms for the port to accept a connection. After that it goes on
            // without further checks.
            for (int i = 0; i < 100; i++) {
                try {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException) {
                    System.Threading.Thread.Sleep(100);
                }
            }

            // The public key goes to Config_Security_Encrypt and the private key to
            // Config_Security_Decrypt. JobTests uses both to encrypt IDs the server must decrypt.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024)) {
                PublicKey = rsa.ToXmlString(false);
                PrivateKey = rsa.ToXmlString(true);
            }
            Directory.CreateDirectory(Path.Combine(Base, "App_Data"));
            // Root 04 is an unreachable UNC share. The log and database settings both point at the
            // local process started above.
            new XDocument(new XElement("Config",
                new XElement("Config_Root_Dicom",
                    new XElement("Root", new XAttribute("ServerCode", "01,03"), Root1),
                    new XElement("Root", new XAttribute("ServerCode", "02"), Root2),
                    new XElement("Root", new XAttribute("ServerCode", "04"), @"\\nohost\dicom")),
                new XElement("Config_Root_Image", "Image"),
                new XElement("Config_Dictioanry_IniFirst", "0"),
                new XElement("Config_Dictionary_Compare", "1"),
                new XElement("Config_Server_Log", Server),
                new XElement("Config_Server_Database", Server),
                new XElement("Config_Server_Database_Dicom", "Dicom"),
                new XElement("Config_Path_Viewer", Path.Combine(Work, "Viewer")),
                new XElement("Config_Path_Uncompress", Path.Combine(Work, "Uncompress")),
                new XElement("Config_Path_Compress", Path.Combine(Work, "Compress")),
                new XElement("Config_Path_Download", "http://127.0.0.1/Download"),
                new XElement("Config_Type_Compress", "zip"),
                new XElement("Config_Retention_Days", "7"),
                new XElement("Config_Security_Encrypt", PublicKey),
                new XElement("Config_Security_Decrypt", PrivateKey),
                new XElement("Config_Security_Vector", "Web.Dicom.Server"))).Save(ConfigFile);
            // Creates the ExamInfo table in the Dicom database, the name set in
            // Config_Server_Database_Dicom. E001's ImagePath points at the register folder.
            Query("CREATE TABLE ExamInfo (ExamID TEXT, ImagePath TEXT)");
            Query("INSERT INTO ExamInfo VALUES ('E001', '2026/8/1/" + RegisterID + "')");

            HttpConfiguration config = new HttpConfiguration();
            WebApiConfig.Register(config);
            // HttpServer runs the routes in memory, so requests need no socket and localhost is
            // only a base address.
            Client = new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/") };
        }

        public static string ConfigFile {
            get { return Path.Combine(Base, "App_Data", "Config.xml"); }
        }

        /// <summary>
        /// 复制示例 DICOM 文件
        /// </summary>
        public static void AddDicoms(string directory, params string[] names) {
            Directory.CreateDirectory(directory);
            foreach (string name in names) {
                File.Copy(Path.Combine(Base, "Data", name + ".dcm"), Path.Combine(directory, name + ".dcm"), true);
            }
        }

        /// <summary>
        /// 修改配置项，返回原值
        /// </summary>
        public static string SetConfig(string name, string value) {
            XDocument document = XDocument.Load(ConfigFile);
            // A missing entry makes Element return null and this line throw. The old value is
            // returned so callers can restore it in finally.
            string old = document.Root.Element(name).Value;
            document.Root.Element(name).Value = value;
            document.Save(ConfigFile);
            return old;
        }

        /// <summary>
        /// 经数据库服务执行 SQL
        /// </summary>
        public void Query(string sql) {
            Prinolin.Library.Result result = Prinolin.Library.Database.GetDatabase("Dicom", sql).Query(Server + "/database/query");
            // Fails the fixture unless the process answers Code 1.
            Assert.Equal(1, result.Code);
        }

        public static string Enc(string value) {
            return Parameter.Encrypt(value, "$", 3);
        }

        /// <summary>
        /// 请求返回 Result 的路由（字符串路由返回的是 JSON 字符串）
        /// </summary>
        public JObject Get(string url) {
            string text = Client.GetStringAsync(url).Result;
            // Routes that return a string are serialized as a JSON string literal, so that literal
            // is unwrapped once before the inner JSON is parsed.
            return JObject.Parse(text.StartsWith("\"") ? JsonConvert.DeserializeObject<string>(text) : text);
        }

        /// <summary>
        /// 字典中的全部图像名称
        /// </summary>
        public static string[] Names(JObject result) {
            // Data holds JSON text. $..Name collects every Name at any depth, and the names are
            // sorted so comparisons do not depend on order.
            return JToken.Parse((string)result["Data"]).SelectTokens("$..Name").Select(name => (string)name).OrderBy(name => name).ToArray();
        }

        public void Dispose() {
            Client.Dispose();
            // The process does not stop by itself, so it is killed and waited for.
            services.Kill();
            services.WaitForExit();
        }
    }

    /// <summary>
    /// Gives every test class marked [Collection("Server")] the same ServerFixture instance.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> {
    }
}
