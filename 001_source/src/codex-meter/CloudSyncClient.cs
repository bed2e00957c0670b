using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CodexMeter
{
    internal sealed class CloudSyncClient
    {
        private readonly object _gate = new object();
        private DateTime _lastAttempt = DateTime.MinValue;
        private DateTime? _lastSuccess;
        private bool _syncing;
        private string _error;

        public CloudSyncClient()
        {
            LoadConfig();
        }

        public string Endpoint { get; private set; }
        public string Token { get; private set; }
        public bool IsConfigured
        {
            get { return !string.IsNullOrWhiteSpace(Endpoint) && !string.IsNullOrWhiteSpace(Token); }
        }

        public string StatusText
        {
            get
            {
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
            LoadConfig();
        }

        public void TrySync(UsageSnapshot snapshot)
        {
            if (snapshot == null || !IsConfigured) return;

            lock (_gate)
            {
                if (_syncing || DateTime.Now - _lastAttempt < TimeSpan.FromMinutes(2)) return;
                _syncing = true;
                _lastAttempt = DateTime.Now;
            }

            string payload = MobileServer.SerializeCloudSnapshot(snapshot);
            ThreadPool.QueueUserWorkItem(delegate { Upload(payload); });
        }

        private void Upload(string payload)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                byte[] body = Encoding.UTF8.GetBytes(payload);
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
                lock (_gate) _error = ShortError(exception);
            }
            finally
            {
                lock (_gate) _syncing = false;
            }
        }

        public string GetAccountSummary() { throw new NotImplementedException(); }
        public string ExportAccountData() { throw new NotImplementedException(); }
        public string DeleteAccountData() { throw new NotImplementedException(); }
        public string RotateOwnerCredential() { throw new NotImplementedException(); }
        public string RecoverOwnerCredential(string recoveryText) { throw new NotImplementedException(); }
        public List<CloudDeviceInfo> GetDevices() { throw new NotImplementedException(); }
        public string RevokeDevice(string deviceId) { throw new NotImplementedException(); }
        public string GetOrCreateDeviceToken(string deviceId, string deviceName) { throw new NotImplementedException(); }

        private void LoadConfig()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "CodexMeter", "cloud-sync.json");
                if (!File.Exists(path)) return;
                var values = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(path, Encoding.UTF8));
                string endpoint;
                string token;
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
            if (web != null && web.Response != null)
            {
                HttpWebResponse response = web.Response as HttpWebResponse;
                if (response != null) return "HTTP " + (int)response.StatusCode;
            }
            string message = exception.Message ?? "未知错误";
            return message.Length > 80 ? message.Substring(0, 80) : message;
        }
    }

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
            get { try { return _process != null && !_process.HasExited; } catch { return false; } }
        }

        public void Start()
        {
            if (IsRunning) return;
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
                _process = Process.Start(start);
                _running = true;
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
            for (int attempt = 0; attempt < 60 && _running; attempt++)
            {
                try
                {
                    if (File.Exists(LogPath))
                    {
                        string text = File.ReadAllText(LogPath);
                        var match = regex.Match(text);
                        if (match.Success)
                        {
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
            if (string.IsNullOrEmpty(PublicUrl) && string.IsNullOrEmpty(ErrorMessage))
                ErrorMessage = "创建 HTTPS 地址超时";
        }

        public void Dispose()
        {
            _running = false;
            try
            {
                if (_process != null && !_process.HasExited) _process.Kill();
            }
            catch { }
            if (_process != null) _process.Dispose();
        }
    }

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
