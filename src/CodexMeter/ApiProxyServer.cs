/*
 * Runs a loopback-only HTTP endpoint that takes OpenAI-style /v1 requests and forwards each one to
 * a provider chosen from a JSON config file in the data folder. A listener thread accepts
 * connections and hands each one to a pool thread, which parses one request, answers it and closes
 * the connection. Forward reloads the config on every request, picks a provider, sends the body
 * upstream with that provider's key, and buffers the whole response. Before relaying the response,
 * it appends one JSON line of token counts to the usage log. Start must be called before requests
 * are served, and Dispose stops the listener.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CodexMeter
{
    /// <summary>
    /// 本地 OpenAI 兼容代理。它让 Codex CLI 和 DeepSeek / 千问 / 豆包共用同一个本地地址；
    /// 代理会把指定服务商的 Token Usage 写入本机日志，仪表盘再用同一套趋势和归属逻辑展示。
    /// </summary>
    internal sealed class ApiProxyServer : IDisposable
    {
        /// <summary>
        /// Default loopback port when the parameterless constructor is used; LocalBaseUrl builds
        /// its address from the same _port value.
        /// </summary>
        private const int DefaultPort = 17847;

        private readonly int _port;
        private TcpListener _listener;
        private Thread _thread;
        /// <summary>
        /// Volatile because Start and Dispose write it on the caller's thread while ListenLoop
        /// reads it on the listener thread.
        /// </summary>
        private volatile bool _running;

        public ApiProxyServer() : this(DefaultPort)
        {
        }

        public ApiProxyServer(int port)
        {
            _port = port;
        }

        public bool IsRunning
        {
            get { return _running; }
        }

        /// <summary>
        /// Empty after a successful Start and holds the exception text after a failed one; it stays
        /// null until Start has run.
        /// </summary>
        public string ErrorMessage { get; private set; }

        public string LocalBaseUrl
        {
            get { return "http://127.0.0.1:" + _port + "/v1"; }
        }

        public string ConfigPath
        {
            get { return ApiProxyConfig.ConfigPath; }
        }

        public string UsageLogPath
        {
            get { return ApiProxyUsageReader.UsageLogPath; }
        }

        public void Start()
        {
            // A second Start while running does nothing, so only one listener and one accept
            // thread exist at a time.
            if (_running) return;
            try
            {
                // Creates the sample config before binding, so a first run leaves an editable file
                // even if the port turns out to be taken.
                ApiProxyConfig.EnsureSampleConfig();
                _listener = new TcpListener(IPAddress.Loopback, _port);
                _listener.Start();
                _running = true;
                // Background thread, so an accept still blocking at process exit does not keep the
                // process alive.
                _thread = new Thread(ListenLoop) { IsBackground = true, Name = "TokenUsageApiProxy" };
                _thread.Start();
                ErrorMessage = "";
            }
            catch (Exception ex)
            {
                // A bind failure such as a port already in use lands here, and the server stays
                // stopped with the reason in ErrorMessage.
                _running = false;
                ErrorMessage = ex.Message;
            }
        }

        private void ListenLoop()
        {
            // Dispose clears _running and stops the listener, which ends the blocked accept with
            // an exception; the loop then sees false and exits.
            while (_running)
            {
                try
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    // Each connection is handled on a pool thread, so a slow upstream call never
                    // blocks further accepts.
                    ThreadPool.QueueUserWorkItem(delegate { Handle(client); });
                }
                catch (SocketException)
                {
                    // A socket error while still running is treated as transient; the short pause
                    // keeps a repeating error from spinning the CPU.
                    if (_running) Thread.Sleep(100);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
            }
        }

        private void Handle(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    // 30-second limits on the client socket, separate from the 120-second upstream
                    // limits set in Forward.
                    client.ReceiveTimeout = 30000;
                    client.SendTimeout = 30000;
                    LocalRequest request = ReadRequest(stream);
                    if (request == null)
                    {
                        // A null request covers a closed connection, a header block over the size
                        // cap, or a request line with fewer than two tokens.
                        Reply(stream, 400, "application/json; charset=utf-8", JsonError("bad_request", "请求格式不正确。"));
                        return;
                    }
                    // Health check paths answer without touching any provider, so the dashboard
                    // can probe the proxy cheaply.
                    if (request.Method == "GET" && (request.Path == "/" || request.Path == "/health"))
                    {
                        Reply(stream, 200, "application/json; charset=utf-8", HealthJson());
                        return;
                    }
                    // Only paths starting with /v1/ are forwarded, because Forward strips exactly
                    // those first three characters ("/v1") before joining the path to a provider
                    // base URL.
                    if (!request.Path.StartsWith("/v1/", StringComparison.OrdinalIgnoreCase))
                    {
                        Reply(stream, 404, "application/json; charset=utf-8", JsonError("not_found", "本地代理只处理 /v1 开头的 OpenAI 兼容接口。"));
                        return;
                    }
                    Forward(stream, request);
                }
                catch (Exception ex)
                {
                    // Any failure, including an upstream error with no HTTP response, becomes a
                    // 502; the nested catch drops the case where the client socket is already
                    // unusable.
                    try { Reply(stream, 502, "application/json; charset=utf-8", JsonError("proxy_error", ex.Message)); } catch { }
                }
            }
        }

        private void Forward(Stream clientStream, LocalRequest request)
        {
            // The config is re-read on each request, so edits to the JSON file take effect without
            // restarting the proxy.
            ApiProxyConfig config = ApiProxyConfig.Load();
            ProviderConfig provider = config.ResolveProvider(request);
            if (provider == null)
            {
                Reply(clientStream, 400, "application/json; charset=utf-8", JsonError("provider_not_configured", "未找到可用服务商。请在配置文件中启用 DeepSeek、千问或豆包，并填写 API Key。"));
                return;
            }
            // ResolveProvider accepts enabled providers even without a key, so a blank key is
            // reported here by provider name rather than falling through to another provider.
            if (string.IsNullOrWhiteSpace(provider.ApiKey))
            {
                Reply(clientStream, 400, "application/json; charset=utf-8", JsonError("api_key_missing", provider.DisplayName + " 尚未填写 API Key。配置文件：" + ApiProxyConfig.ConfigPath));
                return;
            }

            // For example, a base URL ending in "/v1/" is trimmed to end in "/v1", and the path
            // "/v1/chat/completions" contributes "/chat/completions", so the two segments join
            // without a doubled slash.
            string targetUrl = provider.BaseUrl.TrimEnd('/') + request.Path.Substring(3);
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(targetUrl);
            webRequest.Method = request.Method;
            webRequest.Timeout = 120000;
            webRequest.ReadWriteTimeout = 120000;
            webRequest.ContentType = request.ContentType;
            webRequest.Accept = request.Accept;
            webRequest.UserAgent = "TokenUsageAssistant-ApiProxy/1.31";
            // Only the method, Content-Type, Accept and body come from the client; any
            // Authorization the client sent is replaced by the configured provider key.
            webRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + provider.ApiKey;
            // Bodiless requests such as GET skip the request stream entirely, so no Content-Length
            // is sent for them.
            if (request.Body != null && request.Body.Length > 0)
            {
                webRequest.ContentLength = request.Body.Length;
                using (Stream stream = webRequest.GetRequestStream())
                {
                    stream.Write(request.Body, 0, request.Body.Length);
                }
            }

            byte[] responseBytes;
            string responseContentType;
            int statusCode;
            string statusText;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
                {
                    statusCode = (int)response.StatusCode;
                    statusText = response.StatusDescription;
                    responseContentType = string.IsNullOrEmpty(response.ContentType) ? "application/json; charset=utf-8" : response.ContentType;
                    // The whole upstream body is read into memory before anything is written back,
                    // so even a streamed (event-stream) answer reaches the client in one piece.
                    responseBytes = ReadAllBytes(response.GetResponseStream());
                }
            }
            catch (WebException webEx)
            {
                // HttpWebRequest throws on 4xx/5xx status codes; when a response is attached, its
                // status, reason and body are relayed unchanged instead of becoming a proxy error.
                HttpWebResponse response = webEx.Response as HttpWebResponse;
                // No HTTP response means DNS, connect or timeout failure; rethrowing lets Handle
                // answer 502.
                if (response == null) throw;
                using (response)
                {
                    statusCode = (int)response.StatusCode;
                    statusText = response.StatusDescription;
                    responseContentType = string.IsNullOrEmpty(response.ContentType) ? "application/json; charset=utf-8" : response.ContentType;
                    responseBytes = ReadAllBytes(response.GetResponseStream());
                }
            }

            // Usage is logged before the reply is written, and logging failures are swallowed
            // inside, so the client still gets the upstream answer.
            TryRecordUsage(provider, request, responseBytes);
            Reply(clientStream, statusCode, responseContentType, responseBytes, statusText);
        }

        private static void TryRecordUsage(ProviderConfig provider, LocalRequest request, byte[] responseBytes)
        {
            // The cheap text check for "usage" below skips the JSON parse for responses that
            // cannot carry token counts.
            if (provider == null || responseBytes == null || responseBytes.Length == 0) return;
            try
            {
                string responseText = Encoding.UTF8.GetString(responseBytes);
                if (responseText.IndexOf("\"usage\"", StringComparison.OrdinalIgnoreCase) < 0) return;
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
                if (responseText.TrimStart().StartsWith("data:", StringComparison.Ordinal))
                {
                    // 流式响应（text/event-stream）：用量在最后一个 usage 不为空的 data 事件里。
                    string[] events = responseText.Split('\n');
                    // Scanning from the end finds the final usage-bearing event first; the loop
                    // stops at the first data line whose JSON actually has a "usage" object.
                    for (int i = events.Length - 1; i >= 0; i--)
                    {
                        string data = events[i].Trim();
                        if (!data.StartsWith("data:", StringComparison.Ordinal) || data.IndexOf("\"usage\"", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // Removes the five-character "data:" prefix, leaving the JSON payload that
                        // the code below parses as the root.
                        responseText = data.Substring(5);
                        if (ReadMap(serializer.DeserializeObject(responseText) as Dictionary<string, object>, "usage") != null) break;
                    }
                }
                var root = serializer.DeserializeObject(responseText) as Dictionary<string, object>;
                if (root == null) return;
                var usageMap = ReadMap(root, "usage");
                if (usageMap == null) return;
                string model = ReadString(root, "model");
                // Model name falls back from the response, to the model named in the request body,
                // to the provider's configured default.
                if (string.IsNullOrWhiteSpace(model)) model = request.Model;
                if (string.IsNullOrWhiteSpace(model)) model = provider.DefaultModel;
                // Accepts both the prompt/completion and the input/output naming of token fields;
                // whichever key is found first and converts wins.
                long input = FirstLong(usageMap, "prompt_tokens", "input_tokens");
                long output = FirstLong(usageMap, "completion_tokens", "output_tokens");
                long total = FirstLong(usageMap, "total_tokens");
                var promptDetails = ReadMap(usageMap, "prompt_tokens_details");
                var completionDetails = ReadMap(usageMap, "completion_tokens_details");
                // Missing detail objects make FirstLong return 0, so cached and reasoning counts
                // default to zero rather than failing.
                long cached = FirstLong(promptDetails, "cached_tokens");
                long reasoning = FirstLong(completionDetails, "reasoning_tokens");
                // Example: input 120, output 30 and no total_tokens give total 150; if all three
                // are zero, nothing is logged.
                if (total <= 0) total = input + output;
                if (total <= 0) return;

                var record = new Dictionary<string, object>
                {
                    { "timestamp", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                    { "provider", provider.DisplayName },
                    { "providerId", provider.Id },
                    { "model", model },
                    { "path", request.Path },
                    { "input", input },
                    { "cachedInput", cached },
                    { "output", output },
                    { "reasoning", reasoning },
                    { "total", total }
                };
                Directory.CreateDirectory(ApiProxyUsageReader.DataFolder);
                string json = serializer.Serialize(record);
                // Pool threads can finish requests at the same time; the shared lock keeps each
                // appended JSON line whole within this process.
                lock (typeof(ApiProxyServer))
                {
                    File.AppendAllText(ApiProxyUsageReader.UsageLogPath, json + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // 记录日志失败不影响模型请求，下一次正常请求会继续记录。
            }
        }

        private static LocalRequest ReadRequest(NetworkStream stream)
        {
            MemoryStream buffer = new MemoryStream();
            byte[] chunk = new byte[4096];
            int headerEnd = -1;
            // Reads in 4 KB chunks until the blank line ending the headers appears in the
            // accumulated bytes.
            while (headerEnd < 0)
            {
                int read = stream.Read(chunk, 0, chunk.Length);
                if (read <= 0) return null;
                buffer.Write(chunk, 0, read);
                byte[] current = buffer.ToArray();
                headerEnd = FindHeaderEnd(current);
                // Once more than 1,048,576 bytes are buffered the request is rejected, even on the
                // read that finds the header end.
                if (current.Length > 1048576) return null;
            }

            byte[] all = buffer.ToArray();
            string headerText = Encoding.ASCII.GetString(all, 0, headerEnd);
            string[] lines = headerText.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0) return null;
            // The request line is split on spaces: the first token becomes the method and the
            // second the path, while the protocol token is ignored.
            string[] first = lines[0].Split(' ');
            if (first.Length < 2) return null;
            LocalRequest request = new LocalRequest
            {
                Method = first[0].ToUpperInvariant(),
                Path = first[1],
                ContentType = "application/json; charset=utf-8",
                Accept = "application/json"
            };
            for (int i = 1; i < lines.Length; i++)
            {
                int idx = lines[i].IndexOf(':');
                // Lines without a colon, or with the colon first, are skipped; a repeated header
                // name keeps its last value.
                if (idx <= 0) continue;
                string name = lines[i].Substring(0, idx).Trim();
                string value = lines[i].Substring(idx + 1).Trim();
                request.Headers[name] = value;
                if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    int len;
                    // A missing or non-numeric Content-Length leaves ContentLength at 0, which
                    // makes the body empty below.
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out len)) request.ContentLength = len;
                }
                else if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    request.ContentType = value;
                }
                else if (string.Equals(name, "Accept", StringComparison.OrdinalIgnoreCase))
                {
                    request.Accept = value;
                }
            }

            // headerEnd points at the first CR of the CRLF CRLF pair, so the body starts four
            // bytes later.
            int bodyStart = headerEnd + 4;
            int bufferedBodyLength = all.Length - bodyStart;
            if (request.ContentLength > 0)
            {
                // Bytes that arrived with the headers are used first, capped at the declared
                // length, and the rest is read from the socket.
                int offset = Math.Min(bufferedBodyLength, request.ContentLength);
                using (MemoryStream body = new MemoryStream())
                {
                    if (offset > 0) body.Write(all, bodyStart, offset);
                    while (offset < request.ContentLength)
                    {
                        int read = stream.Read(chunk, 0, Math.Min(chunk.Length, request.ContentLength - offset));
                        // If the client closes early, the body holds only what arrived, with no
                        // error raised.
                        if (read <= 0) break;
                        body.Write(chunk, 0, read);
                        offset += read;
                    }
                    request.Body = body.ToArray();
                }
            }
            else
            {
                request.Body = new byte[0];
            }
            // Parses the body once here so ResolveProvider and usage logging can both use the
            // requested model.
            request.Model = ReadModel(request.Body);
            return request;
        }

        private static int FindHeaderEnd(byte[] data)
        {
            for (int i = 0; i <= data.Length - 4; i++)
            {
                // Example: for "GET / HTTP/1.1" followed by CRLF CRLF, the match is at index 14,
                // so the body would start at 18.
                if (data[i] == 13 && data[i + 1] == 10 && data[i + 2] == 13 && data[i + 3] == 10) return i;
            }
            return -1;
        }

        private static string ReadModel(byte[] body)
        {
            // An empty or non-JSON body, or one without a "model" field, gives an empty model
            // name, which matches no prefix in ResolveProvider.
            if (body == null || body.Length == 0) return "";
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 32 };
                var root = serializer.DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>;
                return ReadString(root, "model");
            }
            catch
            {
                return "";
            }
        }

        private static byte[] ReadAllBytes(Stream stream)
        {
            // A null stream gives an empty array, which TryRecordUsage treats as nothing to log.
            if (stream == null) return new byte[0];
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] b = new byte[8192];
                int read;
                while ((read = stream.Read(b, 0, b.Length)) > 0) ms.Write(b, 0, read);
                return ms.ToArray();
            }
        }

        private static void Reply(Stream stream, int status, string contentType, string body)
        {
            Reply(stream, status, contentType, Encoding.UTF8.GetBytes(body));
        }

        private static void Reply(Stream stream, int status, string contentType, byte[] body, string reason = null)
        {
            // Without an explicit reason phrase, 200, 404 and 400 get their standard phrases and
            // every other status is labelled Bad Gateway; Forward passes the upstream phrase
            // instead.
            if (string.IsNullOrEmpty(reason)) reason = status == 200 ? "OK" : (status == 404 ? "Not Found" : (status == 400 ? "Bad Request" : "Bad Gateway"));
            string headers = "HTTP/1.1 " + status + " " + reason + "\r\n" +
                "Content-Type: " + contentType + "\r\n" +
                "Content-Length: " + body.Length + "\r\n" +
                "Cache-Control: no-store\r\n" +
                "Connection: close\r\n\r\n";
            byte[] headerBytes = Encoding.ASCII.GetBytes(headers);
            stream.Write(headerBytes, 0, headerBytes.Length);
            stream.Write(body, 0, body.Length);
        }

        private string HealthJson()
        {
            // Reports the enabled-with-key count, so the dashboard can show whether any provider
            // is usable.
            ApiProxyConfig config = ApiProxyConfig.Load();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(new Dictionary<string, object>
            {
                { "app", "Token用量助手" },
                { "feature", "OpenAI-compatible local proxy" },
                { "version", "1.31" },
                { "baseUrl", LocalBaseUrl },
                { "configuredProviders", config.EnabledProviderCount },
                { "configPath", ApiProxyConfig.ConfigPath },
                { "usageLogPath", ApiProxyUsageReader.UsageLogPath }
            });
        }

        private static string JsonError(string code, string message)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Errors use the nested {"error": {code, message, type}} shape that OpenAI-style
            // clients already parse.
            return serializer.Serialize(new Dictionary<string, object>
            {
                { "error", new Dictionary<string, object> { { "code", code }, { "message", message }, { "type", "token_usage_proxy_error" } } }
            });
        }

        public void Dispose()
        {
            // Clearing the flag before stopping the listener lets ListenLoop treat the resulting
            // accept exception as shutdown instead of a transient error.
            _running = false;
            if (_listener != null) _listener.Stop();
        }

        private sealed class LocalRequest
        {
            public string Method;
            public string Path;
            public string ContentType;
            public string Accept;
            /// <summary>
            /// Zero when the header is absent or not an integer; it then selects the empty-body
            /// path in ReadRequest.
            /// </summary>
            public int ContentLength;
            public byte[] Body;
            /// <summary>
            /// Empty string when the body has no readable "model"; ResolveProvider also treats null
            /// as empty.
            /// </summary>
            public string Model;
            /// <summary>
            /// Case-insensitive keys let ResolveProvider find the provider-override header whatever
            /// casing the client used.
            /// </summary>
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class ProviderConfig
        {
            public string Id;
            public string DisplayName;
            public string BaseUrl;
            public string ApiKey;
            public string DefaultModel;
            public bool Enabled;
            /// <summary>
            /// Matched against the requested model case-insensitively in list order; blank entries
            /// are dropped when loading.
            /// </summary>
            public readonly List<string> ModelPrefixes = new List<string>();
        }

        /// <summary>
        /// api-proxy-providers.json 只保存在用户电脑里，软件不附带任何 API Key。
        /// </summary>
        private sealed class ApiProxyConfig
        {
            public string DefaultProvider;
            /// <summary>
            /// Keeps file order, which decides which provider wins in each step of ResolveProvider.
            /// </summary>
            public readonly List<ProviderConfig> Providers = new List<ProviderConfig>();

            public static string ConfigPath
            {
                get { return Path.Combine(ApiProxyUsageReader.DataFolder, "api-proxy-providers.json"); }
            }

            public int EnabledProviderCount
            {
                get
                {
                    int count = 0;
                    foreach (ProviderConfig p in Providers)
                    {
                        // Counts a provider only if it is enabled and has a non-blank key, the
                        // same pair Forward needs before it can send upstream.
                        if (p.Enabled && !string.IsNullOrWhiteSpace(p.ApiKey)) count++;
                    }
                    return count;
                }
            }

            public static void EnsureSampleConfig()
            {
                Directory.CreateDirectory(ApiProxyUsageReader.DataFolder);
                // An existing file is never overwritten, so user edits and keys survive restarts.
                if (File.Exists(ConfigPath)) return;
                string sample =
"{" + "\n" +
"  \"defaultProvider\": \"deepseek\"," + "\n" +
"  \"providers\": [" + "\n" +
"    {" + "\n" +
"      \"id\": \"deepseek\"," + "\n" +
"      \"displayName\": \"DeepSeek\"," + "\n" +
"      \"enabled\": false," + "\n" +
"      \"baseUrl\": \"https://api.deepseek.com/v1\"," + "\n" +
"      \"apiKey\": \"\"," + "\n" +
"      \"defaultModel\": \"deepseek-v4-pro\"," + "\n" +
"      \"modelPrefixes\": [\"deepseek\"]" + "\n" +
"    }," + "\n" +
"    {" + "\n" +
"      \"id\": \"qwen\"," + "\n" +
"      \"displayName\": \"通义千问\"," + "\n" +
"      \"enabled\": false," + "\n" +
"      \"baseUrl\": \"https://dashscope.aliyuncs.com/compatible-mode/v1\"," + "\n" +
"      \"apiKey\": \"\"," + "\n" +
"      \"defaultModel\": \"qwen-plus\"," + "\n" +
"      \"modelPrefixes\": [\"qwen\", \"qwq\"]" + "\n" +
"    }," + "\n" +
"    {" + "\n" +
"      \"id\": \"doubao\"," + "\n" +
"      \"displayName\": \"豆包\"," + "\n" +
"      \"enabled\": false," + "\n" +
"      \"baseUrl\": \"https://ark.cn-beijing.volces.com/api/v3\"," + "\n" +
"      \"apiKey\": \"\"," + "\n" +
"      \"defaultModel\": \"请填写火山方舟 Endpoint ID\"," + "\n" +
"      \"modelPrefixes\": [\"doubao\", \"ep-\"]" + "\n" +
"    }" + "\n" +
"  ]" + "\n" +
"}";
                // Every sample provider is disabled with an empty key, so ResolveProvider returns
                // null until the user edits the file.
                File.WriteAllText(ConfigPath, sample, new UTF8Encoding(false));
            }

            public static ApiProxyConfig Load()
            {
                // Recreates the sample if the file was deleted, so the read below normally finds a
                // file.
                EnsureSampleConfig();
                var result = new ApiProxyConfig();
                try
                {
                    var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
                    string json = File.ReadAllText(ConfigPath, Encoding.UTF8);
                    var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
                    if (root == null) return result;
                    result.DefaultProvider = ReadString(root, "defaultProvider");
                    object providersObj;
                    object[] providerItems = root.TryGetValue("providers", out providersObj) ? providersObj as object[] : null;
                    if (providerItems == null) return result;
                    foreach (object item in providerItems)
                    {
                        var p = item as Dictionary<string, object>;
                        if (p == null) continue;
                        ProviderConfig provider = new ProviderConfig
                        {
                            Id = ReadString(p, "id"),
                            DisplayName = ReadString(p, "displayName"),
                            BaseUrl = ReadString(p, "baseUrl"),
                            ApiKey = ReadString(p, "apiKey"),
                            DefaultModel = ReadString(p, "defaultModel"),
                            Enabled = ReadBool(p, "enabled")
                        };
                        // A provider without a display name shows its id in errors, logs and name
                        // matching.
                        if (string.IsNullOrWhiteSpace(provider.DisplayName)) provider.DisplayName = provider.Id;
                        object prefixesObj;
                        object[] prefixes = p.TryGetValue("modelPrefixes", out prefixesObj) ? prefixesObj as object[] : null;
                        if (prefixes != null)
                        {
                            foreach (object prefix in prefixes)
                            {
                                string s = Convert.ToString(prefix, CultureInfo.InvariantCulture);
                                if (!string.IsNullOrWhiteSpace(s)) provider.ModelPrefixes.Add(s);
                            }
                        }
                        // Entries without an id or base URL are dropped, since Forward cannot
                        // build a target URL and the log needs an id.
                        if (!string.IsNullOrWhiteSpace(provider.Id) && !string.IsNullOrWhiteSpace(provider.BaseUrl)) result.Providers.Add(provider);
                    }
                }
                catch
                {
                    // 配置损坏时返回已读取的部分，仪表盘继续可用。
                }
                return result;
            }

            /// <summary>
            /// Picks a provider in four steps: an explicit override header, then a model-name
            /// prefix, then the configured default id, then the first enabled entry; returns null
            /// only when none is enabled.
            /// </summary>
            public ProviderConfig ResolveProvider(LocalRequest request)
            {
                string forced;
                request.Headers.TryGetValue("X-Token-Provider", out forced);
                if (!string.IsNullOrWhiteSpace(forced))
                {
                    foreach (ProviderConfig provider in Providers)
                    {
                        // The override matches the id with ordinal comparison or the display name
                        // with current-culture comparison; disabled providers are never chosen,
                        // even when named.
                        if (provider.Enabled && (string.Equals(provider.Id, forced, StringComparison.OrdinalIgnoreCase) || string.Equals(provider.DisplayName, forced, StringComparison.CurrentCultureIgnoreCase))) return provider;
                    }
                }
                string model = request.Model ?? "";
                foreach (ProviderConfig provider in Providers)
                {
                    if (!provider.Enabled) continue;
                    foreach (string prefix in provider.ModelPrefixes)
                    {
                        // Example: with the sample prefixes enabled, a model "qwen-max" matches
                        // "qwen"; the first matching provider in file order wins.
                        if (model.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return provider;
                    }
                }
                foreach (ProviderConfig provider in Providers)
                {
                    if (provider.Enabled && string.Equals(provider.Id, DefaultProvider, StringComparison.OrdinalIgnoreCase)) return provider;
                }
                foreach (ProviderConfig provider in Providers)
                {
                    if (provider.Enabled) return provider;
                }
                return null;
            }

            private static bool ReadBool(Dictionary<string, object> map, string key)
            {
                object value;
                if (map == null || !map.TryGetValue(key, out value) || value == null) return false;
                // Missing, null or unconvertible values count as false, so a malformed "enabled"
                // field keeps a provider disabled.
                try { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); } catch { return false; }
            }
        }

        private static Dictionary<string, object> ReadMap(Dictionary<string, object> map, string key)
        {
            if (map == null) return null;
            object v;
            if (!map.TryGetValue(key, out v)) return null;
            // Returns null when the value is missing or not a JSON object, letting callers chain
            // lookups without checks.
            return v as Dictionary<string, object>;
        }

        private static string ReadString(Dictionary<string, object> map, string key)
        {
            // Returns an empty string instead of null, so callers can test with IsNullOrWhiteSpace
            // only.
            if (map == null) return "";
            object v;
            if (!map.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static long FirstLong(Dictionary<string, object> map, params string[] keys)
        {
            if (map == null) return 0;
            foreach (string key in keys)
            {
                object v;
                // Keys are tried in order, and a value that fails to convert moves on to the next
                // key; if none work the result is 0.
                if (!map.TryGetValue(key, out v) || v == null) continue;
                try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { }
            }
            return 0;
        }
    }
}
