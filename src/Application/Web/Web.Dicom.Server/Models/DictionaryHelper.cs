/*
 * Finds the DICOM files of an exam under one or more configured storage roots, then builds, caches
 * and serves a JSON description of their study, series and instance hierarchy. An exam is looked
 * up in one of three ways: by a register ID (folders from Register), by an exam ID (ImagePath from
 * the ExamInfo table), or by an exam date with an ID or accession (year/month/day folders). The
 * public GetDictionaryBy… methods work out the path of a dictionary XML file under
 * Constant.Path_Dictionary and list the .dcm files. They then either reuse the saved XML or
 * rebuild it with SetDictionary, which also renders one series thumbnail 128 pixels wide. The XML
 * becomes JSON through Json.NET, with '@' removed. For register IDs, a uiddic.ini index beside the
 * images can be parsed first, depending on a configuration flag, while other public methods map a
 * file name back to a full path, return a file as StreamContent, or give thumbnail paths and their
 * Base64 text.
 */
namespace Web.Dicom.Server.Models
{
    using Prinolin.Library;
    using Prinolin.Library.Config;
    using Prinolin.Library.Dicom;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Xml.Linq;
    using System.Xml.XPath;

    /// <summary>
    /// DICOM字典管理类
    /// </summary>
    public static class DictionaryHelper
    {
        #region 字典

        /// <summary>
        /// 获取DICOM字典
        /// </summary>
        /// <param name="registerID">登记号</param>
        /// <returns>字典</returns>
        public static string GetDictionaryByRegisterID(string registerID)
        {
            // When Constant.GetIniFirst() returns "1", the uiddic.ini index is tried first. An
            // empty result or "[]" (what Json.NET writes for an empty list, for example when no
            // ini file exists) falls back to the XML dictionary. Any other setting goes straight
            // to the XML dictionary.
            string dictionary;
            if (Constant.GetIniFirst() == "1")
            {
                dictionary = GetIniDictionaryByRegisterID(registerID);
                if (string.IsNullOrEmpty(dictionary) || dictionary.Equals("[]"))
                {
                    dictionary = GetXmlDictionaryByRegisterID(registerID);
                }
            }
            else
            {
                dictionary = GetXmlDictionaryByRegisterID(registerID);
            }
            // Both empty text and "[]" mean no data and give null. Replace strips every '@' in the
            // JSON, which removes the prefix Json.NET puts on names that came from XML attributes,
            // so "@StudyUID" becomes "StudyUID".
            if (!string.IsNullOrEmpty(dictionary) && dictionary != "[]")
            {
                return dictionary.Replace("@", string.Empty);
            }
            return null;
        }

        /// <summary>
        /// 获取DICOM字典
        /// </summary>
        /// <param name="examID">检查号</param>
        /// <returns>字典</returns>
        public static string GetDictionaryByExamID(string examID)
        {
            // Working out the dictionary name runs the ExamInfo query and creates the dictionary
            // folder as a side effect. The file list below runs the same query a second time.
            string dictionaryName = GetDictionaryNameByExamID(examID);

            List<string> dicomNameList = GetDicomNameListByExamID(examID);
            // A null list means the exam has no ExamInfo row, and an empty list means no .dcm file
            // was found under any root. Both return null before GetDictionary is reached.
            if (dicomNameList == null || dicomNameList.Count < 1)
            {
                return null;
            }
            string dictionary = GetDictionary(dicomNameList, dictionaryName);
            if (!string.IsNullOrEmpty(dictionary) && dictionary != "[]")
            {
                return dictionary.Replace("@", string.Empty);
            }
            return null;
        }

        /// <summary>
        /// 获取DICOM字典
        /// </summary>
        /// <param name="examTime">检查时间</param>
        /// <param name="id">检查编号</param>
        /// <returns>字典</returns>
        public static string GetDictionaryByExamTime(string examTime, string id)
        {
            // examTime must parse with DateTime.Parse or a FormatException is thrown. The list may
            // be empty: GetDictionary then returns the saved dictionary when count comparison is
            // off, and otherwise ends with null because a rebuild finds no files.
            string dictionaryName = GetDictionaryNameByExamTime(examTime, id);
            List<string> dicomNameList = GetDicomNameList(examTime, id);
            string dictionary = GetDictionary(dicomNameList, dictionaryName);
            if (!string.IsNullOrEmpty(dictionary) && dictionary != "[]")
            {
                return dictionary.Replace("@", string.Empty);
            }
            return null;
        }

        /// <summary>
        /// 获取DICOM字典
        /// </summary>
        /// <param name="accession">检查号</param>
        /// <param name="examTime">检查时间</param>
        /// <returns>字典</returns>
        public static string GetDictionaryByQueryRetrieve(string accession, string examTime)
        {
            // The dictionary path and the image folders both come from examTime split on '-' plus
            // the accession. This file list does not go through DuplicateRemoval, so a file name
            // present under two roots is counted twice when GetDictionary compares counts.
            string dictionaryName = GetDictionaryNameByQueryRetrieve(accession, examTime);
            List<string> dicomNameList = GetDicomNamesByQueryRetrieve(accession, examTime);
            string dictionary = GetDictionary(dicomNameList, dictionaryName);
            if (!string.IsNullOrEmpty(dictionary) && !dictionary.Equals("[]"))
            {
                return dictionary.Replace("@", string.Empty);
            }
            return null;
        }
        #endregion

        #region 文件

        /// <summary>
        /// The Value of each Xml item is used as a root folder for image storage. serverCode goes
        /// straight to Constant.GetDicomRoot and is null by default.
        /// </summary>
        private static List<Xml> GetRootDirectoryList(string serverCode = null)
        {
            return Constant.GetDicomRoot(serverCode);
        }

        /// <summary>
        /// 获取文件夹
        /// </summary>
        /// <param name="relativePath">相对路径</param>
        /// <returns>文件夹</returns>
        private static List<string> GetDicomDirectoryList(string relativePath, string serverCode = null)
        {
            // Each root gives at most one candidate folder, and only existing folders are kept,
            // each once. If relativePath is itself rooted, Path.Combine returns it unchanged for
            // every root, and the Contains check keeps it a single time.
            var roots = GetRootDirectoryList(serverCode);
            List<string> directoryList = new List<string>();
            foreach (var root in roots)
            {
                string directory = Path.Combine(root.Value, relativePath);
                if (Directory.Exists(directory) && !directoryList.Contains(directory))
                {
                    directoryList.Add(directory);
                }
            }
            return directoryList;
        }

