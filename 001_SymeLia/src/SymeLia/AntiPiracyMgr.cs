using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Json;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Syromex.AntiPiracy
{
    /// <summary>
    /// Process-wide singleton around the native library. It runs init, an offline check against a
    /// stored key, and an online key exchange that refreshes that key. Each outcome is reported
    /// through CheckPiracy.
    /// </summary>
    public class AntiPiracyMgr : IDisposable
    {
        private const int buf_len = 256;
        private const string keyExchangeUrl = "https://antipiracy.example/v1.0/key-exchange";
        private const string keyDecryptDataUrl = "https://antipiracy.example/v1.0/decrypt-data";
        private const string cckeyExchangeUrl = "https://cc-antipiracy.example/v1.0/key-exchange";
        private const string cckeyDecryptDataUrl = "https://cc-antipiracy.example/v1.0/decrypt-data";
        private static readonly object syncObject = new object();

        private static AntiPiracyMgr instance;
        private NativeMethods.AP_CTX apInfo;
        private NativeMethods.ErrorInfo errorInfo;

        private bool inited;
        private string appKey;
        private string appSecret;
        private string user;
        private string pid;
        private string uid;
        private string funcId;
        private string clientSign;
        private AccountType accountType;
        private TimeSpan timeout = TimeSpan.FromSeconds(30);
        private NativeMethods.AP_CALLBACK callback;

        private string serverText;
        private byte[] serverKey;
        private UInt64 saveTscp;
        private AntiPiracyErrorCode errorCode;
        private string message;
        private bool checking;
        private int callbacktick;
        private bool hasWalkMaze;
        private bool useCCHost;

        private SslPolicyErrors sslPolicyErrors;
        private int nErrorNumber;

        private bool checkOnline;
        private AntiPiracyCallback checkPiracyHandler;

        private class WebClientEx : WebClient
        {
            private TimeSpan timeout;

            public WebClientEx()
            {
                timeout = TimeSpan.FromSeconds(30);
            }

            public WebClientEx(TimeSpan timeout)
            {
                this.timeout = timeout;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);

                // Applies the same one-second floor as the Timeout setter and uses it for both the
                // request timeout and the read/write timeout. For example, 500 ms becomes 1000 ms.
                int ms = (int)Math.Max(1000, (int)this.timeout.TotalMilliseconds);

                request.Timeout = ms;

                var httpRequest = request as HttpWebRequest;
                if (httpRequest != null)
                {
                    httpRequest.ReadWriteTimeout = ms;
                }
                
                return request;
            }
        }

        public unsafe static AntiPiracyMgr Instance
        {
            get
            {
                // Creation happens under syncObject, the same lock that serialises native calls.
                // Two first callers therefore never build two native contexts.
                lock (syncObject)
                {
                    if (instance == null)
                    {
                        instance = new AntiPiracyMgr();
                    }

                    return instance;
                }
            }
        }

        private unsafe AntiPiracyMgr()
        {
            apInfo = new NativeMethods.AP_CTX();
            errorInfo = new NativeMethods.ErrorInfo();
            // The delegate is kept in a field so it stays reachable while native code holds the
            // callback pointer. A delegate referenced only from unmanaged code can be collected.
            callback = new NativeMethods.AP_CALLBACK(CALLBACK);
            // Init runs on a pool thread here, but every public path calls Init again under the
            // lock. None of them depends on this having finished.
            AsyncInit();
        }

        ~AntiPiracyMgr()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both disposal paths only release the native context. Free does nothing once inited is
        /// false, so a second call is harmless.
        /// </summary>
        private void Dispose(bool disposing)
        {
            Free();
        }

        /// <summary>
        /// Invoked from native code. It stores the reported code and error block, then raises the
        /// event with both the native fields and the cached key state.
        /// </summary>
        private unsafe void CALLBACK(uint errorCode, ref NativeMethods.ErrorInfo error)
        {
            lock (syncObject)
            {
                this.errorCode = (AntiPiracyErrorCode)errorCode;
                this.errorInfo = error;
                string fileName;

                // file_name is a fixed 260-char buffer, and PtrToStringUni reads it up to the
                // first null char.
                fixed (char* p = this.errorInfo.file_name)
                {
                    fileName = Marshal.PtrToStringUni((IntPtr)p);
                }

                // Goes through the throttled OnCallback, so it is dropped while a check is running
                // or within 3 s of the previous report.
                OnCallback(new AntiPiracyEventArgs(
                    CheckCode((AntiPiracyErrorCode)errorCode),
                    errorCode,
                    this.message,
                    this.serverText,
                    this.serverKey,
                    this.saveTscp,
                    this.errorInfo.file_checksum,
                    this.errorInfo.memory_checksum,
                    fileName,
                    this.errorInfo.crc32_a,
                    this.errorInfo.crc32_tick_count_a,
                    error.new_crc32,
                    error.new_crc32_tick_count,
                    this.errorInfo.buffer,
                    this.errorInfo.buffer_length,
                    this.errorInfo.param,
                    checkOnline));
            }
        }

        /// <summary>
        /// Does nothing once inited is true. On failure, errorCode keeps the native code and inited
        /// stays false, so the next call retries.
        /// </summary>
        private void Init()
        {
            lock (syncObject)
            {
                try
                {
                    if (!inited)
                    {
                        this.hasWalkMaze = false;
                        int errCode = NativeMethods.SymeLiaInit(ref apInfo, callback);
                        this.nErrorNumber = errCode;
                        AntiPiracyErrorCode code = (AntiPiracyErrorCode)errCode;
                        inited = (code == AntiPiracyErrorCode.Ok);
                        if (!inited)
                        {
                            errorCode = code;
                        }
                    }
                }
                catch (DllNotFoundException ex)
                {
                    // The missing-library case gets its own code and error number so callers can
                    // tell it apart from a native failure.
                    errorCode = AntiPiracyErrorCode.DllNotFound;
                    this.nErrorNumber = 80000001;
                    message = ex.Message;
                }
            }
        }

        public unsafe void AsyncInit()
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                Init();
            });
        }

        /// <summary>
        /// The key fields are stored unconditionally. A background check starts only when none is
        /// running and both text and key are present.
        /// </summary>
        public void LoadOfflineKey(string serverText, byte[] serverKey, UInt64 saveTscp)
        {
            this.serverText = serverText;
            this.serverKey = serverKey;
            this.saveTscp = saveTscp;

            if (!checking && !string.IsNullOrEmpty(serverText) && serverKey != null)
            {
                checking = true;
                ThreadPool.QueueUserWorkItem(DoOnlineCheck);
            }
        }

        public byte[] ServerKey
        {
            get { return this.serverKey; }
        }

        public UInt64 SaveTscp
        {
            get { return this.saveTscp; }
        }

        /// <summary>
        /// Drops the cached offline key and the WalkMaze flag so a key obtained for one identity is
        /// never reused for another.
        /// </summary>
        private void Reset()
        {
            this.serverText = null;
            this.serverKey = null;
            this.saveTscp = 0;
            this.hasWalkMaze = false;
        }

        /// <summary>
        /// Collapses native and server codes into three outcomes. Three codes mean piracy, Ok means
        /// success, and everything else, including network status values, means failure.
        /// </summary>
        private AntiPiracyResult CheckCode(AntiPiracyErrorCode code)
        {
            switch (code)
            {
                case AntiPiracyErrorCode.HashVerify:
                case AntiPiracyErrorCode.SignatureError:
                case AntiPiracyErrorCode.Piracy:
                    return AntiPiracyResult.Piracy;

                case AntiPiracyErrorCode.Ok:
                    return AntiPiracyResult.Success;
            }

            return AntiPiracyResult.Failure;
        }

        private AntiPiracyResult DoOfflineCheck()
        {
            // All three parts are required. A save_tscp of zero counts as "no stored key".
            if (!string.IsNullOrEmpty(serverText) && serverKey != null && saveTscp != 0)
            {
                lock (syncObject)
                {
                    Init();

                    // WalkMaze runs once per loaded key. After it succeeds, later checks only call
                    // Check, until Reset clears the flag.
                    if (!hasWalkMaze)
                    {
                        this.errorCode = WalkMaze(serverText, serverKey, saveTscp);
                        hasWalkMaze = (this.errorCode == AntiPiracyErrorCode.Ok);
                    }

                    if (this.errorCode == AntiPiracyErrorCode.Ok)
                    {
                        errorCode = Check();
                    }

                    return CheckCode(errorCode);
                }
            }

            return AntiPiracyResult.Failure;
        }

        /// <summary>
        /// The int pid is formatted with the invariant culture so it compares equal to the string
        /// stored by the other overload.
        /// </summary>
        public void OnlineCheck(string appKey, string appSecret, AccountType accountType, string user, int pid, string uid = "", string funcId = "")
        {
            OnlineCheck(appKey, appSecret, accountType, user, pid.ToString(CultureInfo.InvariantCulture), uid, funcId);
        }

        public void OnlineCheck(string appKey, string appSecret, AccountType accountType, string user, string pid = "", string uid = "", string funcId = "",
            string serverText = "", byte[] serverKey = null, UInt64 saveTscp = 0)
        {
            // Any change in identity or credentials discards the cached key before the new values
            // are stored.
            if (appKey != this.appKey
                || appSecret != this.appSecret
                || accountType != this.accountType
                || user != this.user
                || pid != this.pid
                || uid != this.uid
                || funcId != this.funcId)
                Reset();

            this.appKey = appKey;
            this.appSecret = appSecret;
            this.accountType = accountType;
            this.user = user;
            this.pid = pid;
            this.uid = uid;
            this.funcId = funcId;

            // Empty, null or zero arguments keep the previously loaded values rather than clearing
            // them.
            if (!string.IsNullOrEmpty(serverText))
            {
                this.serverText = serverText;
            }

            if (serverKey != null)
            {
                this.serverKey = serverKey;
            }

            if (saveTscp != 0)
            {
                this.saveTscp = saveTscp;
            }

            // Only one background check runs at a time. Calls made while one is running just
            // update the stored fields.
            if (!checking)
            {
                checking = true;
                ThreadPool.QueueUserWorkItem(DoOnlineCheck);
            }
        }

        /// <summary>
        /// clientSign is only sent to the server, as device_no, for AccountType.WAF.
        /// </summary>
        public void OnlineCheckWAF(string appKey, string appSecret, AccountType accountType, string user, string pid = "", string uid = "", string funcId = "", string clientSign = "",
            string serverText = "", byte[] serverKey = null, UInt64 saveTscp = 0)
        {
            this.clientSign = clientSign;
            OnlineCheck(appKey, appSecret, accountType, user, pid, uid, funcId, serverText, serverKey, saveTscp);
        }

        private void DoOnlineCheck(object userState)
        {
            DoOnlineCheck();
        }

        public AntiPiracyResult DoOnlineCheck(string appKey, string appSecret, AccountType accountType, string user, int pid, string uid = "", string funcId = "")
        {
            return DoOnlineCheck(appKey, appSecret, accountType, user, pid.ToString(CultureInfo.InvariantCulture), uid, funcId);
        }

        /// <summary>
        /// Synchronous counterpart of OnlineCheck: it updates the same fields, but runs on the
        /// caller's thread and returns the result.
        /// </summary>
        public AntiPiracyResult DoOnlineCheck(string appKey, string appSecret, AccountType accountType, string user, string pid, string uid, string funcId,
           string serverText = "", byte[] serverKey = null, UInt64 saveTscp = 0)
        {
            if (appKey != this.appKey
                || appSecret != this.appSecret
                || accountType != this.accountType
                || user != this.user
                || pid != this.pid
                || uid != this.uid
                || funcId != this.funcId)
                Reset();

            this.appKey = appKey;
            this.appSecret = appSecret;
            this.accountType = accountType;
            this.user = user;
            this.pid = pid;
            this.uid = uid;
            this.funcId = funcId;

            if (!string.IsNullOrEmpty(serverText))
            {
                this.serverText = serverText;
            }

            if (serverKey != null)
            {
                this.serverKey = serverKey;
            }

            if (saveTscp != 0)
            {
                this.saveTscp = saveTscp;
            }

            return DoOnlineCheck();
        }

        /// <summary>
        /// Passes up to six pointers to the native routine and returns whatever it leaves in
        /// args_ret. Only a Piracy result raises the event here.
        /// </summary>
        public IntPtr Routine(int type, IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5, IntPtr arg6)
        {
            this.Init();

            this.apInfo.routine_type = (UInt32)type;
            this.apInfo.args1 = arg1;
            this.apInfo.args2 = arg2;
            this.apInfo.args3 = arg3;
            this.apInfo.args4 = arg4;
            this.apInfo.args5 = arg5;
            this.apInfo.args6 = arg6;

            // A null user or pid is passed as an empty string.
            int errCode = NativeMethods.Routine(ref this.apInfo, user ?? string.Empty, pid ?? string.Empty);

            this.nErrorNumber = errCode;
            AntiPiracyResult result = CheckCode((AntiPiracyErrorCode)errCode);

            if (result == AntiPiracyResult.Piracy)
            {
                OnCallback(result, (UInt32)errCode, this.message);
            }

            return this.apInfo.args_ret;
        }

        /// <summary>
        /// Order: offline check with the stored key. If that is neither success nor piracy and
        /// credentials exist, the steps are key exchange, server round, register, server round,
        /// store the new key, then a second offline check.
        /// </summary>
        private unsafe AntiPiracyResult DoOnlineCheck()
        {
            bool call = false;
            // checkOnline becomes true only when this run obtained a fresh key from the server. It
            // is copied into the event args.
            this.checkOnline = false;
            AntiPiracyResult result = AntiPiracyResult.Failure;

            try
            {
                this.callbacktick = 0;
                // While checking is true, OnCallback drops reports. The catch and finally blocks
                // clear it first so the final report gets through.
                this.checking = true;

                string cryptText;
                string text;

                this.Init();

                if (!inited)
                {
                    return result = CheckCode(this.errorCode);
                }

                result = DoOfflineCheck();
                // Piracy is final: it never triggers an online retry.
                if (result != AntiPiracyResult.Success && result != AntiPiracyResult.Piracy)
                {
                    // Without user, app key and secret the online round is skipped, and the
                    // offline check below simply repeats.
                    if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(appSecret))
                    {
                        cryptText = string.Empty;
                        this.errorCode = KeyExchange(string.Empty, out cryptText);

                        if (this.errorCode != AntiPiracyErrorCode.Ok)
                        {
                            return result = CheckCode(this.errorCode);
                        }

                        // Only the key-exchange request carries the account auth fields (checkAuth
                        // true).
                        result = GetServerText(
                            useCCHost ? cckeyExchangeUrl : keyExchangeUrl, 
                            cryptText, 
                            true, 
                            out text);

                        if (result != AntiPiracyResult.Success)
                        {
                            return result;
                        }

                        this.errorCode = Register(text, out cryptText);

                        if (this.errorCode != AntiPiracyErrorCode.Ok)
                        {
                            return result = CheckCode(this.errorCode);
                        }

                        result = GetServerText(
                            useCCHost ? cckeyDecryptDataUrl : keyDecryptDataUrl, 
                            cryptText, 
                            false, 
                            out text);

                        if (result != AntiPiracyResult.Success)
                        {
                            return result;
                        }

                        this.checkOnline = true;
                        
                        this.serverText = text;

                        // After Register, the native context holds the new 32-byte key and
                        // save_tscp. Copying them out lets the host persist them and hand them
                        // back through LoadOfflineKey.
                        fixed (byte* p = this.apInfo.server_key)
                        {
                            this.serverKey = new byte[32];
                            Marshal.Copy((IntPtr)p, this.serverKey, 0, 32);
                        }

                        this.saveTscp = this.apInfo.save_tscp;
                    }

                    // Verifies with the key just received. hasWalkMaze is still false here, so
                    // WalkMaze runs on the new key.
                    result = DoOfflineCheck();
                }
            }
            catch (DllNotFoundException ex)
            {
                result = AntiPiracyResult.Failure;
                errorCode = AntiPiracyErrorCode.DllNotFound;

                // call marks that a report was already sent, so the finally block doesn't send a
                // second one.
                call = true;
                checking = false;
                OnCallback(ex, (UInt32)errorCode);
            }
            catch (WebException ex)
            {
                result = AntiPiracyResult.Failure;
                // The WebExceptionStatus value becomes the reported error code.
                this.errorCode = (AntiPiracyErrorCode)ex.Status;

                call = true;
                checking = false;
                OnCallback(ex, (UInt32)errorCode);
            }
            catch (Exception ex)
            {
                result = AntiPiracyResult.Failure;

                call = true;
                checking = false;
                OnCallback(ex, (UInt32)errorCode);
            }
            finally
            {
                checking = false;

                if (!call)
                {
                    // A recorded certificate error takes precedence: the report is Failure with
                    // code 10004 whatever the result was.
                    if (this.sslPolicyErrors != SslPolicyErrors.None)
                    {
                        OnCallback(AntiPiracyResult.Failure, 10004, this.message);
                    }
                    else
                    {
                        OnCallback(result, (UInt32)errorCode, this.message);
                    }
                }

                call = true;
            }

            return result;
        }

        /// <summary>
        /// Posts a signed form and accepts the reply only if its code is Ok, it echoes the request
        /// timestamp, and its signature matches.
        /// </summary>
        private AntiPiracyResult GetServerText(string url, string text, bool checkAuth, out string outText)
        {
            outText = string.Empty;
            var nameValueCollection = new NameValueCollection();
            if (checkAuth)
            {
                // auth_type is 1, 2 or 3 by account type. WID and WAF need uid and funcId;
                // otherwise ArgumentError is set and no request is made.
                switch (this.accountType)
                {
                    case AccountType.RegCode:
                        nameValueCollection.Add("auth_type", "1");
                        break;

                    case AccountType.WID:
                        if (!string.IsNullOrEmpty(this.uid) && !string.IsNullOrEmpty(this.funcId))
                        {
                            nameValueCollection.Add("auth_type", "2");
                            nameValueCollection.Add("uid", this.uid);
                            nameValueCollection.Add("device_no", this.funcId);
                        }
                        else
                        {
                            this.errorCode = AntiPiracyErrorCode.ArgumentError;
                            return AntiPiracyResult.Failure;
                        }
                        break;

                    case AccountType.WAF:
                        if (!string.IsNullOrEmpty(this.uid) && !string.IsNullOrEmpty(this.funcId))
                        {
                            nameValueCollection.Add("auth_type", "3");
                            nameValueCollection.Add("member_id", this.uid);
                            nameValueCollection.Add("function_id", this.funcId);
                            nameValueCollection.Add("device_no", this.clientSign);
                        }
                        else
                        {
                            this.errorCode = AntiPiracyErrorCode.ArgumentError;
                            return AntiPiracyResult.Failure;
                        }
                        break;
                }
            }
            nameValueCollection.Add("crypt_text", text);
            nameValueCollection.Add("app_key", appKey);
            DateTime dtTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime();
            // Both operands are local time, so the difference is seconds since the Unix epoch. For
            // example, 1970-01-01T00:01:40Z gives "100".
            string timeStamp = Convert.ToString((long)((DateTime.Now - dtTime).TotalSeconds), CultureInfo.InvariantCulture);
            nameValueCollection.Add("timestamp", timeStamp);
            // The signature is the lowercase hex MD5 of crypt_text, app_key, timestamp and secret,
            // concatenated with no separator.
            nameValueCollection.Add("sign", this.ComputeMd5Hash(text + appKey + timeStamp + appSecret));


            using (WebClientEx webClient = new WebClientEx(timeout))
            {
                // This replaces the process-wide callback, so it governs every ServicePointManager
                // request in the process, not only this client's.
                ServicePointManager.ServerCertificateValidationCallback =
                     new RemoteCertificateValidationCallback(RemoteCertificateValidationCallback);

                webClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                byte[] buffer = webClient.UploadValues(url, nameValueCollection);

                JsonValue json;
                using (StreamReader reader = new StreamReader(new MemoryStream(buffer), Encoding.UTF8))
                {
                    json = JsonValue.Load(reader);
                }

                JsonValue code;
                if (!json.TryGetValue("code", out code))
                {
                    return AntiPiracyResult.Failure;
                }

                this.errorCode = (AntiPiracyErrorCode)code.Value<int>();

                if (this.errorCode != AntiPiracyErrorCode.Ok)
                {
                    // Server codes 40001–40010 count as piracy. Any other non-Ok code is a failure
                    // and carries the server's message.
                    if ((uint)this.errorCode >= 40001 &&
                        (uint)this.errorCode <= 40010)
                    {
                        return AntiPiracyResult.Piracy;
                    }
                    else
                    {
                        message = (string)json["message"];

                        return AntiPiracyResult.Failure;
                    }
                }

                JsonValue data = json["data"];

                JsonValue defaultTimeStamp = data["timestamp"];
                // The reply must echo the exact timestamp string sent, which ties it to this
                // request.
                if ((string)defaultTimeStamp != timeStamp)
                {
                    this.errorCode = AntiPiracyErrorCode.VerifyFailed;
                    return AntiPiracyResult.Failure;
                }

                outText = data["server_text"].ToString();

                // The reply signature covers app key, timestamp and secret only; server_text is
                // not part of it.
                string generateSignature = this.ComputeMd5Hash(appKey + timeStamp + appSecret);
                string sign = data["sign"].ToString();
                if (generateSignature != sign)
                {
                    this.errorCode = AntiPiracyErrorCode.VerifyFailed;
                    return AntiPiracyResult.Failure;
                }
            }

            return AntiPiracyResult.Success;
        }

        /// <summary>
        /// Records the last policy errors for DoOnlineCheck's report, and accepts only certificates
        /// with none.
        /// </summary>
        private bool RemoteCertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            this.sslPolicyErrors = sslPolicyErrors;
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns 32 lowercase hex characters, two per hash byte.
        /// </summary>
        private string ComputeMd5Hash(string value)
        {
            using (var md5 = new MD5CryptoServiceProvider())
            {
                byte[] hashed = md5.ComputeHash(Encoding.UTF8.GetBytes(value));

                var sb = new StringBuilder(hashed.Length * 2);

                for (int i = 0; i < hashed.Length; i++)
                {
                    sb.Append(hashed[i].ToString("x2", CultureInfo.InvariantCulture));
                }

                return sb.ToString();
            }
        }

        private AntiPiracyErrorCode KeyExchange(string text, out string cryptText)
        {
            lock (syncObject)
            {
                cryptText = string.Empty;
                this.nErrorNumber = NativeMethods.KeyExchange(ref apInfo, this.user, this.pid, text, out cryptText);
                // If init failed, the native return value is ignored and the init error is
                // reported instead.
                return this.inited ? (AntiPiracyErrorCode)this.nErrorNumber : this.errorCode;
            }
        }

        private AntiPiracyErrorCode Register(string text, out string serverText)
        {
            lock (syncObject)
            {
                serverText = string.Empty;
                this.nErrorNumber = NativeMethods.Register(ref apInfo, this.user, this.pid, text, out serverText);
                return this.inited ? (AntiPiracyErrorCode)this.nErrorNumber : this.errorCode;
            }
        }

        /// <summary>
        /// Copies at most 32 key bytes into the fixed buffer. A shorter key leaves the remaining
        /// bytes as they were.
        /// </summary>
        private unsafe AntiPiracyErrorCode WalkMaze(string text, byte[] serverKey, UInt64 saveTscp)
        {
            string cryptText;
            AntiPiracyErrorCode result;

            if (this.inited)
            {
                if (serverKey != null)
                {
                    fixed (byte* p = this.apInfo.server_key)
                    {
                        Marshal.Copy(serverKey, 0, (IntPtr)p, Math.Min(serverKey.Length, 32));
                    }
                }

                this.apInfo.save_tscp = saveTscp;
                
                lock (syncObject)
                {
                    this.nErrorNumber = NativeMethods.WalkMaze(ref this.apInfo, this.user, this.pid, text, out cryptText);
                    result = (AntiPiracyErrorCode)this.nErrorNumber;
                }
            }
            else
            {
                return this.errorCode;
            }

            return result;
        }

        private AntiPiracyErrorCode Check()
        {
            this.nErrorNumber = NativeMethods.Check(ref this.apInfo, this.user, this.pid.ToString(CultureInfo.InvariantCulture));

            return this.inited ? (AntiPiracyErrorCode)this.nErrorNumber : this.errorCode;
        }

        private unsafe void Free()
        {
            lock (syncObject)
            {
                if (inited)
                {
                    NativeMethods.Free(ref apInfo, this.user, this.pid);
                    inited = false;
                }
            }
        }

        private void OnCallback(Exception ex, UInt32 errorCode)
        {
            OnCallback(new AntiPiracyEventArgs(ex, errorCode, checkOnline));
        }

        private void OnCallback(AntiPiracyResult result, UInt32 errorCode, string message)
        {
            OnCallback(new AntiPiracyEventArgs(result, errorCode, message, this.serverText, this.serverKey, this.saveTscp, checkOnline));
        }

        /// <summary>
        /// Drops reports while checking is true or within 3000 ms of the last delivered one.
        /// callbacktick is zeroed at the start of each online check so its final report normally
        /// passes.
        /// </summary>
        private void OnCallback(AntiPiracyEventArgs e)
        {
            int tickCount = Environment.TickCount;
            if (!this.checking && tickCount - this.callbacktick > 3000)
            {
                this.callbacktick = tickCount;
                // The handler is read once, so an unsubscribe between the null test and the call
                // can't produce a null invoke.
                var callback = this.checkPiracyHandler;
                // ErrorNumber carries the raw number from the most recent native or init call, not
                // the mapped code.
                e.ErrorNumber = this.nErrorNumber;

                if (callback != null)
                {
                    callback(this, e);
                }
            }
        }

        public string UID
        {
            get { return this.user; }
        }

        public string PID
        {
            get { return this.pid; }
        }

        public TimeSpan Timeout
        {
            get { return timeout; }
            set
            {
                // One second is the minimum. For example, 200 ms is raised to 1 s.
                TimeSpan timeoutMinVal = TimeSpan.FromSeconds(1);
                if (value < timeoutMinVal)
                    value = timeoutMinVal;

                timeout = value;
            }
        }

        public bool UseCCHost
        {
            get { return useCCHost; }
            set { useCCHost = value; }
        }

        /// <summary>
        /// Lock-free add and remove: retry the compare-exchange until no other thread changed the
        /// handler in between.
        /// </summary>
        public event AntiPiracyCallback CheckPiracy
        {
            add
            {
                AntiPiracyCallback original;
                AntiPiracyCallback combined;
                var current = this.checkPiracyHandler;
                do
                {
                    original = current;
                    combined = (AntiPiracyCallback)Delegate.Combine(original, value);
                    current = Interlocked.CompareExchange(ref this.checkPiracyHandler, combined, original);
                }
                while (current != original);
            }
            remove
            {
                AntiPiracyCallback original;
                AntiPiracyCallback combined;
                var current = this.checkPiracyHandler;
                do
                {
                    original = current;
                    combined = (AntiPiracyCallback)Delegate.Remove(original, value);
                    current = Interlocked.CompareExchange(ref this.checkPiracyHandler, combined, original);
                }
                while (current != original);
            }
        }
    }
}
