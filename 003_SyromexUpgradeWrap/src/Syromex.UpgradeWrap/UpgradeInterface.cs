/*
 * Exposes a static entry point that drives module upgrades for a host application. OnInitialize
 * must run first: it prepares record paths, extracts embedded client files into a versioned
 * folder, normalizes the language and initializes libcurl, and the upgrade operations throw
 * NullReferenceException if it was skipped or failed. A query through OnQueryUpgrade or
 * OnAsynQueryUpgrade fills moduleId2Info from the record file when it succeeds; the form methods
 * then pick modules from that cache, write display parameters to files and launch the extracted
 * client executable. ForcedUpdate instead runs an upgrade task in this process and tracks it in
 * updateingModuleId2Ver, so ShowUpdateForm refuses to open while one is running. All of this state
 * lives in static fields shared by every caller.
 */
using CurlSharp;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using Syromex.UpgradeWrap.Tasks;
using Syromex.UpgradeWrap.Helpers;
using System.IO;
using System.Diagnostics;

namespace Syromex.UpgradeWrap
{
    public static class UpgradeInterface
    {
        /// <summary>
        /// Set when the last query finished with any status other than Success, reset when a new
        /// query starts, and forwarded to the client in the display parameters.
        /// </summary>
        private static bool bQueryUpgradeError = false;
        /// <summary>
        /// Turned on when a file named UpgradeDebug sits in the application base folder; it makes
        /// ResourceRelease delete and re-extract the client folder and is passed to the tasks and
        /// the client.
        /// </summary>
        private static bool bDebug = false;
        private static string language;
        private static string portPath = Const.rootFolder;
        private static string app_id;
        private static string sku;
        /// <summary>
        /// Timeouts in seconds; they are read when a task or the display parameters are created, so
        /// a change affects only later ones.
        /// </summary>
        private static int s_requestTimeOutSec = 30;
        private static int s_downloadTimeOutSec = 120;
        /// <summary>
        /// Set by ClientFolder to AppIdPath\Client\&lt;assembly version&gt;; the extracted client
        /// executable and its resources live here.
        /// </summary>
        private static string s_clientFolder = "";
        private static string s_failJmpUrl = "";
        private static string s_googleTrackingID = "";
        /// <summary>
        /// Becomes true only after every step of OnInitialize succeeded; the upgrade operations
        /// check it.
        /// </summary>
        private static bool isInit = false;

        /// <summary>
        /// Null until a query succeeds, then loaded from the record file; its entries are shared
        /// objects that GetModuleUpgradeInfo and the form methods change in place.
        /// </summary>
        static Dictionary<string, ModuleUpgradeInfo> moduleId2Info;
        static Dictionary<string, string> moduleId2Name;
        /// <summary>
        /// Copied from the query task on success and used to gate ShowAutoUpdateForm; a failed
        /// query leaves the previous value.
        /// </summary>
        static bool isAutoUpgrade;

        /// <summary>
        /// Launch details for the client; LaunchSharpUpgrade only overwrites them with non-empty
        /// values, so they persist across calls until UpdateAutoLaunch replaces them.
        /// </summary>
        static string s_launchModuleId;
        static string s_launchAppPath;
        static string s_launchArguments;
        /// <summary>
        /// Application base folder of this AppDomain, handed to the client as killAppPath.
        /// </summary>
        static string s_KillAppPath;
        /// <summary>
        /// Module id to version for forced updates started by ForcedUpdate and not yet completed;
        /// replaced with an empty map at each query.
        /// </summary>
        static Dictionary<string, string> updateingModuleId2Ver = new Dictionary<string, string>();

        #region Interface

