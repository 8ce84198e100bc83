/*
 * Serializable record of one module's available upgrade. It holds identity and version, download
 * site, expected MD5, size and extension, release notes, and forced-upgrade settings.
 */
using System;


namespace Syromex.UpgradeWrap
{
    [Serializable]
    public class ModuleUpgradeInfo
    {
        public string version_id;
        public string module_id;
        public string module_name;
        public string module_version_code;
        public string module_version_name;
        public string download_site;
        public string file_md5;
        public long file_size;
        public string file_ext;
        public string module_whatsnew;
        public string module_whatsnew_html;
        public DateTime release_date;
        public int force_upgrade;
        public string force_condition;

        /// <summary>
        /// AppUpgradeTask.OnWork overwrites this with the task's own arguments before the download
        /// starts.
        /// </summary>
        public string installArguments;
        public bool isInstalled;
    }
}