        /// <summary>
        /// 获取工作列表
        /// </summary>
        /// <param name="directoryList">文件夹队列</param>
        /// <returns>文件列表</returns>
        private static List<string> GetDicomNameList(List<string> directoryList)
        {
            // Collects the .dcm files directly inside each folder, not in subfolders, in folder
            // order. DuplicateRemoval then keeps the first path seen for each file name.
            List<string> dicomNameList = new List<string>();
            foreach (var item in directoryList)
            {
                var files = Directory.GetFiles(item, "*.dcm", SearchOption.TopDirectoryOnly);
                if (files.Length >= 1)
                {
                    dicomNameList.AddRange(files);
                }
            }
            return DuplicateRemoval(dicomNameList);
        }

        /// <summary>
        /// 获取DICOM文件队列
        /// </summary>
        /// <param name="examTime">检查时间</param>
        /// <param name="id">检查编号</param>
        /// <returns>DICOM文件队列</returns>
        private static List<string> GetDicomNameList(string examTime, string id)
        {
            //检查分割
            var dateTime = DateTime.Parse(examTime);
            // Folder names come from the year, month and day helpers of Constant, so the relative
            // path is year\month\day\id under each root. GetDictionaryNameByExamTime uses the same
            // layout for the dictionary folder.
            string year = Constant.GetYear(dateTime);
            string month = Constant.GetMonth(dateTime);
            string day = Constant.GetDay(dateTime);
            string relative = Path.Combine(year, month, day, id);
            List<string> dicomNameList = new List<string>();

            //获取所有根路径
            var roots = GetRootDirectoryList();

            //拼接完整路径
            foreach (var root in roots)
            {
                string directory = Path.Combine(root.Value, relative);
                // No duplicate-folder check is made here. Repeated file names are still dropped by
                // DuplicateRemoval below.
                if (Directory.Exists(directory))
                {
                    var files = Directory.GetFiles(directory, "*.dcm", SearchOption.TopDirectoryOnly);
                    if (files.Length >= 1)
                    {
                        dicomNameList.AddRange(files);
                    }
                }
            }
            return DuplicateRemoval(dicomNameList);
        }

        /// <summary>
        /// 获取DICOM文件夹
        /// </summary>
        /// <param name="registerID">登记号</param>
        /// <returns>DICOM文件夹队列</returns>
        private static List<string> GetDicomDirectoryListByRegisterID(string registerID)
        {
            List<string> directoryList = new List<string>();

            // The server code chooses which set of roots applies to this register ID, and the
            // relative folder also comes from Register. An empty root list gives an empty result,
            // which callers treat as no files.
            string servercode = Register.GetServerCode(registerID);
            var roots = GetRootDirectoryList(servercode);
            if (roots.Count < 1)
            {
                return directoryList;
            }

            var relative = Register.GetRegisterPath(registerID);
            foreach (var item in roots)
            {
                // Same rule as GetDicomDirectoryList: only existing folders are kept, each once.
                string path = Path.Combine(item.Value, relative);
                if (Directory.Exists(path) && !directoryList.Contains(path))
                {
                    directoryList.Add(path);
                }
            }
            return directoryList;
        }

        /// <summary>
        /// 获取所有DICOM文件
        /// </summary>
        /// <param name="registerID">登记号</param>
        /// <returns>DICOM文件队列</returns>
        public static List<string> GetDicomNameListByRegisterID(string registerID)
        {
            // Used by the register-ID SetDictionary to rebuild the XML. Files are taken only from
            // the top level of each folder and deduplicated by name.
            List<string> directoryList = GetDicomDirectoryListByRegisterID(registerID);
            List<string> dicomNameList = new List<string>();

            foreach (var item in directoryList)
            {
                var files = Directory.GetFiles(item, "*.dcm", SearchOption.TopDirectoryOnly);
                if (files.Length >= 1)
                {
                    dicomNameList.AddRange(files);
                }
            }
            return DuplicateRemoval(dicomNameList);
        }

