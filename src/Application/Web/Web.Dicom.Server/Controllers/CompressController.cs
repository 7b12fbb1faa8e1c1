/*
 * Builds a downloadable zip package of one patient's DICOM images together with a viewer tool, and
 * tells callers where a finished package can be downloaded. Both endpoints derive the package name
 * from MD5.Encrypt of pn + "_" + rc. Because of that, Address can only find packages that Compress
 * built for the same pn and rc. Compress takes the images from the first configured DICOM root
 * that has them and copies them, with the viewer, into a staging folder named after that value. It
 * then zips the staging folder into CompressPath and prunes expired packages after every call.
 */
using Prinolin.Library.Encryptor;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Web.Http;
using Web.Dicom.Server.Models;

namespace Web.Dicom.Server.Controllers
{
    /// <summary>
    /// The routes are compress/get and compress/add; both take rc and pn, and add also takes eid.
    /// </summary>
    [RoutePrefix("compress")]
    public class CompressController : ApiController
    {
        #region 与外网交互
        /// <summary>
        /// 获取压缩包路径
        /// </summary>
        [HttpGet]
        [Route("get")]
        public string Address(string rc, string pn)
        {
            try
            {
                //将HIS提供的压缩包地址，加密字符串，拼接成在医学影像服务压缩包所在路径，以mapRoot相对路径或物理路径形式
                CompressConfig config = Constant.GetCompressConfig();
                // This name must match the one Compress builds: for pn "P" and rc "R" the input is
                // "P_R", and the one result names both the physical package and its download
                // address.
                string fileName = MD5.Encrypt(pn + "_" + rc);
                // compressPath is the physical file that is checked. downLoadAddress shares only
                // the file name and extension, joined onto DownloadPath, and is what the caller
                // receives.
                string compressPath = Path.Combine(config.CompressPath, fileName + "." + config.CompressType);
                string downLoadAddress = Path.Combine(config.DownloadPath, fileName + "." + config.CompressType);
                FileInfo fi = new FileInfo(compressPath);
                if (fi.Exists)
                {
                    // Status 1 carries the download address. Status 0 with null data means no
                    // package exists yet, or DeleteExpiredPackage has already removed it.
                    return Newtonsoft.Json.JsonConvert.SerializeObject(Prinolin.Library.Result.Get(1, null, downLoadAddress));
                }
                else
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(Prinolin.Library.Result.Get(0, null, null));
                }
            }
            catch (Exception e)
            {
                string parameter = "RegisterID: " + rc + ", PatientName: " + pn;
                return Newtonsoft.Json.JsonConvert.SerializeObject(Constant.ExceptionHandler(e, parameter, Request.RequestUri.AbsoluteUri));
            }
        }
        #endregion 

        #region 与HIS通信
        /// <summary>
        /// 压缩方法
        /// </summary>
        [HttpGet]
        [Route("add")]
        public string Compress(string rc, string pn, string eid)
        {
            try
            {
                // The same derivation as in Address, so the package built here is the one Address
                // later reports.
                string fileName = MD5.Encrypt(pn + "_" + rc);
                //获取图像目录
                CompressConfig config = Constant.GetCompressConfig();
                // The source lookup uses both rc and eid. The staging destination on the next line
                // passes a null exam ID, so only rc shapes the subfolder.
                string dicomSourcePath = GetDicomSourcePath(rc, eid, config);
                // The staging layout is UncompressPath/<name>/<relative directory for rc>, so the
                // images sit beneath the folder that the viewer is copied into.
                string dicomFilePath = Path.Combine(config.UncompressPath, fileName, Constant.GetRelativeDirectory(rc, null));
                // Null means no configured root contained the relative directory, and the method
                // stops before anything is copied.
                if (string.IsNullOrEmpty(dicomSourcePath))
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(Prinolin.Library.Result.Get(0, "影像文件路径配置错误", string.Empty));
                }
                if (string.IsNullOrEmpty(dicomFilePath))
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(Prinolin.Library.Result.Get(0, "待压缩路径配置错误", string.Empty));
                }
                // Existing destination files are replaced one by one, so repeating the call for
                // the same pn and rc refreshes the staged images instead of failing.
                CopyDirectory(dicomSourcePath, dicomFilePath);

