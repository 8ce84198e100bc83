/*
 * Queries the upgrade service for module versions with a single signed HTTP GET through libcurl.
 * The constructor records the request parameters. OnWork then appends a timestamp and an MD5
 * signature, builds the query string, streams the body into strResponse and parses it. Results
 * land in UpgradeInfos, or in a file through RecordFileHelper when isSaveResponse is set, and
 * IsAutoUpgrade reflects the is_upgrade flag. Each signing pass appends to the parameter list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using CurlSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syromex.UpgradeWrap.Helpers;
using Syromex.UpgradeWrap.Tasks;

namespace Syromex.UpgradeWrap
{
    class WASNewUpgradeTask : AsyncTask
    {
        /// <summary>
        /// key is hashed at the front of the signed text and, when sendkeyparam is true, is also
        /// sent as a parameter; fingerprint is hashed at the end but never sent.
        /// </summary>
        internal const string key = "YOUR_APP_KEY";
        const string fingerprint = "YOUR_SIGNING_SECRET"; 
        const string key1 = "KEY1_PLACEHOLDER";
        const string key2 = "KEY2_PLACEHOLDER";
        const string key3 = "KEY3_PLACEHOLDER";

        /// <summary>
        /// Both flags default to true. autotimestamp adds the timestamp parameter, and
        /// autofingerprint adds the key and vc parameters.
        /// </summary>
        bool autofingerprint;
        bool autotimestamp;
        private string baseUrl;

        private bool sendkeyparam = true;
        private string method = "app.version.upgrade";

        
        /// <summary>
        /// Request parameters in order. Signing sorts them by name, and BuildRequestUrl keeps that
        /// order in the query string.
        /// </summary>
        private List<RequestParameter> parameters;

        private string requestvc;
        private List<ModuleUpgradeInfo> upgradeInfos;

        private string strResponse;
        /// <summary>
        /// One stateful decoder serves the whole transfer, so a UTF-8 sequence split across two
        /// chunks is decoded once its remaining bytes arrive.
        /// </summary>
        private Decoder responseDecoder = Encoding.UTF8.GetDecoder();
        private string appId;
        private bool isAutoUpgrade;
        private bool isSaveResponse;

        private int timeoutSec;

        public WASNewUpgradeTask(string appId, string lang, string sku, Dictionary<string,string> moduleId2Ver,
            int timeoutSec, bool isSaveResponse ,
            bool autofingerprint = true, bool autotimestamp = true )
        {
            this.baseUrl = "https://api.updates.example/v1/?";
            this.autofingerprint = autofingerprint;
            this.autotimestamp = autotimestamp;
            this.isSaveResponse = isSaveResponse;
            this.timeoutSec = timeoutSec;

            this.parameters = new List<RequestParameter>();
            
            this.appId = appId;

            this.parameters.Add(new RequestParameter("method", method));
            this.parameters.Add(new RequestParameter("app_id", appId));
            this.parameters.Add(new RequestParameter("sku_type", sku));
            this.parameters.Add(new RequestParameter("lang", lang));

            // The module map is sent as indented JSON with line breaks, which BuildRequestUrl
            // later percent-escapes.
            string moduleIdinfo = JsonConvert.SerializeObject(moduleId2Ver, Formatting.Indented);
            this.parameters.Add(new RequestParameter("module_id", moduleIdinfo));
        }

        protected override bool OnWork(object workUserState)
        {
            bool success = false;
                     
            // Progress steps start at 2 and rise to 4 after signing, plus one for each non-empty
            // file parameter counted by BuildRequestUrl.
            StepCount = 2;
            // Signing must come before URL building so that timestamp, key and vc appear in the
            // query string.
            AutoTimestampAndFingerPrint();
            IncStep();
            StepCount += 2;

            int postCount, fileCount;
            
            string url = BuildRequestUrl(out postCount, out fileCount);

            if (this.isSaveResponse)
            {
                Trace.WriteLine(url, "WASNewUpgradeTask.url");
            }
            else
            {
                Trace.WriteLine(url, "WASNewUpgradeTask.NotDownload.url");
            }
            
            IncStep();
            
            try
            {
                // Cleared so that a failed transfer leaves no stale response or module list from
                // an earlier run.
                this.strResponse = string.Empty;
                this.upgradeInfos = null;
                CurlCode icode;
                
                using (CurlEasy curl = new CurlEasy())
                {
                    curl.Timeout = timeoutSec;
                    curl.AutoReferer = true;
                    curl.FollowLocation = true;
                    curl.Url = url;
                    // Each body chunk goes to OnGetWriteData; Perform blocks until the transfer
                    // ends, fails or times out.
                    curl.WriteFunction = OnGetWriteData;
                    icode = curl.Perform();
                }
                    
                if (icode == CurlCode.Ok)
                {
                    success = CheckResponse(this.strResponse);
                }
                else
                {
                    // A curl failure sets ErrorCode to the numeric CurlCode and ErrorText to its
                    // enum name.
                    ErrorCode = (int)icode;
                    ErrorText = icode.ToString();
                    Trace.WriteLine("ErrorCode " + ErrorCode + ",ErrorText:" + ErrorText, "WASNewUpgradeTask.OnWork");
                }
            }
            catch (Exception ex)
            {
                // An exception is only traced: success stays false and ErrorCode is left
                // unchanged.
                Trace.WriteLine(ex.ToString(), "WASNewUpgradeTask.OnWork");
            }

            if (success)
            {
                UpgradeGATracker.Instance.TrackEvent("Update_Behaviour", "ToolkitCheckedUpdate", "Success", null);
            }
            else
            {
                UpgradeGATracker.Instance.TrackEvent("Update_Behaviour", "ToolkitCheckedUpdate", "Fail", null);
            }
            return success;

        }

        /// <summary>
        /// Parses the body as a JSON object, retrying once after trimming trailing bytes. If the
        /// parsed object has an error member, the result is false and its code and msg are copied
        /// out; otherwise the JObject overload decides.
        /// </summary>
        protected virtual bool CheckResponse(string response)
        {
            bool bOk = false;
            Trace.WriteLine(response, "WASNewUpgradeTask.CheckResponse");
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
            settings.DateFormatHandling = DateFormatHandling.IsoDateFormat;
            settings.DateParseHandling = DateParseHandling.None;

            bool blastRetry = false;
            JObject jresponse = null;
            while (true)
            {
                try
                {
                    jresponse = (JObject)JsonConvert.DeserializeObject(response, settings);
                }
                catch (System.Exception ex)
                {
                    // A body that is valid JSON but not an object also ends up here, because the
                    // cast to JObject throws.
                    ErrorText = ex.Message;
                    Trace.WriteLine(ex, "WASNewUpgradeTask.CheckResponse.Exception");
                    // 解析的时候出错，有可能是最后那个字母有问题，去掉最后的字母再尝试转换 (ex. 一次HttpWebRequest读取完成后，最后一个字节丢失)
                    if (!blastRetry && response.StartsWith("{", StringComparison.Ordinal) && !response.EndsWith("}", StringComparison.Ordinal))
                    {
                        blastRetry = true;
                        // Example: '{"a":1}xy' has its last brace at index 6, so the retry parses
                        // '{"a":1}'; with no brace, -1 gives up.
                        int iLast = response.LastIndexOf("}");
                        if (iLast > 0)
                        {
                            response = response.Substring(0, iLast+1);
                            continue;
                        }
                    }
                }
                break; 
            }

            if (jresponse != null)
            {
                // An error member makes the result false even when modules are present; for
                // example, {"error":{"code":5,"msg":"x"}} gives ErrorCode 5 and ErrorText x.
                JObject jerr = (JObject)jresponse["error"];
                if (jerr != null)
                {
                    ErrorCode = Convert.ToInt32(jerr["code"]);
                    ErrorText = jerr["msg"].ToString();
                    bOk = false;
                }
                else
                {
                    bOk = CheckResponse(jresponse);
                }
            }

            return bOk;

        }

        /// <summary>
        /// Returns true whenever it is reached, even when modules or is_upgrade are absent.
        /// </summary>
        protected virtual bool CheckResponse(JObject jresponse)
        {
            var upgradeInfo = jresponse["modules"] as JArray;
            if (upgradeInfo != null)
            {
                // In save mode the modules go to RecordFileHelper, and UpgradeInfos stays null.
                if (this.isSaveResponse)
                {
                    RecordFileHelper.WriteWebModuleUpdatedInfo(upgradeInfo);
                }
                else
                {
                    upgradeInfos = upgradeInfo.ToObject<List<ModuleUpgradeInfo>>(); 
                }
            }
            
            if (jresponse["is_upgrade"] != null) {
                // Any non-zero is_upgrade, such as 1 or 2, sets IsAutoUpgrade; nothing here sets
                // it back to false.
                int isupgrade = jresponse.Value<int>("is_upgrade");
                if (isupgrade != 0)
                {
                    this.isAutoUpgrade = true;
                }
            }
            return true;
            
        }

        /// <summary>
        /// curl write callback: decodes the chunk, appends it to strResponse and returns size *
        /// nmemb, which libcurl takes as fully consumed.
        /// </summary>
        private int OnGetWriteData(byte[] buf, int size, int nmemb, object extraData)
        {

            char[] chars = new char[responseDecoder.GetCharCount(buf, 0, buf.Length)];
            responseDecoder.GetChars(buf, 0, buf.Length, chars, 0);
            strResponse += new string(chars);
            return size * nmemb;
        }

        /// <summary>
        /// Orders parameters by name using invariant-culture comparison, for example app_id before
        /// lang before method.
        /// </summary>
        private static int ParamComparer(JProperty a, JProperty b)
        {
            return String.Compare(a.Name, b.Name, StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Public entry that signs first and then builds, adding parameters just as OnWork does.
        /// </summary>
        public string BuildRequestUrl()
        {
            AutoTimestampAndFingerPrint();
            int postCount, fileCount;
            return BuildRequestUrl(out postCount, out fileCount);
        }
        
        /// <summary>
        /// Non-POST parameters become escaped name=value pairs joined by '&amp;' after the base
        /// address, for example method=app.version.upgrade&amp;app_id=A. POST parameters are only
        /// counted.
        /// </summary>
        protected string BuildRequestUrl(out int postCount, out int fileCount)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(this.baseUrl);
            int getCount = 0;
            postCount = 0;
            fileCount = 0;
            foreach (RequestParameter parameter in parameters)
            {
                if (!parameter.Post)
                {
                    if (getCount > 0)
                    {
                        sb.Append('&');
                    }

                    sb.AppendFormat("{0}={1}", Uri.EscapeDataString(parameter.Name), Uri.EscapeDataString(Convert.ToString(parameter.Value)));
                    
                    getCount++;
                }
                else
                {
                    postCount++;
                    var fileParam = parameter as RequestFileParameter;
                    if (fileParam != null && !fileParam.IsEmpty)
                    {
                        fileCount++;
                        IncStepCount();
                    }
                }
                   
            }

            return sb.ToString();
        }

        /// <summary>
        /// Appends a timestamp and sorts all parameters by name. It then hashes key, the serialized
        /// parameters and fingerprint as UTF-8, and appends key and vc, so those two are not part
        /// of the signed text.
        /// </summary>
        protected void AutoTimestampAndFingerPrint()
        {
            if (this.autotimestamp)
            {
                long timestampLong = OnlineDateTime.UtcNow.ToEpoch();

                parameters.Add(new RequestParameter("timestamp", timestampLong.ToString()));
            }
            
            if (this.autofingerprint) {
                 parameters.Sort(ParamComparer);

                 StringBuilder sb = new StringBuilder();
                 sb.Append(key);
                 SerializeParameters(this.parameters, sb);
                 sb.Append(fingerprint);

                 string vc
                    = HashHelper.ComputeMD5(sb.ToString(), Encoding.UTF8);

                 requestvc = vc;
                 if (this.sendkeyparam)
                 {
                     parameters.Add(new RequestParameter("key", key));
                 }
                 
                 
                 parameters.Add(new RequestParameter("vc", vc));
                    
            }
        }

        /// <summary>
        /// Writes '{', then the compact text of each non-empty, non-null parameter, then '}'.
        /// Commas go only between kept entries, so a skipped parameter leaves no stray comma.
        /// </summary>
        void SerializeParameters(IList<RequestParameter> properties, StringBuilder builder)
        {
            builder.Append("{");

            int count = 0;

            foreach (RequestParameter property in properties)
            {
                if (!property.IsEmpty && property.Value.Type != JTokenType.Null)
                {
                    if (count > 0)
                        builder.Append(',');

                    builder.Append(property.ToString(Formatting.None));
                    count++;
                }
            }

            builder.Append("}");
        }

        public bool IsAutoUpgrade
        {
            get { return this.isAutoUpgrade; }
        }
        /// <summary>
        /// Null unless a response with a modules array was parsed while isSaveResponse was false.
        /// </summary>
        public List<ModuleUpgradeInfo> UpgradeInfos
        {
            get { return this.upgradeInfos; }
        }
    }
}