        /// <summary>
        /// 文件后缀队列除重
        /// </summary>
        /// <param name="sources">原始队列</param>
        /// <returns>经过除重队列</returns>
        private static List<string> DuplicateRemoval(List<string> sources)
        {
            List<string> files = new List<string>();
            List<string> names = new List<string>();
            sources.ForEach(source =>
            {
                // The file name is the text after the last backslash. With no backslash,
                // LastIndexOf gives -1, so the whole string is used. Names are compared
                // case-sensitively. Example: [r1\d\a.dcm, r2\d\a.dcm, r2\d\b.dcm] becomes
                // [r1\d\a.dcm, r2\d\b.dcm], keeping the order of first appearance.
                var name = source.Substring(source.LastIndexOf(@"\") + 1);
                if (!names.Contains(name))
                {
                    names.Add(name);
                    files.Add(source);
                }
            });
            return files;
        }

        /// <summary>
        /// 获取uiddic.ini文件队列
        /// </summary>
        /// <param name="registerID">登记号</param>
        /// <returns>uiddic.ini文件队列</returns>
        private static List<string> GetIniNameList(string registerID)
        {
            List<string> directoryList = GetDicomDirectoryListByRegisterID(registerID);
            List<string> iniNameList = new List<string>();
            foreach (var item in directoryList)
            {
                string iniName = Path.Combine(item, "filedic", "uiddic.ini");
                if (File.Exists(iniName))
                {
                    iniNameList.Add(iniName);
                }
            }
            return iniNameList;
        }

        /// <summary>
        /// 获取DICOM文件队列
        /// </summary>
        /// <param name="examID">检查号</param>
        /// <returns>DICOM文件队列</returns>
        private static List<string> GetDicomNameListByExamID(string examID)
        {
            //从数据库查询路径
            var database = Constant.GetDatabaseDicom();
            // Single quotes in examID are doubled before the value is placed inside the quoted
            // literal, and null becomes an empty string.
            var information = string.Format("SELECT ImagePath FROM ExamInfo WHERE ExamID = '{0}'", (examID ?? string.Empty).Replace("'", "''"));
            var result = Database.GetDatabase(database, information).Query(Constant.GetDatabaseQuery());
            // The query result is serialized and deserialized through Json.NET so that each row
            // can be read as a JObject by column name. Only the first row is used.
            List<JObject> array = JsonConvert.DeserializeObject<List<JObject>>(JsonConvert.SerializeObject(result.Data));
            if (array == null || array.Count < 1)
            {
                return null;
            }
            // ImagePath is joined to every storage root. A row without an ImagePath column makes
            // the indexer return null, and ToString then throws a NullReferenceException.
            string examDirectory = array[0]["ImagePath"].ToString();

            //检查分割
            List<string> directoryList = GetDicomDirectoryList(examDirectory);

            //遍历获取所有DICOM名称
            return GetDicomNameList(directoryList);
        }

        /// <summary>
        /// 获取DICOM文件
        /// </summary>
        /// <param name="examID">检查号</param>
        /// <param name="fileID">文件标识</param>
        /// <returns>DICOM文件</returns>
        public static string GetDicomNameByExamID(string examID, string fileID)
        {
            // The dictionary XML must already exist, for example written by GetDictionaryByExamID.
            // XDocument.Load throws if the file is missing, and also when the name is null because
            // there is no ExamInfo row.
            string dictionaryName = GetDictionaryNameByExamID(examID);
            XDocument document = XDocument.Load(dictionaryName);
            // The XPath is relative to the Document root. The first Instance whose Name equals
            // fileID wins, and its Path attribute joined with fileID gives the full file path. No
            // match returns null.
            List<XElement> elements = document.Root.XPathSelectElements("Study/Series/Instance").ToList();
            foreach (var element in elements)
            {
                string dicomName = Path.Combine(element.Attribute("Path").Value, fileID);
                var name = element.Attribute("Name").Value;
                if (name == fileID)
                {
                    return dicomName;
                }
            }
            return null;
        }

        /// <summary>
        /// 获取DICOM文件夹队列
        /// </summary>
        /// <param name="accession">登记号</param>
        /// <param name="examTime">检查时间</param>
        /// <returns>DICOM文件夹队列</returns>
        private static List<string> GetDicomDirectoriesByQueryRetrieve(string accession, string examTime)
        {
            List<string> directories = new List<string>();

            //获取所有根路径
            var roots = GetRootDirectoryList();
            if (roots.Count < 1)
            {
                return directories;
            }

            //拼接检查路径
            string[] values = examTime.Split('-');
            string relative = Path.Combine(values[0], values[1], values[2], accession);
            roots.ForEach(root =>
            {
                string directory = Path.Combine(root.Value, relative);
                if (Directory.Exists(directory) && !directories.Contains(directory))
                {
                    directories.Add(directory);
                }
            });
            return directories;
        }

        /// <summary>
        /// 获取文件队列
        /// </summary>
        /// <param name="accession">登记号</param>
        /// <param name="examTime">检查时间</param>
        /// <returns>DICOM文件队列</returns>
        private static List<string> GetDicomNamesByQueryRetrieve(string accession, string examTime)
        {
            List<string> names = new List<string>();

            // Directories come from the helper above and are already unique. Folders without .dcm
            // files are skipped by the early return inside the lambda.
            var directories = GetDicomDirectoriesByQueryRetrieve(accession, examTime);
            directories.ForEach(directory =>
            {
                var infos = Directory.GetFiles(directory, "*.dcm", SearchOption.TopDirectoryOnly);
                if (infos.Length < 1)
                {
                    return;
                }
                names.AddRange(infos);
            });
            return names;
        }

        /// <summary>
        /// 获取DICOM文件
        /// </summary>
        /// <param name="accession">登记号</param>
        /// <param name="examTime">检查时间</param>
        /// <param name="fileID">文件标识</param>
        /// <returns>DICOM文件</returns>
        public static string GetDicomNameByQueryRetrieve(string accession, string examTime, string fileID)
        {
            // Same lookup as GetDicomNameByExamID, against the dictionary saved under the
            // examTime/accession folder. That file must already exist or XDocument.Load throws.
            string dictionaryName = GetDictionaryNameByQueryRetrieve(accession, examTime);
            XDocument document = XDocument.Load(dictionaryName);
            List<XElement> elements = document.Root.XPathSelectElements("Study/Series/Instance").ToList();
            foreach (var element in elements)
            {
                string dicomName = Path.Combine(element.Attribute("Path").Value, fileID);
                var name = element.Attribute("Name").Value;
                if (name == fileID)
                {
                    return dicomName;
                }
            }
            return null;
        }

        /// <summary>
        /// 获取DICOM文件
        /// </summary>
        /// <param name="examTime">检查时间</param>
        /// <param name="id">检查编号</param>
        /// <param name="file">文件名称</param>
        /// <returns>DICOM文件</returns>
        public static string GetDicomNameByExamTime(string examTime, string id, string file)
        {
            //检查分割
            var dateTime = DateTime.Parse(examTime);
            // Builds year\month\day\id under each root in root order. Unlike the other file-name
            // lookups, no XML dictionary is read.
            string year = Constant.GetYear(dateTime);
            string month = Constant.GetMonth(dateTime);
            string day = Constant.GetDay(dateTime);
            string relative = Path.Combine(year, month, day, id);
            List<string> directoryList = new List<string>();

            //获取所有根路径
            var roots = GetRootDirectoryList();

            //拼接检查路径
            foreach (var root in roots)
            {
                string directory = Path.Combine(root.Value, relative);
                if (Directory.Exists(directory))
                {
                    directoryList.Add(directory);
                }
            }

            //遍历获取DICOM文件
            foreach (var directory in directoryList)
            {
                // The first folder holding file wins, and null is returned when none does. If file
                // is a rooted path, Path.Combine returns it unchanged and the folder is ignored.
                string dicomName = Path.Combine(directory, file);
                if (File.Exists(dicomName))
                {
                    return dicomName;
                }
            }
            return null;
        }

        /// <summary>
        /// 获取DICOM文件
        /// </summary>
        /// <param name="registerID">登记号</param>
        /// <param name="fileID">文件标识</param>
        /// <returns>DICOM文件</returns>
        public static string GetDicomName(string registerID, string fileID)
        {
            //转换登记号
            var directories = GetDicomDirectoryListByRegisterID(registerID);
            //遍历所有目录
            foreach (var directory in directories)
            {
                // Searches the folders of the register ID in root order and returns the first
                // existing file. GetInstanceDictionaries uses this to find the file it renders as
                // a series thumbnail.
                string dicomName = Path.Combine(directory, fileID);
                if (File.Exists(dicomName))
                {
                    return dicomName;
                }
            }
            return null;
        }

        /// <summary>
        /// 获取DICOM地址完整
        /// </summary>
        /// <param name="registerID">申请号</param>
        /// <param name="fileID">文件名称</param>
        /// <returns>DICOM文件</returns>
        public static string GetDicomNameFromDictionary(string registerID, string fileID)
        {
            // Reads the saved register-ID dictionary, whose folder GetDictionaryNameByRegisterID
            // creates if needed. XDocument.Load throws when no dictionary file has been written
            // yet. Path attributes are still in the saved file, even though
            // GetXmlDictionaryByRegisterID drops them from its JSON.
            string dictionaryName = GetDictionaryNameByRegisterID(registerID);
            XDocument document = XDocument.Load(dictionaryName);
            List<XElement> elements = document.Root.XPathSelectElements("Study/Series/Instance").ToList();
            foreach (var element in elements)
            {
                var name = element.Attribute("Name").Value;
                if (name == fileID)
                {
                    return Path.Combine(element.Attribute("Path").Value, fileID);
                }
            }
            return null;
        }
        /// <summary>
        /// 获取图片网络DICOM地址完整
        /// </summary>
        /// <param name="registerID">申请号</param>
        /// <param name="fileID">文件名称</param>
        /// <returns>DICOM文件</returns>
        public static string GetImageNameFromDictionary(string registerID, string fileID)
        {
            string dictionaryName = GetDictionaryNameByRegisterID(registerID);
            XDocument document = XDocument.Load(dictionaryName);
            List<XElement> elements = document.Root.XPathSelectElements("Study/Series/Instance").ToList();
            foreach (var element in elements)
            {
                var name = element.Attribute("Name").Value;
                if (name == fileID)
                {
                    // Inserts Constant.GetImageRoot() between the stored Path and fileID. A null
                    // root becomes an empty string, which Path.Combine skips, so the result then
                    // equals that of GetDicomNameFromDictionary. A rooted image root would make
                    // Path.Combine drop the stored Path.
                    return Path.Combine(element.Attribute("Path").Value, Constant.GetImageRoot() ?? string.Empty, fileID);
                }
            }
            return null;
        }

        /// <summary>
        /// 获取DICOM文件
        /// </summary>
        /// <param name="dicomFileName">文件名称</param>
        /// <returns>DICOM文件</returns>
        public static StreamContent GetDicom(string dicomFileName)
        {
            // Returns null for a missing file. Otherwise the whole file is read into memory and
            // wrapped, and the caller owns the StreamContent and its MemoryStream.
            if (!File.Exists(dicomFileName))
            {
                return null;
            }

            //读取
            return new StreamContent(new MemoryStream(File.ReadAllBytes(dicomFileName)));
        }
        #endregion

        #region 字典

        /// <summary>
        /// 通过登记号获取DICOM字典
        /// </summary>
        /// <param name="registerID">登记号</param>
        /// <returns>字典</returns>
        private static string GetXmlDictionaryByRegisterID(string registerID)
        {
            //获取配置路径
            string dictionaryName = GetDictionaryNameByRegisterID(registerID);
            // An existing dictionary is reused here without comparing it to the files on disk.
            // Path attributes are removed from the loaded copy only, so the JSON leaves out file
            // locations while the saved file keeps them for the name lookups.
            if (File.Exists(dictionaryName))
            {
                //读取
                XDocument document = XDocument.Load(dictionaryName);
                XElement doc = document.Root;
                List<XElement> elements = doc.XPathSelectElements("Study/Series/Instance").ToList();
                foreach (var item in elements)
                {
                    if (item.Attribute("Path") != null)
                    {
                        item.Attribute("Path").Remove();
                    }
                }
                // Serializes the children of the root, giving one JSON object per Study element.
                return JsonConvert.SerializeObject(doc.Elements());
            }
            // With no file yet, the dictionary is built from the .dcm files of the register ID and
            // saved to dictionaryName. Null comes back if none can be read.
            return SetDictionary(dictionaryName, registerID);
        }

        /// <summary>
        /// 获取DICOM字典
        /// </summary>
        /// <param name="dicomNameList">DICOM文件队列</param>
        /// <param name="dicomDictionaryName">DICOM字典名称</param>
        /// <returns>字典</returns>
        public static string GetDictionary(List<string> dicomNameList, string dicomDictionaryName)
        {
            string dictionary = null;

            //检查字典是否存在
            if (File.Exists(dicomDictionaryName))
            {
                //对比图像个数
                var document = XDocument.Load(dicomDictionaryName);
                // This XPath starts from the document node, so it only matches when the root
                // element is named Document, as SetDictionary writes it. Example: a saved file
                // with 40 instances, 42 listed files and DictionaryCompare() returning "1" counts
                // as out of date.
                var instances = document.XPathSelectElements("Document/Study/Series/Instance").ToList();
                if (instances.Count != dicomNameList.Count && Constant.DictionaryCompare() == "1")
                {
                    // Clearing the root only changes the in-memory copy. Leaving dictionary null
                    // sends control to SetDictionary, which overwrites the file. When counts
                    // match, or comparison is off, the saved XML is returned as JSON.
                    document.Root.RemoveAll();
                }
                else
                {
                    dictionary = JsonConvert.SerializeObject(document.Root.Elements());
                }
            }

            //切片目录不存在
            if (dictionary == null)
            {
                // Also reached when no dictionary file exists. SetDictionary returns null and
                // saves nothing when none of the listed files could be read as DICOM.
                dictionary = SetDictionary(dicomNameList, dicomDictionaryName);
            }

            return dictionary;
        }

        /// <summary>
        /// 登记号获取字典
        /// </summary>
        /// <param name="dicomDictionaryName">字典名称</param>
        /// <param name="registerID">登记号</param>
        /// <returns>字典</returns>
        private static string SetDictionary(string dicomDictionaryName, string registerID)
        {
            // dictionaryArray keeps, per SeriesUID, the lowest accepted instance number so far
            // along with its file and thumbnail path. studyElements holds the Study trees being
            // built, in the order their StudyUIDs first appear.
            var dictionaryArray = new Dictionary<string, Dictionary<string, string>>();
            List<string> dicomNameList = GetDicomNameListByRegisterID(registerID);
            List<XElement> studyElements = new List<XElement>();
            foreach (var dicomName in dicomNameList)
            {
                // Files the library cannot turn into a Dictionary come back as null and are
                // skipped. They then appear neither in the XML nor in the thumbnail choice.
                Dictionary dicomDictionary = Prinolin.Library.Dicom.Dictionary.ToDictionary(dicomName);
                if (dicomDictionary == null)
                {
                    continue;
                }
                //宏
                XElement instanceElement = GetInstanceElement(dicomDictionary);
                //检查
                XElement studyElement = studyElements.Find(elem => elem.Attribute("StudyUID").Value.Equals(dicomDictionary.StudyUID));
                // Studies are matched by StudyUID, so files of one study spread across several
                // roots share one Study element.
                if (studyElement == null)
                {
                    studyElement = GetStudyElement(dicomDictionary);
                    studyElements.Add(studyElement);
                }
                //系列
                XElement seriesElement = null;
                // For a new study, this first adds a Series for the current file. The Find below
                // then returns that element, so the second add only runs for a further SeriesUID
                // inside an existing study.
                if (!studyElement.HasElements)
                {
                    seriesElement = GetSeriesElement(dicomDictionary);
                    studyElement.Add(seriesElement);
                }
                seriesElement = studyElement.Elements("Series").ToList().Find(elem => elem.Attribute("SeriesUID").Value.Equals(dicomDictionary.SeriesUID));
                if (seriesElement == null)
                {
                    seriesElement = GetSeriesElement(dicomDictionary);
                    studyElement.Add(seriesElement);
                }
                // The Instance element carries the Path from the library, which the name lookups
                // later join with the file name.
                seriesElement.Add(instanceElement);

                //缩略图
                Dictionary<string, string> dictionaryInner = null;
                if (dictionaryArray.ContainsKey(dicomDictionary.SeriesUID))
                {
                    dictionaryInner = dictionaryArray[dicomDictionary.SeriesUID];
                }
                else
                {
                    dictionaryInner = new Dictionary<string, string> { { "number", "100" } };
                    dictionaryArray[dicomDictionary.SeriesUID] = dictionaryInner;
                }
                int number = dicomDictionary.InstanceNumber;
                // The threshold starts at "100". A file becomes the series' First only if its
                // instance number is positive and no greater than the lowest accepted so far, and
                // an equal number moves the choice to the later file. Example: instances 3, 1, 2
                // set First to 3, then 1, then leave 1. A series numbered only above 100, or only
                // at or below 0, gets no First attribute and no thumbnail.
                if (number <= Convert.ToInt32(dictionaryInner["number"]) && number > 0)
                {
                    seriesElement.SetAttributeValue("First", number);
                    dictionaryInner["number"] = number.ToString();
                    dictionaryInner["dicom"] = dicomName;
                    // The thumbnail is named SeriesUID plus the thumb extension, in the folder of
                    // the dictionary file. This is the same path GetThumbNameByRegisterID returns.
                    dictionaryInner["thumb"] = Path.Combine(new FileInfo(dicomDictionaryName).DirectoryName, dicomDictionary.SeriesUID + "." + Constant.Type_File_Dicom_Thumb);
                }
            }
            
            //设置缩略图
            foreach (var key in dictionaryArray.Keys)
            {
                var value = dictionaryArray[key];
                // A series that never accepted an instance has no dicom or thumb entry and is
                // skipped. Every other series has its thumbnail rendered from the chosen file.
                if (!value.ContainsKey("dicom") || !value.ContainsKey("thumb"))
                {
                    continue;
                }
                SetThumb(value["dicom"], value["thumb"]);
            }

            //生成XML
            var document = new XDocument(new XElement("Document"));
            foreach (var studyElement in studyElements)
            {
                document.Root.Add(studyElement);
            }
            // The XPath runs from the document node and counts Study elements under the new
            // Document root. With none, null is returned and any existing dictionary file is left
            // as it was.
            if (document.XPathSelectElements("Document/Study").Count() < 1)
            {
                return null;
            }
            // Save overwrites the dictionary file. The returned JSON comes from the saved tree,
            // including Path attributes.
            document.Save(dicomDictionaryName);

            //转换JSON
            return JsonConvert.SerializeObject(document.Root.Elements());
        }

        /// <summary>
        /// 获取DICOM字典
        /// </summary>
        /// <param name="dicomNameList">DICOM文件队列</param>
        /// <param name="dicomDictionaryName">DICOM字典名称</param>
        /// <returns>字典</returns>
        private static string SetDictionary(List<string> dicomNameList, string dicomDictionaryName)
        {
            // Same construction as the register-ID overload, but over a given file list. The
            // threshold here is "100000" with no positive check, so zero and negative instance
            // numbers can become First.
            var dictionaryArray = new Dictionary<string, Dictionary<string, string>>();
            List<XElement> studyElements = new List<XElement>();
            foreach (var dicomName in dicomNameList)
            {
                Dictionary dicomDictionary = Prinolin.Library.Dicom.Dictionary.ToDictionary(dicomName);
                if (dicomDictionary == null)
                {
                    continue;
                }
                //宏
                XElement instanceElement = GetInstanceElement(dicomDictionary);
                //检查
                XElement studyElement = studyElements.Find(elem => elem.Attribute("StudyUID").Value.Equals(dicomDictionary.StudyUID));
                if (studyElement == null)
                {
                    studyElement = GetStudyElement(dicomDictionary);
                    studyElements.Add(studyElement);
                }
                //系列
                XElement seriesElement = null;
                if (!studyElement.HasElements)
                {
                    seriesElement = GetSeriesElement(dicomDictionary);
                    studyElement.Add(seriesElement);
                }
                seriesElement = studyElement.Elements("Series").ToList().Find(elem => elem.Attribute("SeriesUID").Value.Equals(dicomDictionary.SeriesUID));
                if (seriesElement == null)
                {
                    seriesElement = GetSeriesElement(dicomDictionary);
                    studyElement.Add(seriesElement);
                }
                seriesElement.Add(instanceElement);

                //缩略图
                Dictionary<string, string> dictionaryInner = null;
                if (dictionaryArray.ContainsKey(dicomDictionary.SeriesUID))
                {
                    dictionaryInner = dictionaryArray[dicomDictionary.SeriesUID];
                }
                else
                {
                    dictionaryInner = new Dictionary<string, string> { { "number", "100000" } };
                    dictionaryArray[dicomDictionary.SeriesUID] = dictionaryInner;
                }
                int number = dicomDictionary.InstanceNumber;
                // Example: instances 0 then 5 set First to 0 and keep it. An instance numbered
                // above 100000 is never accepted.
                if (number <= Convert.ToInt32(dictionaryInner["number"]))
                {
                    seriesElement.SetAttributeValue("First", number);
                    dictionaryInner["number"] = number.ToString();
                    dictionaryInner["dicom"] = dicomName;
                    dictionaryInner["thumb"] = Path.Combine(new FileInfo(dicomDictionaryName).DirectoryName, dicomDictionary.SeriesUID + "." + Constant.Type_File_Dicom_Thumb);
                }
            }

            //设置缩略图
            foreach (var key in dictionaryArray.Keys)
            {
                var value = dictionaryArray[key];
                // Each series that accepted an instance above has both keys, and its thumbnail is
                // rendered from the chosen file.
                SetThumb(value["dicom"], value["thumb"]);
            }

            //生成XML
            var document = new XDocument(new XElement("Document"));
            foreach (var studyElement in studyElements)
            {
                document.Root.Add(studyElement);
            }
            // As in the other overload, nothing is saved and null is returned when no file could
            // be read.
            if (document.XPathSelectElements("Document/Study").Count() < 1)
            {
                return null;
            }
            document.Save(dicomDictionaryName);

            //转换JSON
            return JsonConvert.SerializeObject(document.Root.Elements());
        }

        /// <summary>
        /// 根据登记号获取DICOM字典文件夹
        /// </summary>
        /// <param name="registerID">登记号</param>
        /// <returns>DICOM字典文件夹</returns>
        private static string GetDictionaryDirectoryByRegisterID(string registerID)
        {
            // Path_Dictionary must be configured. An empty value throws
            // ConfigurationErrorsException.
            string dictionaryDirectory = Constant.Path_Dictionary;
            if (string.IsNullOrEmpty(dictionaryDirectory))
            {
                throw new ConfigurationErrorsException("配置文件不存在");
            }
            //混合模式更改为查询配置文件获取路径
            dictionaryDirectory = Path.Combine(dictionaryDirectory, registerID.Substring(2, 4), registerID.Substring(6, 2),
                registerID.Substring(8, 2), registerID);
            // The folder above is built from characters of registerID: positions 2–5, 6–7 and 8–9,
            // then the full ID. Example: "ABCDEFGHIJ12" gives CDEF\GH\IJ\ABCDEFGHIJ12. An ID
            // shorter than 10 characters throws ArgumentOutOfRangeException. The folder is not
            // created here.
            return dictionaryDirectory;
        }

        /// <summary>
        /// 根据登记号获取DICOM字典文件名称
        /// </summary>
        /// <param name="registerID">登记号</param>
        /// <returns>DICOM字典名称</returns>
        private static string GetDictionaryNameByRegisterID(string registerID)
        {
            // Creates the folder on first use, so read-only lookups also leave an empty folder
            // behind. The file is named registerID plus the dictionary extension and may not exist
            // yet.
            string dictionaryDirectory = GetDictionaryDirectoryByRegisterID(registerID);
            if (!Directory.Exists(dictionaryDirectory))
            {
                Directory.CreateDirectory(dictionaryDirectory);
            }
            return Path.Combine(dictionaryDirectory, registerID + "." + Constant.Type_File_Dicom_Dictionary);
        }

        /// <summary>
        /// 根据检查号获取DICOM字典文件夹
        /// </summary>
        /// <param name="examID">检查号</param>
        /// <returns>DICOM字典文件夹</returns>
        private static string GetDictionaryDirectoryByExamID(string examID)
        {
            string dictionaryDirectory = Constant.Path_Dictionary;
            if (string.IsNullOrEmpty(dictionaryDirectory))
            {
                throw new ConfigurationErrorsException("配置文件不存在");
            }
            // When there is no ExamInfo row, no folder is created and null is returned. Otherwise
            // ImagePath is appended under Path_Dictionary, so the dictionary tree mirrors the
            // image tree. A rooted ImagePath makes Path.Combine return it alone, and the
            // dictionary folder is then the image folder itself.
            string examDirectory = GetDicomDirectoryByExamID(examID);
            if (examDirectory == null)
            {
                return null;
            }
            dictionaryDirectory = Path.Combine(dictionaryDirectory, examDirectory);
            if (!Directory.Exists(dictionaryDirectory))
            {
                Directory.CreateDirectory(dictionaryDirectory);
            }
            return dictionaryDirectory;
        }

        /// <summary>
        /// 根据检查号获取DICOM字典文件名称
        /// </summary>
        /// <param name="examID">检查号</param>
        /// <returns>DICOM字典名称</returns>
        private static string GetDictionaryNameByExamID(string examID)
        {
            // Null from the folder lookup (no ExamInfo row) is passed on. GetThumbNameByExamID
            // checks for it.
            string dictionaryDirectory = GetDictionaryDirectoryByExamID(examID);
            if (dictionaryDirectory == null)
            {
                return null;
            }
            return Path.Combine(dictionaryDirectory, examID + "." + Constant.Type_File_Dicom_Dictionary);
        }

        /// <summary>
        /// 根据队列号获取DICOM文件存放位置
        /// </summary>
        /// <param name="examID">队列号</param>
        /// <returns>DICOM文件存放位置</returns>
        private static string GetDicomDirectoryByExamID(string examID)
        {
            //从数据库查询路径
            var database = Constant.GetDatabaseDicom();
            // Same query as GetDicomNameListByExamID. Here the raw ImagePath of the first row is
            // returned, for use under the dictionary root.
            var information = string.Format("SELECT ImagePath FROM ExamInfo WHERE ExamID = '{0}'", (examID ?? string.Empty).Replace("'", "''"));
            var result = Database.GetDatabase(database, information).Query(Constant.GetDatabaseQuery());
            List<JObject> array = JsonConvert.DeserializeObject<List<JObject>>(JsonConvert.SerializeObject(result.Data));
            if (array == null || array.Count < 1)
            {
                return null;
            }
            return array[0]["ImagePath"].ToString();
        }

        /// <summary>
        /// 根据OSS_GET_KEY的Parameter添加获取的DICOM字典文件夹
        /// </summary>
        /// <param name="accession">OSS_GET_KEY的Parameter</param>
        /// <param name="examTime">检查日期</param>
        /// <returns>DICOM字典名称</returns>
        private static string GetDictionaryDirectoryByQueryRetrieve(string accession, string examTime)
        {
            string dictionaryDirectory = Constant.Path_Dictionary;
            if (string.IsNullOrEmpty(dictionaryDirectory))
            {
                throw new ConfigurationErrorsException("配置文件不存在");
            }
            // Same split as GetDicomDirectoriesByQueryRetrieve, so dictionary and image folders
            // share the A\B\C\accession shape. The folder is created if it is missing.
            string[] values = examTime.Split('-');
            dictionaryDirectory = Path.Combine(dictionaryDirectory, values[0], values[1], values[2], accession);
            if (!Directory.Exists(dictionaryDirectory))
            {
                Directory.CreateDirectory(dictionaryDirectory);
            }
            return dictionaryDirectory;
        }

        /// <summary>
        /// 根据OSS_GET_KEY的Parameter添加获取的DICOM字典文件名称
        /// </summary>
        /// <param name="accession">OSS_GET_KEY的Parameter</param>
        /// <param name="examTime">检查日期</param>
        /// <returns>DICOM字典名称</returns>
        private static string GetDictionaryNameByQueryRetrieve(string accession, string examTime)
        {
            string dictionaryDirectory = GetDictionaryDirectoryByQueryRetrieve(accession, examTime);
            // The file is named after the accession and may not exist until GetDictionary builds
            // it.
            return Path.Combine(dictionaryDirectory, accession + "." + Constant.Type_File_Dicom_Dictionary);
        }

        /// <summary>
        /// 通过检查时间获取DICOM字典文件
        /// </summary>
        /// <param name="id">检查编号</param>
        /// <param name="examTime">检查时间</param>
        /// <returns>DICOM字典</returns>
        private static string GetDictionaryNameByExamTime(string examTime, string id)
        {
            // Path_Dictionary is combined as it stands. A null value makes Path.Combine throw
            // ArgumentNullException, and an empty one leaves a path relative to the working
            // directory.
            var dateTime = DateTime.Parse(examTime);
            string dictionaryDirectory = Constant.Path_Dictionary;
            //检查分割
            string year = Constant.GetYear(dateTime);
            string month = Constant.GetMonth(dateTime);
            string day = Constant.GetDay(dateTime);
            dictionaryDirectory = Path.Combine(dictionaryDirectory, year, month, day, id);
            if (!Directory.Exists(dictionaryDirectory))
            {
                Directory.CreateDirectory(dictionaryDirectory);
            }
            return Path.Combine(dictionaryDirectory, id + "." + Constant.Type_File_Dicom_Dictionary);
        }

        /// <summary>
        /// 获取Study元素
        /// </summary>
        /// <param name="dicomDictionary">DICOM字典</param>
        /// <returns>Study元素</returns>
        private static XElement GetStudyElement(Prinolin.Library.Dicom.Dictionary dicomDictionary)
        {
            // Study elements carry only StudyUID and PatientName. SetDictionary matches studies on
            // StudyUID.
            return
                new XElement("Study",
                    new XAttribute("StudyUID", dicomDictionary.StudyUID),
                    new XAttribute("PatientName", dicomDictionary.PatientName));
        }

        /// <summary>
        /// 获取Series元素
        /// </summary>
        /// <param name="dicomDictionary">DICOM字典</param>
        /// <returns>Series元素</returns>
        private static XElement GetSeriesElement(Prinolin.Library.Dicom.Dictionary dicomDictionary)
        {
            // SeriesNumber comes from the file, while the First attribute is added later by
            // SetDictionary.
            return
                new XElement("Series",
                    new XAttribute("SeriesUID", dicomDictionary.SeriesUID),
                    new XAttribute("SeriesNumber", dicomDictionary.SeriesNumber));
        }

        /// <summary>
        /// 获取Instance元素
        /// </summary>
        /// <param name="dicomDictionary">DICOM字典</param>
        /// <returns>Instance元素</returns>
        private static XElement GetInstanceElement(Prinolin.Library.Dicom.Dictionary dicomDictionary)
        {
            // One Instance is written per readable file. Name is what the file-name lookups
            // compare with fileID, and Path is what they join it to.
            return
                new XElement("Instance",
                    new XAttribute("SOPUID", dicomDictionary.SopUID),
                    new XAttribute("InstanceNumber", dicomDictionary.InstanceNumber),
                    new XAttribute("NumberOfFrames", dicomDictionary.NumberOfFrames),
                    new XAttribute("Name", dicomDictionary.Name),
                    new XAttribute("Size", dicomDictionary.Size),
                    new XAttribute("Rows", dicomDictionary.Rows),
                    new XAttribute("Columns", dicomDictionary.Columns),
                    new XAttribute("Path", dicomDictionary.Path));
        }

        /// <summary>
        /// 读取缩略图
        /// </summary>
        /// <param name="thumbFileName">DICOM文件</param>
        /// <returns>缩略图</returns>
        public static string GetThumb(string thumbFileName)
        {
            // Returns null when no thumbnail has been written yet. GetInstanceDictionaries uses
            // that null to decide whether to render one.
            if (!File.Exists(thumbFileName))
            {
                return null;
            }
            //转换Base64
            return Prinolin.Library.Image.ToBase64(thumbFileName);
        }

        /// <summary>
        /// 保存缩略图
        /// </summary>
        /// <param name="dicomFileName">DICOM文件</param>
        /// <param name="thumbFileName">缩略图</param>
        private static bool SetThumb(string dicomFileName, string thumbFileName)
        {
            // Returns false without writing when the DICOM file is missing, including a null name.
            if (!File.Exists(dicomFileName))
            {
                return false;
            }
            //获取缩略图
            var file = global::Dicom.DicomFile.OpenAsync(dicomFileName).Result;
            // OpenAsync is waited on synchronously through Result, so a failure surfaces as
            // AggregateException. Returns false without writing when the file has no PixelData
            // element. The file is then opened a second time by DicomImage for rendering.
            if (!file.Dataset.Contains(global::Dicom.DicomTag.PixelData))
            {
                return false;
            }
            var dicomImage = new global::Dicom.Imaging.DicomImage(dicomFileName);
            // RenderImage gives a fo-dicom image, which is cloned into a System.Drawing Bitmap so
            // GDI+ can scale it. Both the bitmap and the thumbnail are disposed by the using
            // blocks after saving.
            using (var bitmap = global::Dicom.Imaging.WinFormsImageExtensions.AsClonedBitmap(dicomImage.RenderImage()))
            {
                //计算宽高比例
                double width = bitmap.Width;
                double height = bitmap.Height;
                // Width is fixed at 128 pixels, and height keeps the aspect ratio, rounded by
                // Convert.ToInt32. Example: a 512x256 render gives 128x64, and a 256x512 render
                // gives 128x256.
                int mWidth = 128;
                //计算缩放比例
                int mHeight = Convert.ToInt32(mWidth * (height / width));

                //生成缩略图
                using (System.Drawing.Image thumb = bitmap.GetThumbnailImage(mWidth, mHeight, null, IntPtr.Zero))
                {
                    //保存缩略图
                    thumb.Save(thumbFileName);
                }
            }
            // True only after a thumbnail has been saved to thumbFileName.
            return true;
        }

        /// <summary>
        /// 根据检查号获取缩略图
        /// </summary>
        /// <param name="examID">检查号</param>
        /// <param name="seriesID">序列标识</param>
        /// <returns>DICOM文件</returns>
        public static string GetThumbNameByExamID(string examID, string seriesID)
        {
            //获取字典位置
            string directory = GetDictionaryDirectoryByExamID(examID);
            // Null means no ExamInfo row. The path returned below matches where SetDictionary
            // writes series thumbnails next to this exam's dictionary, and the file may not exist
            // yet.
            if (directory == null)
            {
                return null;
            }
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            return Path.Combine(directory, seriesID + "." + Constant.Type_File_Dicom_Thumb);
        }

        /// <summary>
        /// 根据登记号获取缩略图
        /// </summary>
        /// <param name="registerID">登记号</param>
        /// <param name="seriesID">序列标识</param>
        /// <returns>DICOM文件</returns>
        public static string GetThumbNameByRegisterID(string registerID, string seriesID)
        {
            //获取字典位置
            string directory = GetDictionaryDirectoryByRegisterID(registerID);
            // The path matches the one SetDictionary writes next to the register-ID dictionary and
            // the one GetInstanceDictionaries checks. The file may not exist yet.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            return Path.Combine(directory, seriesID + "." + Constant.Type_File_Dicom_Thumb);
        }

        /// <summary>
        /// 根据检查时间获取缩略图
        /// </summary>
        /// <param name="examTime">检查时间</param>
        /// <param name="id">检查编号</param>
        /// <param name="series">序列标识</param>
        /// <returns>缩略图</returns>
        public static string GetThumbNameByExamTime(string examTime, string id, string series)
        {
            // Uses the same year\month\day\id folder as GetDictionaryNameByExamTime, so the path
            // matches the thumbnails written when that dictionary is rebuilt.
            var dateTime = DateTime.Parse(examTime);
            //检查分割
            string year = Constant.GetYear(dateTime);
            string month = Constant.GetMonth(dateTime);
            string day = Constant.GetDay(dateTime);
            string directory = Path.Combine(Constant.Path_Dictionary, year, month, day, id);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            return Path.Combine(directory, series + "." + Constant.Type_File_Dicom_Thumb);
        }
        #endregion

        #region 配置文件
        /// <summary>
        /// 优先从配置文件中获取字典
        /// </summary>
        /// <param name="registerID"> 登记号</param>
        /// <returns>字典</returns>
        private static string GetIniDictionaryByRegisterID(string registerID)
        {
            //获取中间文件优先
            List<string> iniNameList = GetIniNameList(registerID);
            // Each ini file is parsed on its own and its studies are appended, so a study listed
            // in two ini files appears twice. With no ini files, the result serializes to "[]".
            List<Dictionary<string, object>> studyDictionarys = new List<Dictionary<string, object>>();

            //序列化集合
            foreach (var iniName in iniNameList)
            {
                List<string> lines = File.ReadAllLines(iniName).ToList();
                studyDictionarys.AddRange(GetStudyDictionaries(lines, registerID));
            }
            // The JSON keys come from dictionaries rather than XML attributes, so no '@' prefix
            // appears, though the caller's Replace still runs over it.
            return JsonConvert.SerializeObject(studyDictionarys);
        }

        /// <summary>
        /// 解析检查
        /// </summary>
        /// <param name="lines">文件行</param>
        /// <param name="registerID">登记号</param>
        /// <returns>字典</returns>
        private static List<Dictionary<string, object>> GetStudyDictionaries(List<string> lines, string registerID)
        {
            // Every line starting with "study" is a candidate, including those under series
            // headers. The text between the first and any second '=' is the StudyUID, and a study
            // line without '=' throws IndexOutOfRangeException. Each new UID starts a full rescan
            // of the lines for its series, so the work grows with studies times lines.
            List<string> studyUIDs = new List<string>();
            List<Dictionary<string, object>> studyDictionarys = new List<Dictionary<string, object>>();

            //遍历所有行
            for (int ilines = 0, length = lines.Count; ilines < length; ilines++)
            {
                //当前行
                string line = lines[ilines];

                //检查内容
                if (!line.StartsWith("study"))
                {
                    continue;
                }

                //检查号
                string study = line.Split('=')[1];

                //未添加检查
                if (studyUIDs.Contains(study))
                {
                    continue;
                }

                //添加检查号
                studyUIDs.Add(study);
                // Gives {"Study": {"StudyUID": …, "Series": [...]}} per study, mirroring the
                // Study/Series nesting of the JSON built from the XML dictionary.
                var study_dictionary = new Dictionary<string, object> { { "StudyUID", study }, { "Series", GetSeriesDictionaries(lines, registerID, study) } };
                var study_dictionary_inner = new Dictionary<string, object> { { "Study", study_dictionary } };
                studyDictionarys.Add(study_dictionary_inner);
            }
            return studyDictionarys;
        }

        /// <summary>
        /// 获取系列
        /// </summary>
        /// <param name="lines">文件行</param>
        /// <param name="studyUID">检查号</param>
        /// <returns>系列</returns>
        private static List<Dictionary<string, object>> GetSeriesDictionaries(List<string> lines, string registerID, string studyUID)
        {
            List<Dictionary<string, object>> seriesDictionarys = new List<Dictionary<string, object>>();

            //遍历所有行
            for (int ilines = 0, length = lines.Count; ilines < length; ilines++)
            {
                //当前行
                string line = lines[ilines];

                //查找系列
                if (!line.StartsWith("[se") || ilines + 1 >= lines.Count)
                {
                    continue;
                }

                //序列检查
                string studyLine = lines[ilines + 1];
                if (!studyLine.StartsWith("study"))
                {
                    continue;
                }

                //检查号
                string study = studyLine.Split('=')[1];
                if (!study.Equals(studyUID))
                {
                    continue;
                }

                //系列信息
                string seriesUID = line.Substring(3).TrimEnd(']');
                // SeriesNumber is the 1-based position of the series within this study in file
                // order, not a value read from the ini. Example: the header "[se1.2.3]" gives
                // SeriesUID "1.2.3" by dropping "[se" and the trailing ']'.
                string seriesNumber = (seriesDictionarys.Count + 1).ToString();
                var series_dictionary = new Dictionary<string, object> { { "SeriesUID", seriesUID }, { "SeriesNumber", seriesNumber }, { "Instance", GetInstanceDictionaries(lines, registerID, seriesUID) } };
                seriesDictionarys.Add(series_dictionary);
            }
            return seriesDictionarys;
        }

        /// <summary>
        /// 获取图片
        /// </summary>
        /// <param name="lines">文件行</param>
        /// <param name="seriesUID">系列标识</param>
        /// <returns>图片</returns>
        private static List<Dictionary<string, object>> GetInstanceDictionaries(List<string> lines, string registerID, string seriesUID)
        {
            // Rescans all lines for this series' header, then collects "fl" lines until the next
            // "[se" header, returning at that point. A series in the last block is collected to
            // the end of the file.
            List<Dictionary<string, object>> instanceDictionarys = new List<Dictionary<string, object>>();

            //遍历所有行
            for (int ilines = 0, length = lines.Count; ilines < length; ilines++)
            {
                //当前行
                string line = lines[ilines];

                //查找系列
                if (!line.StartsWith("[se"))
                {
                    continue;
                }

                //检查系列
                string series = line.Substring(3).TrimEnd(']');
                if (!series.Equals(seriesUID))
                {
                    continue;
                }

                //查找图片
                for (int ii = ilines + 1; ii < length; ii++)
                {
                    line = lines[ii];
                    if (line.StartsWith("[se"))
                    {
                        return instanceDictionarys;
                    }
                    if (!line.StartsWith("fl"))
                    {
                        continue;
                    }

                    //图片信息
                    string instanceName = line.Split('=')[0].Replace("fl", string.Empty);
                    string[] values = line.Split('=')[1].Split('|');
                    //PMS图片顺序
                    string instanceNumber = values[1];
                    //文件大小
                    string instanceSize = null;
                    if (6 < values.Length)
                    {
                        instanceSize = values[6];
                    }
                    var instance_dictionary = new Dictionary<string, object> { { "InstanceNumber", instanceNumber }, { "Name", instanceName }, { "Size", instanceSize } };
                    //获取缩略图
                    if (instanceNumber == "1")
                    {
                        // Only the exact text "1" triggers thumbnail work. The DICOM file is
                        // searched for among the folders of the register ID and rendered only if
                        // no thumbnail file exists yet. When the file is not found, the name is
                        // null and SetThumb returns false.
                        string dicomName = GetDicomName(registerID, instanceName);
                        string thumbName = GetThumbNameByRegisterID(registerID, seriesUID);
                        if (GetThumb(thumbName) == null)
                        {
                            SetThumb(dicomName, thumbName);
                        }
                    }
                    // Every "fl" line of the series is added, whether or not its thumbnail step
                    // ran.
                    instanceDictionarys.Add(instance_dictionary);
                }
            }
            return instanceDictionarys;
        }
        #endregion
    }
}
