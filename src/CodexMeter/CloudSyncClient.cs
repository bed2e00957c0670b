/*
 * Keeps a desktop app's usage statistics in step with a cloud endpoint over HTTPS, and manages the
 * owner credential and per-device tokens for that endpoint. CloudSyncClient reads the endpoint and
 * bearer token from a JSON file in local app data when it is built. It throttles background
 * snapshot uploads to one attempt every two minutes and offers blocking account, device and
 * credential calls that all pass through Send. CloudflareTunnel runs a bundled cloudflared process
 * for a local port and polls its log for the public URL, while CloudDeviceInfo and
 * AutomationSettings only carry data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CodexMeter
{
    /// <summary>
    /// Upload status is shared between the caller's thread in TrySync and a thread-pool thread in
    /// Upload, so every read and write of it goes through _gate; Endpoint and Token are assigned
    /// without the lock.
    /// </summary>
    internal sealed class CloudSyncClient
    {
        private readonly object _gate = new object();
        /// <summary>
        /// Starting at MinValue lets the very first TrySync pass the two-minute throttle.
        /// </summary>
        private DateTime _lastAttempt = DateTime.MinValue;
        private DateTime? _lastSuccess;
        private bool _syncing;
        private string _error;
        /// <summary>
        /// Cache from device id to device token; SaveOwner clears it whenever a new owner token is
        /// stored, so later GetOrCreateDeviceToken calls ask the server again.
        /// </summary>
        private readonly Dictionary<string, string> _deviceTokens = new Dictionary<string, string>();

        public CloudSyncClient()
        {
            LoadConfig();
        }

        public string Endpoint { get; private set; }
        public string Token { get; private set; }
        public bool IsConfigured
        {
            // Both values must be non-blank; otherwise TrySync returns silently and the instance
            // Send throws before any request.
            get { return !string.IsNullOrWhiteSpace(Endpoint) && !string.IsNullOrWhiteSpace(Token); }
        }

        public string StatusText
        {
            get
            {
                // Checks run in a fixed order (unconfigured, syncing, error, last success), so a
                // stored error keeps showing until a successful upload clears it, including a
                // config error from LoadConfig.
                lock (_gate)
                {
                    if (!IsConfigured) return "等待 Cloudflare 部署";
                    if (_syncing) return "正在上传安全统计…";
                    if (!string.IsNullOrEmpty(_error)) return "上传失败：" + _error;
                    return _lastSuccess.HasValue
                        ? "已同步 · " + _lastSuccess.Value.ToString("MM-dd HH:mm:ss")
                        : "等待首次上传安全统计";
                }
            }
        }

        public void Reload()
        {
            // If the file is missing or lacks either key, LoadConfig returns early and the current
            // Endpoint and Token stay in place.
            LoadConfig();
        }

        public void TrySync(UsageSnapshot snapshot)
        {
            if (snapshot == null || !IsConfigured) return;

            lock (_gate)
            {
                // The attempt time is recorded before uploading, so failures also wait: after an
                // attempt at 10:00:00, a call at 10:01:30 returns (90 s < 2 min) and one at
                // 10:02:00 proceeds.
                if (_syncing || DateTime.Now - _lastAttempt < TimeSpan.FromMinutes(2)) return;
                _syncing = true;
                _lastAttempt = DateTime.Now;
            }

            // The snapshot is serialized on the caller's thread, so the worker only ever sees the
            // finished string.
            string payload = MobileServer.SerializeCloudSnapshot(snapshot);
            ThreadPool.QueueUserWorkItem(delegate { Upload(payload); });
        }

        private void Upload(string payload)
        {
            try
            {
                // The OR adds TLS 1.2 to the process-wide protocol set without removing the ones
                // already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                byte[] body = Encoding.UTF8.GetBytes(payload);
                // Trimming the trailing slash avoids a double slash before the fixed path.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Endpoint.TrimEnd('/') + "/v1/snapshot");
                request.Method = "PUT";
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = body.Length;
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;

                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Only 200 counts as success here; any other status that GetResponse returns
                    // without throwing is turned into an "HTTP nnn" error.
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new InvalidOperationException("HTTP " + (int)response.StatusCode);
                }
                lock (_gate)
                {
                    _lastSuccess = DateTime.Now;
                    _error = null;
                }
            }
            catch (Exception exception)
            {
                // The error is shortened for StatusText, and an error response is closed so its
                // connection is released.
                lock (_gate) _error = ShortError(exception);
                WebException web = exception as WebException;
                if (web != null && web.Response != null) web.Response.Close();
            }
            finally
            {
                // Clearing the flag in finally lets the next TrySync run after the two-minute
                // wait, whatever the outcome.
                lock (_gate) _syncing = false;
            }
        }

        public string GetAccountSummary()
        {
            // Map throws if the body is not a JSON object; missing fields show as empty text
            // through Value, and unreadable times fall back to the literal strings.
            Dictionary<string, object> account = Map(Send("GET", "/v1/account", null));
            return "账号创建：" + (LocalTime(account, "createdAt") ?? "未知") +
                   "\n最近同步：" + (LocalTime(account, "lastSyncAt") ?? "尚未同步") +
                   "\n云端快照：" + Value(account, "snapshotCount") + " 份" +
                   "\n授权设备：" + Value(account, "deviceCount") + " 台";
        }

        public string ExportAccountData()
        {
            // The export body is returned as raw text, without parsing.
            return Send("GET", "/v1/account/export", null);
        }

        public string DeleteAccountData()
        {
            Dictionary<string, object> result = Map(Send("DELETE", "/v1/account/data", null));
            return "已删除云端统计快照和 " + Value(result, "deleted") + " 条历史记录；电脑本地数据未删除。";
        }

        public string RotateOwnerCredential()
        {
            // The empty dictionary makes Send write a "{}" body, because Send only sends a body
            // when it is not null.
            return SaveOwner(Endpoint, Map(Send("POST", "/v1/owner/rotate", new Dictionary<string, object>())));
        }

        public string RecoverOwnerCredential(string recoveryText)
        {
            Dictionary<string, object> file;
            // Map signals any non-object or malformed JSON with InvalidOperationException, which
            // is replaced here by a format message.
            try { file = Map(recoveryText); }
            catch (InvalidOperationException) { throw new InvalidOperationException("恢复文件格式不正确"); }
            string endpoint = Value(file, "endpoint").TrimEnd('/');
            string code = Value(file, "recoveryCode");
            if (endpoint.Length == 0 || code.Length == 0) throw new InvalidOperationException("恢复文件缺少云端地址或恢复码");
            var body = new Dictionary<string, object> { { "recoveryCode", code } };
            // The request uses the file's endpoint and a null token, so no Authorization header is
            // sent and recovery works even when the client is not configured.
            return SaveOwner(endpoint, Map(Send(endpoint, null, "POST", "/v1/owner/recover", body)));
        }

        public List<CloudDeviceInfo> GetDevices()
        {
            var devices = new List<CloudDeviceInfo>();
            // The response must be a JSON array of objects; any other shape fails at the casts.
            foreach (object item in (object[])new JavaScriptSerializer().DeserializeObject(Send("GET", "/v1/devices", null)))
            {
                var device = (Dictionary<string, object>)item;
                devices.Add(new CloudDeviceInfo { DeviceId = Value(device, "deviceId"), Name = Value(device, "name"), CreatedAt = LocalTime(device, "createdAt") });
            }
            return devices;
        }

        public string RevokeDevice(string deviceId)
        {
            // Escaping keeps an id containing characters such as '/' inside one path segment; a
            // null id becomes the empty string.
            Send("DELETE", "/v1/devices/" + Uri.EscapeDataString(deviceId ?? ""), null);
            // The cache entry is removed only after the server call returns; if Send throws, the
            // cached token stays.
            lock (_gate) _deviceTokens.Remove(deviceId ?? "");
            return "已撤销该设备的云端访问权限。重新与电脑配对可再次授权。";
        }

        public string GetOrCreateDeviceToken(string deviceId, string deviceName)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) throw new ArgumentException("缺少设备编号");
            string token;
            // The lock covers only the lookup and the store, not the network call, so two
            // concurrent calls for the same id can both POST and the later store wins.
            lock (_gate)
                if (_deviceTokens.TryGetValue(deviceId, out token)) return token;
            var body = new Dictionary<string, object> { { "deviceId", deviceId }, { "name", deviceName ?? "" } };
            token = Value(Map(Send("POST", "/v1/devices", body)), "token");
            if (token.Length == 0) throw new InvalidOperationException("云端未返回设备凭据");
            lock (_gate) _deviceTokens[deviceId] = token;
            return token;
        }

        // Saves the new owner token where LoadConfig reads it and returns the recovery file's text.
        private string SaveOwner(string endpoint, Dictionary<string, object> result)
        {
            string token = Value(result, "token");
            string code = Value(result, "recoveryCode");
            if (token.Length == 0 || code.Length == 0) throw new InvalidOperationException("云端未返回新的主凭据");
            var serializer = new JavaScriptSerializer();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // The file is written without a BOM, and memory is updated right after, so no Reload
            // is needed for later calls to use the new credential.
            File.WriteAllText(ConfigPath, serializer.Serialize(new Dictionary<string, string> { { "endpoint", endpoint }, { "token", token } }), new UTF8Encoding(false));
            lock (_gate) _deviceTokens.Clear();
            Endpoint = endpoint;
            Token = token;
            // The returned text carries the "endpoint" and "recoveryCode" keys that
            // RecoverOwnerCredential reads back.
            return serializer.Serialize(new Dictionary<string, object> {
                { "appName", "Token用量助手" }, { "endpoint", endpoint }, { "recoveryCode", code }, { "createdAt", DateTime.UtcNow.ToString("o") } });
        }

        private string Send(string method, string path, object body)
        {
            if (!IsConfigured) throw new InvalidOperationException("云端同步尚未配置");
            return Send(Endpoint, Token, method, path, body);
        }

        // One request to the cloud; a non-2xx answer throws with the server's "error" text or "HTTP nnn".
        private static string Send(string endpoint, string token, string method, string path, object body)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint.TrimEnd('/') + path);
                request.Method = method;
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                // A null token skips the Authorization header; the recovery call relies on this.
                if (token != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                    request.ContentType = "application/json; charset=utf-8";
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(bytes, 0, bytes.Length);
                }
                using (WebResponse response = request.GetResponse())
                    return ReadText(response);
            }
            catch (WebException exception)
            {
                string message = null;
                // Tries to read the server's JSON "error" field from the error body; any failure
                // while reading or parsing leaves message null so ShortError is used. Exceptions
                // other than WebException pass through unchanged.
                try { message = exception.Response == null ? null : Value(Map(ReadText(exception.Response)), "error"); }
                catch (Exception) { }
                // The WebException is kept as the inner exception.
                throw new InvalidOperationException(string.IsNullOrEmpty(message) ? ShortError(exception) : message, exception);
            }
        }

        private static string ReadText(WebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static Dictionary<string, object> Map(string json)
        {
            Dictionary<string, object> map = null;
            // The "as" cast yields null for arrays and scalars, and malformed JSON raises
            // ArgumentException, which is swallowed; both cases end in the same exception below.
            try { map = new JavaScriptSerializer().DeserializeObject(json ?? "") as Dictionary<string, object>; }
            catch (ArgumentException) { }
            if (map == null) throw new InvalidOperationException("云端返回的内容无法识别");
            return map;
        }

        private static string Value(Dictionary<string, object> map, string key)
        {
            object value;
            // A null map, missing key or null value gives "", and numbers are formatted with the
            // invariant culture, so 3 becomes "3".
            return map != null && map.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        private static string LocalTime(Dictionary<string, object> map, string key)
        {
            DateTime time;
            // RoundtripKind keeps a trailing Z as UTC so ToLocalTime really shifts it: 14:00Z
            // shows as 22:00 on a UTC+8 machine. Empty or unparseable text gives null, so callers
            // can use their fallback text.
            return DateTime.TryParse(Value(map, key), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time)
                ? time.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : null;
        }

        private static string ConfigPath
        {
            // The path is per user, under local application data.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexMeter", "cloud-sync.json"); }
        }

        private void LoadConfig()
        {
            try
            {
                string path = ConfigPath;
                if (!File.Exists(path)) return;
                // Malformed JSON or non-string values throw here and end up in _error instead of
                // escaping the constructor.
                var values = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(path, Encoding.UTF8));
                string endpoint;
                string token;
                // The values are replaced only when both keys are present.
                if (values.TryGetValue("endpoint", out endpoint) && values.TryGetValue("token", out token))
                {
                    Endpoint = endpoint == null ? null : endpoint.TrimEnd('/');
                    Token = token;
                }
            }
            catch (Exception exception)
            {
                lock (_gate) _error = "配置错误：" + ShortError(exception);
            }
        }

        private static string ShortError(Exception exception)
        {
            WebException web = exception as WebException;
            // For HTTP error responses, the status code is preferred over the exception message.
            if (web != null && web.Response != null)
            {
                HttpWebResponse response = web.Response as HttpWebResponse;
                if (response != null) return "HTTP " + (int)response.StatusCode;
            }
            string message = exception.Message ?? "未知错误";
            // Messages longer than 80 characters are cut, so a 120-character message keeps its
            // first 80.
            return message.Length > 80 ? message.Substring(0, 80) : message;
        }
    }

    /// <summary>
    /// CreatedAt holds LocalTime's formatted local text, or null when the server value could not be
    /// parsed.
    /// </summary>
    internal sealed class CloudDeviceInfo
    {
        public string DeviceId;
        public string Name;
        public string CreatedAt;
    }

    internal sealed class CloudflareTunnel : IDisposable
    {
        private Process _process;
        private Thread _monitor;
        private volatile bool _running;

        public string PublicUrl { get; private set; }
        public string ErrorMessage { get; private set; }
        public string LogPath { get; private set; }
        public bool IsRunning
        {
            // HasExited can throw when no process is associated, so any exception counts as not
            // running.
            get { try { return _process != null && !_process.HasExited; } catch { return false; } }
        }

        public void Start()
        {
            if (IsRunning) return;
            PublicUrl = null;
            ErrorMessage = null;
            string tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "cloudflared.exe");
            if (!File.Exists(tool))
            {
                ErrorMessage = "缺少 tools\\cloudflared.exe";
                return;
            }
            try
            {
                string directory = Path.Combine(Path.GetTempPath(), "CodexMeter");
                Directory.CreateDirectory(directory);
                // Each start gets its own log file, timestamped to the second, so the monitor does
                // not pick up a URL left from an earlier run.
                LogPath = Path.Combine(directory, "tunnel-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                ProcessStartInfo start = new ProcessStartInfo
                {
                    FileName = tool,
                    Arguments = "tunnel --url http://127.0.0.1:17846 --protocol http2 " +
                                "--no-autoupdate --loglevel info --logfile \"" + LogPath + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // A handle left from an earlier, exited run is released before it is replaced.
                if (_process != null) _process.Dispose();
                _process = Process.Start(start);
                _running = true;
                // A background thread does not keep the process alive at shutdown.
                _monitor = new Thread(MonitorLog) { IsBackground = true, Name = "CodexMeterTunnelMonitor" };
                _monitor.Start();
            }
            catch (Exception exception)
            {
                ErrorMessage = exception.Message;
                _running = false;
            }
        }

        private void MonitorLog()
        {
            var regex = new System.Text.RegularExpressions.Regex(
                @"https://[a-z0-9-]+\.trycloudflare\.com", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Up to 60 polls one second apart, so the wait lasts about a minute; Dispose ends it
            // early by clearing _running.
            for (int attempt = 0; attempt < 60 && _running; attempt++)
            {
                try
                {
                    if (File.Exists(LogPath))
                    {
                        // Reading while cloudflared is writing can raise IOException; it is caught
                        // below and the read is retried a second later.
                        string text = File.ReadAllText(LogPath);
                        var match = regex.Match(text);
                        if (match.Success)
                        {
                            // The first match in the log is taken as the tunnel address.
                            PublicUrl = match.Value;
                            return;
                        }
                    }
                    if (_process != null && _process.HasExited)
                    {
                        ErrorMessage = "隧道进程已退出，代码 " + _process.ExitCode;
                        return;
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                Thread.Sleep(1000);
            }
            // The timeout message is set only when neither a URL nor an error was recorded, which
            // also happens when Dispose stopped the loop.
            if (string.IsNullOrEmpty(PublicUrl) && string.IsNullOrEmpty(ErrorMessage))
                ErrorMessage = "创建 HTTPS 地址超时";
        }

        public void Dispose()
        {
            _running = false;
            try
            {
                // Errors from Kill, such as the process exiting in the meantime, are ignored.
                if (_process != null && !_process.HasExited) _process.Kill();
            }
            catch { }
            // The monitor thread is not joined; it sees _running cleared at its next check, within
            // about a second.
            if (_process != null) _process.Dispose();
        }
    }

    /// <summary>
    /// Defaults for the scheduled actions; times are stored as "HH:mm" text, and WeChatAlertEnabled
    /// is the only toggle that starts off.
    /// </summary>
    internal sealed class AutomationSettings
    {
        public bool PreheatEnabled = true;
        public string PreheatTime = "08:30";
        public bool OpenCodexOnPreheat = true;
        public string CodexUrl = "https://chatgpt.com/codex";
        public bool NightlyReportEnabled = true;
        public string NightlyReportTime = "22:30";
        public string FeishuWebhookUrl = "";
        public string FeishuSecret = "";
        public string LastPreheatDate = "";
        public string LastNightlyReportDate = "";
        public string WeChatSendKey = "";
        public int WeChatRemainingThreshold = 20;
        public bool WeChatAlertEnabled;
        public string WeChatApiBase = "https://sctapi.ftqq.com/";
    }
}