        /// <summary>
        /// Must init befor upgrade;
        /// for solve 32/64 dll problem, you should call this function by 32bit exe.
        /// 初始化
        /// 此方法由具体管家模块调用，完成相关的初始化，之后才能启动其它后续升级流程。
        /// </summary>
        /// <param name="app_id">Syromex product id for upgrade;
        /// 在服务器上为每个产品定义的的唯一 App ID 值：
        /// 目前有： 
        /// 102： WonderCenter
        /// 10601：Interactivity
        /// 51101: Recovery for Word
        /// 51201: Recovery for Excel
        /// 51301: Recovery for Power Point
        /// 5101： Recovery For Windows（即 DataRescue Center）
        /// 5201：Recovery For Mac（即MDR）
        /// 113：Crashfixer
        /// 602：Picvisor
        /// 69：appToolkit 
        /// 61：filmrBarcode  
        /// 147：appRefactor
        /// 58：Document Scanner
        /// </param>
        /// <param name="language">接口语言类型: 
        /// "en-US"	English (vip;fm)
        /// "zh-CN"	Chinese(Simplify)
        /// "zh-TW"	Chinese(Traditional)
        /// "fr-FR"	French (vip;fm) ;
        /// "de-DE"	German(vip;fm)
        /// "it-IT"	Italian(VIP mode)
        /// "ja-JP"	Japanese(vip;fm) 
        /// "pt-PT"	Portuguese(vip;fm)
        /// "es-ES"	Spanish (vip;fm)
        /// "ru-RU"	Russian(vip mode)
        /// "nl-NL"	Netherlands (vip mode) 
        /// "ar-SA"	Arabic(vip mode) </param>
        /// <param name="sku"></param>
        public static void OnInitialize(string app_id, string language, string sku, string googleTrackingID)
        {            
            // The steps run in order: InitPath must come before ClientFolder, which reads
            // AppIdPath, and bDebug must be known before ResourceRelease. Any exception is only
            // traced, and because isInit is set last it then stays false, so later calls throw.
            try
            {
                // libcurl's global state is released when the thread exits or an unhandled
                // exception occurs, pairing with the GlobalInit below.
                Application.ThreadExit += Application_ThreadExit;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                RecordFileHelper.InitPath(app_id);
                ClientFolder();
                RecordFileHelper.DeleteOldFile();
                s_KillAppPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

                // The marker file's contents are not read; its presence alone enables debug mode.
                if (File.Exists(Path.Combine(s_KillAppPath, "UpgradeDebug")))
                {
                    bDebug = true;
                }
                ResourceRelease();

                UpgradeInterface.app_id = app_id;                
                UpgradeInterface.sku = sku;
                s_googleTrackingID = googleTrackingID;
                // SetLanguage maps short codes and falls back to en-US, so language is never empty
                // after this.
                SetLanguage(language);
                RecordFileHelper.DeleteAllRecord();
                Curl.GlobalInit(CurlInitFlag.All);
                UpgradeGATracker.Init(googleTrackingID, string.Empty);
                isInit = true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception:" + e.ToString(), "UpgradeInterface.OnInitialize");
            }
        }

        /// <summary>
        /// Check whether the modules have an upgrade; 
        /// 查询升级
        /// 查询对应module版本是否有新升级。所有模块升级信息通过参数ModuleId2Ver传入
        /// </summary>
        /// <param name="moduleId2Ver">Includes all of the modules’ version</param>
        /// <returns>1 if success else 0</returns>
        public static bool OnQueryUpgrade(Dictionary<string, string> moduleId2Ver)
        {
            if (!isInit)
            {
                // Called without a successful OnInitialize, each upgrade operation throws this
                // exception.
                throw new NullReferenceException("OnInitialize must be executed first!");
            }
            // Blocks the caller until the query task finishes; the return value is whatever
            // WaitDone reports.
            var task = OnAsynQueryUpgrade(moduleId2Ver);
            bool ret = task.WaitDone();
            return ret;
        }

        /// <summary>
        /// 异步查询升级
        /// 
        /// 完成一切准备工作，如下载资源文件，加载本地资源文件等。
        /// </summary>
        public static IAsyncTask OnAsynQueryUpgrade(Dictionary<string, string> moduleId2Ver)
        {
            if (!isInit)
            {
                throw new NullReferenceException("OnInitialize must be executed first!");
            }
            // Earlier results are dropped first, so if this query fails moduleId2Info stays null
            // and the form methods find no modules; emptying the forced-update map also means
            // updates already running no longer block ShowUpdateForm.
            moduleId2Info = null;
            bQueryUpgradeError = false;
            updateingModuleId2Ver = new Dictionary<string, string>();
            // Version strings are normalized by VersionLegalize, which throws on a malformed
            // version before the task is created.
            WASNewUpgradeTask task = new WASNewUpgradeTask(app_id, language, sku, VersionLegalize(moduleId2Ver),
                s_requestTimeOutSec, true, true, true);
            // Attached before Start so that completion updates moduleId2Info, isAutoUpgrade and
            // bQueryUpgradeError.
            task.Completed += OnUpgradeQueryTaskCompleted;
            task.Start();
            return task;
        }