                //复制浏览工具
                string viewerSourcePath = config.ViewerPath;
                string viewerFilePath = Path.Combine(config.UncompressPath, fileName);
                if (string.IsNullOrEmpty(viewerSourcePath))
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(Prinolin.Library.Result.Get(0, "影像浏览工具配置错误", string.Empty));
                }
                if (string.IsNullOrEmpty(viewerFilePath))
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(Prinolin.Library.Result.Get(0, "待压缩路径配置错误", string.Empty));
                }
                // The viewer lands in the root of the staging folder, so the archive holds the
                // viewer next to the image subdirectory.
                CopyDirectory(viewerSourcePath, viewerFilePath);

                //开始压缩
                string unCompressPath = Path.Combine(config.UncompressPath, fileName);
                // This is the same path that Address checks for existence.
                string compressPath = Path.Combine(config.CompressPath, fileName + "." + config.CompressType);
                if (string.IsNullOrEmpty(unCompressPath))
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(Prinolin.Library.Result.Get(0, "待压缩路径配置错误", string.Empty));
                }
                if (string.IsNullOrEmpty(compressPath))
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(Prinolin.Library.Result.Get(0, "已压缩路径配置错误", string.Empty));
                }
                CompressDirectory(unCompressPath, compressPath);
                return Newtonsoft.Json.JsonConvert.SerializeObject(Prinolin.Library.Result.Get(1, string.Empty, string.Empty));
            }
            catch (Exception e)
            {
                string parameter = "RegisterID: " + rc + " PatientName: " + pn + "ExamID: " + eid;
                return Newtonsoft.Json.JsonConvert.SerializeObject(Constant.ExceptionHandler(e, parameter, Request.RequestUri.AbsoluteUri));
            }
            finally 
            {
                // Runs on every exit, including the configuration-error returns and the exception
                // path. Its own errors are caught inside, so they never replace the returned
                // result.
                DeleteExpiredPackage();
            }
        }

        #region 公用方法
        /// <summary>
        ///删除过期压缩包 
        /// </summary>
        private void DeleteExpiredPackage()
        {
            try 
            {
                CompressConfig config = Constant.GetCompressConfig();
                string[] files = Directory.GetFiles(config.CompressPath);
                foreach (string file in files)
                {
                    // A package is removed once its creation time plus Expire days lies in the
                    // past. For example, with Expire 7, a file created on day 1 at 10:00 is
                    // deleted by the first call after day 8 at 10:00.
                    if (File.GetCreationTime(file).AddDays(config.Expire) < DateTime.Now)
                    {
                        File.Delete(file); 
                    }
                }
            }
            catch (Exception e) 
            {
                // Errors are logged and swallowed. If the loop fails partway, the remaining files
                // stay and the caller is unaffected.
                Constant.ExceptionHandler(e, string.Empty, "CompressController/DeleteExpiredPackage");
            }
        }

        /// <summary>
        /// 获取dicom影像所在的绝对路径
        /// </summary>
        private string GetDicomSourcePath(string registerID, string examID, CompressConfig config)
        {
            string sourcePath = null;
            string sourceRelativePath = Constant.GetRelativeDirectory(registerID, examID);
            List<string> sourceRoot = config.DicomPath;
            // Roots are tried in list order and empty entries are skipped. The first root whose
            // combined directory exists wins, and FullName makes the result absolute. If none
            // exists, null is returned.
            for (int i = 0; i < sourceRoot.Count; i++)
            {
                string item = sourceRoot[i];
                if (!string.IsNullOrEmpty(item))
                {
                    DirectoryInfo dir = new DirectoryInfo(Path.Combine(item, sourceRelativePath));
                    if (dir.Exists)
                    {
                        sourcePath = dir.FullName;
                        break;
                    }
                }
            }
            return sourcePath;
        }

        /// <summary>
        /// 复制文件夹中的所有文件和文件夹至指定文件夹
        /// </summary>
        private void CopyDirectory(string sourcePath, string destinationPath)
        {
            //获取所有文件夹
            DirectoryInfo source = new DirectoryInfo(sourcePath);
            // The destination is created first so the recursive calls and file copies have a
            // parent. Subdirectories are copied before the files at this level.
            if (!Directory.Exists(destinationPath))
            {
                Directory.CreateDirectory(destinationPath);
            }
            DirectoryInfo[] children = source.GetDirectories();
            for (int i = 0; i < children.Length; i++)
            {
                //递归复制文件夹
                CopyDirectory(children[i].FullName, Path.Combine(destinationPath, children[i].Name));
            }
            //获取所有文件
            FileInfo[] fileList = source.GetFiles();
            for (int i = 0; i < fileList.Length; i++)
            {
                CopyFile(fileList[i].FullName, Path.Combine(destinationPath, fileList[i].Name));
            }
        }

        /// <summary>
        /// 复制文件件
        /// </summary>
        private void CopyFile(string sourcePath, string destinationPath)
        {
            // A missing source file is skipped silently. An existing destination is deleted first
            // because File.Copy without the overwrite flag throws when the target exists.
            if (!File.Exists(sourcePath))
            {
                return;
            }
            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }
            File.Copy(sourcePath, destinationPath);
        }

        /// <summary>
        /// 删除文件夹中的所有文件和文件夹
        /// </summary>
        private void DeleteDirectory(string destinationPath)
        {
            // Does nothing if the directory is absent. Otherwise subdirectories are removed
            // recursively before this level's files are deleted.
            if (!Directory.Exists(destinationPath))
            {
                return;
            }
            DirectoryInfo directory = new DirectoryInfo(destinationPath);
            DirectoryInfo[] children = directory.GetDirectories();
            if (children.Length != 0)
            {
                for (int i = 0; i < children.Length; i++)
                {
                    //递归删除文件夹
                    DeleteDirectory(children[i].FullName);
                }
            }
            FileInfo[] fileList = directory.GetFiles();
            if (fileList.Length != 0)
            {
                for (int i = 0; i < fileList.Length; i++)
                {
                    DeleteFile(fileList[i].FullName);
                }
            }
            // If files still remain after the deletion pass, it waits five seconds and then calls
            // Directory.Delete anyway. That call throws if the directory is still not empty.
            if (directory.GetFiles().Length == 0)
            {
                Directory.Delete(directory.FullName);//删除空文件夹
            }
            else
            {
                System.Threading.Thread.Sleep(5000);
                Directory.Delete(directory.FullName);//删除空文件夹 
            }
        }

        /// <summary>
        /// 删除文件件
        /// </summary>
        private void DeleteFile(string destinationPath)
        {
            if (!File.Exists(destinationPath))
            {
                return;
            }
             
            File.Delete(destinationPath);
             
        }

        /// <summary>
        /// 压缩文件夹中所有文件
        /// </summary>
        private void CompressDirectory(string sourcePath, string destinationPath)
        {
            // Any older package is removed first because ZipFile.CreateFromDirectory throws when
            // the destination file exists.
            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }
            // Passing true makes the staging folder itself the top-level entry in the archive, and
            // Fastest favours speed over compression ratio.
            ZipFile.CreateFromDirectory(sourcePath, destinationPath, CompressionLevel.Fastest, true);
        }
        #endregion
        #endregion 
    }
}
