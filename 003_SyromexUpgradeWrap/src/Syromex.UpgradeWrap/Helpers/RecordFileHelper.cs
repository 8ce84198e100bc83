using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Text;
using Syromex.SharpUpgrade;

namespace Syromex.UpgradeWrap.Helpers
{
    internal static class RecordFileHelper
    {
        private static Encoding encoding = Encoding.UTF8;
        private static string appIdPath = "";
        public static void AddSecurityControll2File(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    return;
                }
                FileInfo fileInfo = new FileInfo(filePath);
                if (!fileInfo.Exists)
                {
                    return;
                }
                FileSecurity fSecurity = fileInfo.GetAccessControl();
                fSecurity.AddAccessRule(new FileSystemAccessRule("Everyone", FileSystemRights.Modify, AccessControlType.Allow));
                fSecurity.AddAccessRule(new FileSystemAccessRule("Users", FileSystemRights.Modify, AccessControlType.Allow));
                fileInfo.SetAccessControl(fSecurity);
            }
            catch (Exception)
            {
            }
        }

        public static void AddSecurityControll2Folder(string dirPath)
        {
            try
            {
                if (string.IsNullOrEmpty(dirPath))
                {
                    return;
                }
                DirectoryInfo dir = new DirectoryInfo(dirPath);
                if (!dir.Exists)
                {
                    return;
                }
                DirectorySecurity dSecurity = dir.GetAccessControl(AccessControlSections.All);
                // Add the FileSystemAccessRule to the security settings.
                InheritanceFlags inherits = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                FileSystemAccessRule dfsAccessRule = new FileSystemAccessRule("Everyone", FileSystemRights.Modify, inherits, PropagationFlags.None, AccessControlType.Allow);
                FileSystemAccessRule dfsAccessRuleForUsers = new FileSystemAccessRule("Users", FileSystemRights.Modify, inherits, PropagationFlags.None, AccessControlType.Allow);
                bool isModified = false;
                dSecurity.ModifyAccessRule(AccessControlModification.Add, dfsAccessRule, out isModified);
                dSecurity.ModifyAccessRule(AccessControlModification.Add, dfsAccessRuleForUsers, out isModified);
                // Set the new access settings.
                dir.SetAccessControl(dSecurity);
            }
            catch (Exception)
            {
            }
        }

        public static string AppIdPath
        {
            get { return appIdPath; }
        }

        /// <summary>
        /// 必须保证appIdPath存在
        /// </summary>
        public static void InitPath(string app_id)
        {
            appIdPath = Path.Combine(Const.rootFolder,app_id);
            try
            {
                if (!Directory.Exists(appIdPath))
                {
                    Directory.CreateDirectory(appIdPath);
                }
            }
            catch ( Exception ex)
            {
                Trace.WriteLine(ex.ToString(), "RecordFileHelper.InitPath");
            }
            AddSecurityControll2Folder(appIdPath);
        }

        /// <summary>
        /// 删除所有无用文件（除记录文件与DB文件）
        /// </summary>
        public static void DeleteOldFile()
        {
            DirectoryInfo di = new DirectoryInfo(Const.rootFolder);
            FileSystemInfo[] fsi = di.GetFileSystemInfos();
            foreach (var item in fsi)
            {
                if (item is DirectoryInfo) continue;
                if (String.Compare("port", item.Name, true) == 0) continue;
                if (String.Compare("InstallService.log", item.Name, true) == 0) continue;
                try
                {
                    File.Delete(item.FullName);
                }
                catch (Exception)
                { }
            }
        }
        /// <summary>
        /// 清空记录关于安装包的文件
        /// </summary>
        public static void DeleteAllRecord()
        {
            #region delete file
            try
            {
                //更新完成后保存BundleId+PackageVersion，用于后续检测
                string UpdateRecordPath = Path.Combine(appIdPath, "UpdateRecord");
                if (File.Exists(UpdateRecordPath))
                {
                    File.Delete(UpdateRecordPath);
                }
            }
            catch (Exception)
            {
            }
            try
            {
                //更新完成后保存BundleId+PackageVersion，用于后续检测
                string ForceUpdatePath = Path.Combine(appIdPath, "ForceUpdateRecord");
                if (File.Exists(ForceUpdatePath))
                {
                    File.Delete(ForceUpdatePath);
                }
            }
            catch (Exception)
            {
            }

            try
            {
                //保存要更新的模块列表
                string ParameterPath = Path.Combine(appIdPath, "Parameter");
                if (File.Exists(ParameterPath))
                {
                    File.Delete(ParameterPath);
                }
            }
            catch (Exception)
            {
            }
            try
            {
                //保存窗口显示位置
                string DisplayPath = Path.Combine(appIdPath, "Display");
                if (File.Exists(DisplayPath))
                {
                    File.Delete(DisplayPath);
                }
            }
            catch (Exception)
            {
            }

            try
            {
                string ResponsePath = Path.Combine(appIdPath, "Response");
                if (File.Exists(ResponsePath))
                {
                    File.Delete(ResponsePath);
                }
            }
            catch (Exception)
            {
            }
            #endregion
        }

        /// <summary>
        /// 读取更新记录
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> ReadModuleUpdated()
        {
            //更新完成后保存BundleId+PackageVersion，用于后续检测
            string UpdateRecordPath = Path.Combine(appIdPath, "UpdateRecord");
            return ReadFileToDictStr2Str(UpdateRecordPath);
        }

        public static void WriteModuleUpdated(string module_id, string ver)
        {
            string UpdateRecordPath = Path.Combine(appIdPath, "UpdateRecord");
            var updateModuleId2Ver = ReadFileToDictStr2Str(UpdateRecordPath);
            updateModuleId2Ver[module_id] = ver;
            WriteFileToDictStr2Str(UpdateRecordPath, updateModuleId2Ver);
        }
        public static Dictionary<string, string> ReadModuleForceUpdated()
        {
            //更新完成后保存BundleId+PackageVersion，用于后续检测
            string UpdateRecordPath = Path.Combine(appIdPath, "ForceUpdateRecord");
            return ReadFileToDictStr2Str(UpdateRecordPath);
        }

        public static void WriteModuleForceUpdated(string module_id, string ver)
        {
            string UpdateRecordPath = Path.Combine(appIdPath, "ForceUpdateRecord");
            var updateModuleId2Ver = ReadFileToDictStr2Str(UpdateRecordPath);
            updateModuleId2Ver[module_id] = ver;
            WriteFileToDictStr2Str(UpdateRecordPath, updateModuleId2Ver);
            AddSecurityControll2File(UpdateRecordPath);
        }

        private static Dictionary<string, string> ReadFileToDictStr2Str(string filePath)
        {
            //默认应该为null，为了方便返回对象，故赋予非null默认值{}
            Dictionary<string, string> updateModuleId2Ver = new Dictionary<string, string>();
            if (!File.Exists(filePath))
            {
                return updateModuleId2Ver;
            }
            using (Stream s = File.OpenRead(filePath))
            {
                using (StreamReader sr = new StreamReader(s, encoding))
                {
                    string content = sr.ReadToEnd();
                    updateModuleId2Ver = JsonConvert.DeserializeObject<Dictionary<string, string>>(content) ?? updateModuleId2Ver;
                }
            }
            return updateModuleId2Ver;
        }

        private static void WriteFileToDictStr2Str(string filePath, Dictionary<string, string> updateModuleId2ver)
        {
            string content = JsonConvert.SerializeObject(updateModuleId2ver, Formatting.Indented);
            File.WriteAllText(filePath, content, encoding);
            AddSecurityControll2File(filePath);
        }


        /// <summary>
        /// 一天之内弹框一次
        /// </summary>
        /// <returns></returns>
        public static bool AutoPopUpRecord(bool isupdate=false)
        {
            bool result = false;
            string autoPopRecordPath = Path.Combine(appIdPath, "AutoPopRecord");
            if (isupdate)
            {
                var t = DateTime.Now;
                string date = t.ToString("yyyy-MM-dd");
                File.WriteAllText(autoPopRecordPath, date, encoding);
            }
            else if (File.Exists(autoPopRecordPath))
            {
                string date = File.ReadAllText(autoPopRecordPath, encoding);
                var oldtime = DateTime.ParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

                if (DateTime.Now.Year == oldtime.Year)
                {
                    if (DateTime.Now.Month == oldtime.Month)
                    {
                        if (DateTime.Now.Day == oldtime.Day)
                        {
                            result = true;
                        }
                    }
                }
            }
            AddSecurityControll2File(autoPopRecordPath);
            return result;
        }

        #region 请求服务器Request
        /// <summary>
        /// 读取向服务器请求要更新模块记录
        /// </summary>
        /// <returns></returns>
        public static Dictionary<String, ModuleUpgradeInfo> ReadModuleUpdatedInfoArg()
        {
            string updateInfoPath = Path.Combine(appIdPath, "Parameter");
            return ReadModuleUpgradeInfoDict(updateInfoPath);
        }

        /// <summary>
        /// web写入告诉UpdateViewer要更新的模块列表，默认写出到指定位置path
        /// </summary>
        /// <param name="moduleId2UpgradeInfo"></param>
        /// <returns></returns>
        public static string WriteWebModuleUpdatedInfoArg(Dictionary<String, ModuleUpgradeInfo> moduleId2UpgradeInfo)
        {
            //保存要更新的模块列表
            string path = Path.Combine(appIdPath, "Parameter");
            WriteModuleUpgradeInfoDict(path, moduleId2UpgradeInfo);
            return path;
        }
        #endregion

        #region 服务器响应Response
        /// <summary>
        /// UpdateViewer读取请求响应web返回的模块列表
        /// </summary>
        /// <returns></returns>
        public static Dictionary<String, ModuleUpgradeInfo> ReadWebModuleUpdatedInfo()
        {
            string updateInfoPath = Path.Combine(appIdPath, "Response");
            return ReadModuleUpgradeInfoDict(updateInfoPath);
        }

        /// <summary>
        /// 读取Response中的文件内容，写入更新信息,由web调用
        /// </summary>
        /// <param name="modules"></param>
        public static void WriteWebModuleUpdatedInfo(JArray modules)
        {
            Dictionary<String, ModuleUpgradeInfo> moduleId2UpgradeInfo = new Dictionary<string, ModuleUpgradeInfo>();
            foreach (JObject item in modules)
            {
                ModuleUpgradeInfo info = item.ToObject<ModuleUpgradeInfo>();
                moduleId2UpgradeInfo[info.module_id] = info;
            }

            //保存升级信息，直接写入UpdateViewer的Response
            string responsePath = Path.Combine(appIdPath, "Response");
            WriteModuleUpgradeInfoDict(responsePath, moduleId2UpgradeInfo);
        }
        #endregion

        private static Dictionary<String, ModuleUpgradeInfo> ReadModuleUpgradeInfoDict(string filePath)
        {
            //默认应该为null，为了方便返回对象，故赋予非null默认值{}
            Dictionary<String, ModuleUpgradeInfo> ret = new Dictionary<string, ModuleUpgradeInfo>();

            if (!File.Exists(filePath))
            {
                return ret;
            }

            using (Stream s = File.OpenRead(filePath))
            {
                using (StreamReader sr = new StreamReader(s, encoding))
                {
                    string content = sr.ReadToEnd();
                    ret = JsonConvert.DeserializeObject<Dictionary<String, ModuleUpgradeInfo>>(content) ?? ret;
                }
            }
            return ret;
        }
        /// <summary>
        /// 将模块列表写入文件
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="moduleId2UpgradeInfo"></param>
        private static void WriteModuleUpgradeInfoDict(string filePath, Dictionary<String, ModuleUpgradeInfo> moduleId2UpgradeInfo)
        {
            //Response文件有可能已经存在，清空
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (FileStream stream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, 4096))
            {
                stream.Seek(0, SeekOrigin.Begin);
                string json = JsonConvert.SerializeObject(moduleId2UpgradeInfo, Formatting.Indented);
                using (StreamWriter writer = new StreamWriter(stream, encoding))
                {
                    writer.Write(json);
                }
            }
            AddSecurityControll2File(filePath);
        }

        /// <summary>
        /// 读取窗口显示参数
        /// </summary>
        /// <returns></returns>
        public static DisplayParameters ReadDisplayParameters()
        {
            string displayPath = Path.Combine(appIdPath, "Display");
            DisplayParameters parameters = new DisplayParameters();
            if (!File.Exists(displayPath))
            {
                return parameters;
            }
            using (Stream s = File.OpenRead(displayPath))
            {
                using (StreamReader sr = new StreamReader(s, encoding))
                {
                    string content = sr.ReadToEnd();
                    parameters = JsonConvert.DeserializeObject<DisplayParameters>(content) ?? parameters;
                }
            }
            return parameters;
        }

        /// <summary>
        /// 保存窗口显示参数
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static string WriteDisplayParameters(DisplayParameters parameters)
        {
            string displayPath = Path.Combine(appIdPath, "Display");
            if (File.Exists(displayPath))
            {
                File.Delete(displayPath);
            }
            string content = JsonConvert.SerializeObject(parameters, Formatting.Indented);
            File.WriteAllText(displayPath, content, encoding);
            AddSecurityControll2File(displayPath);
            return displayPath;
        }
    }
}