        public static IDownloadInstallTask DownloadInstall(string moduleId, string installArguments)
        {
            if (!isInit)
            {
                throw new NullReferenceException("OnInitialize must be executed first!");
            }
            // Does not consult moduleId2Info or updateingModuleId2Ver; the module id and current
            // settings go straight into a new DownloadInstallTask, which is started and returned.
            DownloadInstallTask downLoadTask = new DownloadInstallTask(app_id, 
                language, 
                sku, 
                moduleId, 
                installArguments, 
                portPath,
                s_requestTimeOutSec,
                s_downloadTimeOutSec,
                bDebug);
            downLoadTask.Start();
            return downLoadTask;
        }

        public static IDownloadInstallTask ForcedUpdate(string moduleId, string installArguments)
        {
            if (!isInit)
            {
                throw new NullReferenceException("OnInitialize must be executed first!");
            }
            // GetModuleUpgradeInfo marks the module installed when it is already being
            // force-updated or appears in either update record, which makes the condition below
            // false.
            ModuleUpgradeInfo info = GetModuleUpgradeInfo(moduleId);
            if (info != null && info.force_upgrade != 0 && !info.isInstalled)
            {
                // Recorded before starting so that ShowUpdateForm stays closed and
                // GetModuleUpgradeInfo reports this module as installed until
                // upgradeTask_Completed removes it; a second call for the same id, when module_id
                // matches it, therefore returns null.
                updateingModuleId2Ver.Add(info.module_id, info.module_version_name);
                AppUpgradeTask upgradeTask = new AppUpgradeTask(app_id, info, installArguments, portPath, s_downloadTimeOutSec, bDebug);
                upgradeTask.Completed += upgradeTask_Completed;
                upgradeTask.Start();
                return upgradeTask;
            }
            // Null means there is no query data, no forced flag, or the module already counts as
            // installed.
            return null;
        }

        private static void upgradeTask_Completed(object sender, AsyncTaskCompletedEventArgs e)
        {
            AppUpgradeTask task = sender as AppUpgradeTask;
            // The module leaves the in-progress map whatever the outcome; only a Success also
            // writes the force-updated record, which keeps it marked installed after later
            // queries, and failures of that write are ignored.
            if (updateingModuleId2Ver.ContainsKey(task.ModuleId))
            {
                updateingModuleId2Ver.Remove(task.ModuleId);
            }
            if (e.Status == TaskCompletedStatus.Success)
            {
                try
                {
                    RecordFileHelper.WriteModuleForceUpdated(task.ModuleId, task.ModuleVersion);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Show the force upgrade form if it need
        /// 展示强制升级的窗口
        /// </summary>
        /// <returns>1 if success else 0</returns>
        /// <param name="moduleId">模块id</param>
        /// <param name="launchAppPath">启动模块的Path</param>
        /// <param name="installArguments">安装参数</param>
        /// <param name="launchArguments">启动模块参数</param>
        /// <param name="launchModuleId">启动模块者 不用写空</param>
        public static bool ShowForcedUpdateForm(string moduleId, string installArguments, string launchModuleId = "", string launchAppPath = "", string launchArguments = "")
        {
            if (!isInit)
            {
                throw new NullReferenceException("OnInitialize must be executed first!");
            }
            // Reads moduleId2Info directly, so isInstalled here reflects only flags already set on
            // the shared entry by earlier GetModuleUpgradeInfo calls.
            Dictionary<string, ModuleUpgradeInfo> upgradeInfoDict = new Dictionary<string, ModuleUpgradeInfo>();
            if ((moduleId2Info != null) && moduleId2Info.ContainsKey(moduleId))
            {
                ModuleUpgradeInfo info = moduleId2Info[moduleId];
                if (info != null && info.force_upgrade != 0 && !info.isInstalled)
                {
                    // The install arguments are stored on the shared cached entry, so they stay
                    // there for later calls.
                    info.installArguments = installArguments;
                    upgradeInfoDict[moduleId] = info;
                    // Launched with no owner window and forced set; true means the client process
                    // was started, not that the upgrade finished.
                    LaunchSharpUpgrade(IntPtr.Zero, upgradeInfoDict, true, launchModuleId, launchAppPath, launchArguments);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Show the upgrade form if it need
        /// 展示升级窗口
        /// </summary>
        /// <param name="hwnd">窗口句柄</param>
        /// <param name="moduleId2Arguments">需要升级模块以及安装参数</param>
        /// <param name="launchAppPath">启动模块的Path</param>
        /// <param name="launchArguments">启动模块参数</param>
        /// <param name="launchModuleId">启动模块者 可以为空</param>
        public static bool ShowUpdateForm(IntPtr hwnd,
            Dictionary<string, string> moduleId2Arguments,
            string launchModuleId = "",
            string launchAppPath = "",
            string launchArguments = "")
        {
            if (!isInit)
            {
                throw new NullReferenceException("OnInitialize must be executed first!");
            }
            // While any forced update started by ForcedUpdate is still running, no form is shown.
            if (updateingModuleId2Ver.Count > 0)
            {
                Trace.WriteLine("has Force Update runing it will return ", "UpgradeInterface.ShowUpdateForm");
                return false;                
            }
            // Passing isShow as true makes the client launch even if none of the requested modules
            // has query data.
            ShowUpdateForm(hwnd, moduleId2Arguments, true, launchModuleId, launchAppPath, launchArguments);
            return true;
        }

        /// <summary>
        /// Fills module_name on each entry from ModuleId2Name; ids with no name there keep their
        /// current name and are only traced.
        /// </summary>
        static void AddModuleName(ref Dictionary<string, ModuleUpgradeInfo> upgradeDict)
        {
            if (moduleId2Name != null)
            {
                foreach (KeyValuePair<string, ModuleUpgradeInfo> item in upgradeDict)
                {
                    if (moduleId2Name.ContainsKey(item.Key))
                    {
                        item.Value.module_name = moduleId2Name[item.Key];
                    }
                    else
                    {
                        Trace.WriteLine("not find ModuleName " + item.Key, "UpgradeInterface.AddModuleName");
                    }
                }


            }
            else
            {
                Trace.WriteLine("moduleId2Name is null", "UpgradeInterface.AddModuleName");
            }
        }

        private static void LaunchSharpUpgrade(IntPtr hwnd, Dictionary<string, ModuleUpgradeInfo> upgradeDict, bool isforced, string launchModuleId, string launchAppPath, string launchArguments)
        {
            // Only non-empty values replace the stored launch details; empty arguments keep those
            // from earlier calls.
            if (!string.IsNullOrEmpty(launchModuleId))
            {
                s_launchModuleId = launchModuleId;
            }

            if (!string.IsNullOrEmpty(launchAppPath))
            {
                s_launchAppPath = launchAppPath;
            }

            if (!string.IsNullOrEmpty(launchArguments))
            {
                s_launchArguments = launchArguments;
            }

            AddModuleName(ref upgradeDict);

            // The module list is written to a file and only its path goes into the display
            // parameters, which are themselves written to a record file instead of the command
            // line.
            string upgradeInfoPath = RecordFileHelper.WriteWebModuleUpdatedInfoArg(upgradeDict);
            SharpUpgrade.DisplayParameters dp = new SharpUpgrade.DisplayParameters();
            dp.hwnd = (int)hwnd;
            dp.upgradeInfoPath = upgradeInfoPath;
            dp.portPath = portPath;
            dp.language = language;
            dp.forced = isforced;
            dp.launchAppPath = s_launchAppPath;
            dp.launchArguments = s_launchArguments;
            dp.launchModuleId = s_launchModuleId;
            dp.appid = app_id;
            dp.bQueryUpgradeError = bQueryUpgradeError;
            dp.downloadTimeOutSec = s_downloadTimeOutSec;
            dp.bDebug = bDebug;
            dp.failJmpUrl = s_failJmpUrl;
            dp.googleTrackingID = s_googleTrackingID;
            dp.killAppPath = s_KillAppPath;
            RecordFileHelper.WriteDisplayParameters(dp);

            // The executable comes from the versioned client folder that ResourceRelease
            // extracted; it gets only app_id as its argument and is not waited for.
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(s_clientFolder, @"SharpUpgrade.exe"));
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Normal;
            startInfo.Arguments = app_id;
            Process.Start(startInfo);
        }

        private static bool ShowUpdateForm(IntPtr hwnd, Dictionary<string, string> moduleId2Arguments, bool isShow
            , string launchModuleId, string launchAppPath, string launchArguments)
        {
            Dictionary<string, ModuleUpgradeInfo> upgradeInfoDict = new Dictionary<string, ModuleUpgradeInfo>();
            // Modules without query data are skipped, leaving only the trace written by
            // GetModuleUpgradeInfo.
            foreach (KeyValuePair<string, string> item in moduleId2Arguments)
            {
                ModuleUpgradeInfo info = GetModuleUpgradeInfo(item.Key);
                if (info != null)
                {
                    info.installArguments = item.Value;
                    upgradeInfoDict[item.Key] = info;
                }
            }
            // With isShow false, as on the auto path, the client is launched only if at least one
            // requested module was found; when no requested id is in moduleId2Info, nothing is
            // launched and false is returned.
            if (isShow || upgradeInfoDict.Count > 0)
            {
                LaunchSharpUpgrade(hwnd, upgradeInfoDict, false, launchModuleId, launchAppPath, launchArguments);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Show auto upgrade form if need
        /// 自动检测并升级的窗口
        /// </summary>
        /// <param name="hwnd">窗口句柄</param>
        /// <param name="moduleId2Arguments">需要升级模块和安装参数</param>
        /// <param name="launchAppPath">启动模块的Path</param>
        /// <param name="launchArguments">启动模块参数</param>
        /// <param name="launchModuleId">启动模块者 不用写空</param>
        public static void ShowAutoUpdateForm(IntPtr hwnd, Dictionary<string, string> moduleId2Arguments, 
            string launchModuleId = "", string launchAppPath = "", string launchArguments = "")
        {
            if (!isInit)
            {
                throw new NullReferenceException("OnInitialize must be executed first!");
            }
            // Runs only when the last successful query enabled auto upgrade and
            // AutoPopUpRecord(false) returns false; the && order means the form method is called
            // only then, and AutoPopUpRecord(true) only after the client actually launched.
            if (isAutoUpgrade && ( !RecordFileHelper.AutoPopUpRecord(false) 
                && ShowUpdateForm(hwnd, moduleId2Arguments, false, launchModuleId, launchAppPath, launchArguments)))
            {
                RecordFileHelper.AutoPopUpRecord(true);
            }
        }
        #endregion Interface

        #region Help
        private static ModuleUpgradeInfo GetModuleUpgradeInfo(string moduleId)
        {

            // Returns the cached object itself, so flags set here persist on moduleId2Info entries
            // for later calls.
            ModuleUpgradeInfo info = null;
            if (moduleId2Info != null && moduleId2Info.ContainsKey(moduleId))
            {
                info = moduleId2Info[moduleId];
                if (updateingModuleId2Ver.ContainsKey(moduleId))
                {
                    Trace.WriteLine(moduleId + " in updateingModuleId2Ver ", "UpgradeInterface.GetModuleUpgradeInfo");
                    info.isInstalled = true;
                }
                // Both record files are read on every call, so records written after the query are
                // honoured.
                Dictionary<string, string> moduleUpdateRecord = RecordFileHelper.ReadModuleUpdated();
                if (moduleUpdateRecord.ContainsKey(moduleId))
                {
                    Trace.WriteLine(moduleId + " in ModuleUpdated Record ", "UpgradeInterface.GetModuleUpgradeInfo");
                    info.isInstalled = true;                    
                }
                moduleUpdateRecord = RecordFileHelper.ReadModuleForceUpdated();
                if (moduleUpdateRecord.ContainsKey(moduleId))
                {
                    Trace.WriteLine(moduleId + " in ModuleForceUpdated Record ", "UpgradeInterface.GetModuleUpgradeInfo");
                    info.isInstalled = true;
                }
            }
            // Null when moduleId2Info is null or lacks this id.
            if (info == null)
            {
                Trace.WriteLine("moduleId2Info not find " + moduleId + ",please call OnQueryUpgrade", "UpgradeInterface.GetModuleUpgradeInfo");
            }
            return info;
        }

        static void Application_ThreadExit(object sender, EventArgs e)
        {
            // Both handlers release the libcurl global state set up in OnInitialize.
            Curl.GlobalCleanup();
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Curl.GlobalCleanup();
        }

        static void ClientFolder()
        {         
            s_clientFolder = Path.Combine(Path.Combine(RecordFileHelper.AppIdPath, "Client"), AssemblyInfo.AssemblyVersion);
            // When this version's folder is missing, the whole Client folder, including other
            // versions' subfolders, is deleted; failures are ignored, and ResourceRelease later
            // creates the folder.
            if (!Directory.Exists(s_clientFolder))
            {
                try
                {
                    Directory.Delete(Path.Combine(RecordFileHelper.AppIdPath, "Client"), true);
                }
                catch (System.Exception) { }
            }
        }

        static Dictionary<string, string> VersionLegalize(Dictionary<string, string> moduleId2Ver)
        {
            Dictionary<string, string> moduleId2LegalVer = new Dictionary<string, string>();
            Version version;
            foreach (KeyValuePair<string, string> item in moduleId2Ver)
            {
                version = new Version(item.Value);
                moduleId2LegalVer[item.Key] = new Version(version.Major, version.Minor, Math.Max(version.Build, 0)).ToString();
            }
            return moduleId2LegalVer;
        }

        /// <summary>
        /// 异步请求更新完成之后执行
        /// </summary>
        static void OnUpgradeQueryTaskCompleted(object sender, AsyncTaskCompletedEventArgs e)
        {
            // On Success the module info is read from the record file, not from the task, and
            // IsAutoUpgrade comes from the task; any other status only sets bQueryUpgradeError,
            // leaving moduleId2Info null as cleared at query start.
            if (e.Status == TaskCompletedStatus.Success)
            {
                WASNewUpgradeTask task = sender as WASNewUpgradeTask;
                moduleId2Info = RecordFileHelper.ReadWebModuleUpdatedInfo();
                isAutoUpgrade = task.IsAutoUpgrade;
                
            }
            else
            {
                bQueryUpgradeError = true;
            }
        }

        private static void CreateDir(string dir)
        {
            if (!Directory.Exists(dir))
            {
                try
                {
                    Directory.CreateDirectory(dir);
                }
                catch (System.Exception e)
                {
                    Trace.WriteLine(dir + e.ToString(), "UpgradeInterface.CreateDirError");
                }
                // Folder security is applied only when the folder was missing on entry, even if
                // creating it failed.
                RecordFileHelper.AddSecurityControll2Folder(dir);
            }
        }

        /// <summary>
        /// Maps three-letter codes to culture names; SetLanguage looks them up lower-cased, and
        /// names not in the table are used as given.
        /// </summary>
        private static Dictionary<string, string> langugeDict = new Dictionary<string, string>()
        {
            {"eng","en-US"},
            {"enu","en-US"},
            {"chs","zh-CN"},
            {"cht","zh-TW"},
            {"fra","fr-FR"},
            {"deu","de-DE"},
            {"ita","it-IT"},
            {"jpn","ja-JP"},
            {"ptg","pt-PT"},
            {"esn","es-ES"},
            {"esp","es-ES"},
            {"esm","es-ES"},            
            {"rus","ru-RU"},
            {"nld","nl-NL"},
            {"ara","ar-SA"},
            {"aru","ar-AE"},
            {"arg","ar-DZ"},
            {"kor","ko-KR"},
        };

        static void SetLanguage(string language)
        {
            try
            {
                string regLang;
                // Example: "CHS" lower-cases to "chs" and becomes "zh-CN"; "fr-FR" is not a key
                // and passes through unchanged.
                if (!string.IsNullOrEmpty(language) && langugeDict.TryGetValue(language.ToLower(), out regLang))
                {
                    language = regLang;
                }
                if (!string.IsNullOrEmpty(language))
                {
                    // Called only to validate: GetCultureInfo throws for an unknown culture name,
                    // and the catch below then falls back to en-US.
                    System.Globalization.CultureInfo.GetCultureInfo(language);
                }
                if (string.IsNullOrEmpty(language))
                {
                    language = "en-US";
                }
                UpgradeInterface.language = language;
            }
            catch
            {
                UpgradeInterface.language = "en-US";
            }
        }

        #endregion Help

        #region Property

        public static int RequestTimeOutSec
        {
            get
            {
                return s_requestTimeOutSec;
            }
            set
            {
                s_requestTimeOutSec = value;
            }
        }

        public static int DownloadTimeOutSec
        {
            get
            {
                return s_downloadTimeOutSec;
            }
            set
            {
                s_downloadTimeOutSec = value;
            }
        }

        public static string FailJmpUrl
        {
            get
            {
                return s_failJmpUrl;
            }
            set
            {
                s_failJmpUrl = value;
            }
        }

        /// <summary>
        /// Read by AddModuleName each time a form is launched; set it before showing a form to give
        /// modules display names.
        /// </summary>
        public static Dictionary<string, string> ModuleId2Name
        {
            get
            {
                return moduleId2Name;
            }
            set
            {
                moduleId2Name = value;
            }
        }

        /// <summary>
        /// Setting goes through SetLanguage, so codes are mapped and unknown names fall back to
        /// en-US.
        /// </summary>
        public static string ActiveLanguage
        {
            get
            {
                return language;
            }
            set
            {
                SetLanguage(value);
            }
        }

        /// <summary>
        /// Overwrites all three launch details unconditionally; passing empty strings clears them,
        /// which LaunchSharpUpgrade alone cannot do.
        /// </summary>
        public static void UpdateAutoLaunch(string launchModuleId = "", string launchAppPath = "", string launchArguments = "")
        {
            s_launchModuleId = launchModuleId;
            s_launchAppPath = launchAppPath;
            s_launchArguments = launchArguments;
        }

        // we will use admintask for start a program 
        public static int AdminStartProgram(string packagePath, string arguments = null)
        {
            // A null or empty argument string becomes "test", so the started program always
            // receives some argument.
            if (string.IsNullOrEmpty(arguments))
            {
                arguments = "test";
            }
            int processId = 0;
            try
            {
                // ClientSocket.RequestService is asked to start the package and return its process
                // id; if it throws, the package is started directly from this process and that
                // process's id is returned.
                processId = ClientSocket.RequestService(packagePath, arguments, portPath); 

            }
            catch (System.Exception e)
            {
                Trace.WriteLine("RequestService error:" + e.ToString() + ",it will run package ", "UpgradeInterface.AdminStartProgram");
                ProcessStartInfo startInfo = new ProcessStartInfo(packagePath);
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Normal;
                if (!string.IsNullOrEmpty(arguments))
                {
                    startInfo.Arguments = arguments;
                }
                Process process = Process.Start(startInfo);
                processId = process.Id;
            }
            return processId;
        }

        /// <summary>
        /// WUL will use the folder path for save file
        /// so some product maybe need read the the file that save by UL
        /// if product and UL under the different user(nt authority,users),
        /// product maybe has no permission read.
        /// so we use this func for the folder's permission control.
        /// </summary>
        /// <param name="dirPath"> user folder path</param>
        public static void SecurityControllFolder(string dirPath)
        {
            RecordFileHelper.AddSecurityControll2Folder(dirPath);
        }

        #endregion Property

        #region ResourceRelease

        static void ResourceRelease()
        { 
            // In debug mode the extracted folder is deleted first so every resource is written
            // again; otherwise existing files are kept.
            if (bDebug)
            {
                try
                {
                    Directory.Delete(s_clientFolder, true);
                }
                catch (System.Exception e)
                {
                    Trace.WriteLine(s_clientFolder + e.ToString(), "UpgradeInterface.DeleteDirError");
                }
            }
          
            CreateDir(s_clientFolder);

            string LanguageFolder = Path.Combine(s_clientFolder, "Languages");           
            CreateDir(LanguageFolder);
               
            string skinFolder = Path.Combine(Path.Combine(s_clientFolder, @"Skin"), @"Default");
            CreateDir(skinFolder);


            try
            {
                //Release resource
                string[] fileNames ={"Newtonsoft.Json.dll","WUL.Core.dll","WUL.Ctrls.dll",
                                  "WUL.Ctrls.Html.dll","WUL.Localization.dll",
                                  "WUL.Zip.dll","CurlSharp.dll",
                                  "SharpUpgrade.exe","SharpUpgrade.exe.config", 
                                  "data_api.dll"};

                // Embedded resource names are dotted paths; Substring of the prefix length plus
                // one removes the prefix and the following dot, so a name ending
                // "Resources.Languages.en-US.xml" yields "en-US.xml".
                string resLanguagePath = "Syromex.UpgradeWrap.Resources.Languages";
                string resSkinPath = "Syromex.UpgradeWrap.Resources.Skin";
                string resLibCurl = "Syromex.UpgradeWrap.Resources.libcurl";
                var resNames = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();

                // targetPath is the folder holding this assembly, taken from its CodeBase URI with
                // escapes removed.
                var codebase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                var uri = new UriBuilder(codebase);
                var targetPath = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
              
                foreach (var resName in resNames)
                {
                    // 查找强制copy到exe目录文件
                    var targetName = string.Empty;
                    string targetPath1 = string.Empty;
                    if (resName.StartsWith(resLanguagePath))
                    {
                        var resfileName = resName.Substring(resLanguagePath.Length + 1);
                        targetName = Path.Combine(LanguageFolder, resfileName);
                    }
                    else if (resName.StartsWith(resSkinPath))
                    {
                        var resfileName = resName.Substring(resSkinPath.Length + 1);
                        targetName = Path.Combine(skinFolder, resfileName);
                    }
                    else if (resName.StartsWith(resLibCurl))
                    {
                        var resfileName = resName.Substring(resLibCurl.Length + 1);
                        targetName = Path.Combine(s_clientFolder, resfileName);
                        // libcurl resources are written both to the client folder and next to this
                        // assembly.
                        targetPath1 = Path.Combine(targetPath, resfileName);
                    }
                    else
                    {
                        // Other resources are matched by file-name suffix against fileNames; a
                        // resource matching none keeps an empty targetName and is not extracted.
                        foreach (var fileName in fileNames)
                        {
                            if (resName.EndsWith(fileName))
                            {
                                targetName = Path.Combine(s_clientFolder, fileName);
                            }
                        }
                    }

                    // Existing files are never overwritten, so changed resource contents reach
                    // disk only in a new version folder or in debug mode.
                    if (!string.IsNullOrEmpty(targetName) && !File.Exists(targetName))
                    {
                        using (var manifestResourceStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
                        {
                            StreamHelper.CopyTo(manifestResourceStream, targetName);
                        }
                    }
                    RecordFileHelper.AddSecurityControll2File(targetName);

                    // 用dll 方式 加载很多库
                    if (!string.IsNullOrEmpty(targetPath1) && !File.Exists(targetPath1))
                    {
                        using (var manifestResourceStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
                        {
                            StreamHelper.CopyTo(manifestResourceStream, targetPath1);
                        }
                    }
                    RecordFileHelper.AddSecurityControll2File(targetPath1);
                }
            }
            catch (System.Exception e)
            {
                // The whole loop shares one try, so a failing resource stops extraction of all the
                // remaining ones and the error is only traced.
                Trace.WriteLine(e.ToString(), "UpgradeInterface.ResourceRelease");
            }
        }

        #endregion
    }
}
