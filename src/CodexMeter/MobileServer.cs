/*
 * Runs a small HTTP server on the given TCP port that serves static files from a "mobile" folder
 * beside the executable and a JSON usage snapshot at /api/snapshot, gated by a six-digit pairing
 * code kept under local application data. A UDP listener on a fixed port answers a discovery probe
 * with the HTTP port, so clients on the local network can find the server. Callers push the latest
 * UsageSnapshot and optional cloud settings through Update and the setters; these are stored under
 * _gate and read by request threads. Start launches background accept and discovery threads, and
 * each connection is handled on the thread pool; Dispose clears _running and closes both sockets
 * to unblock the loops. SerializeCloudSnapshot is a static variant that builds a summary payload
 * without raw names or cloud credentials and with at most 200 sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CodexMeter {
  internal sealed class MobileServer : IDisposable {
    /// <summary>
    /// Fixed UDP port for discovery probes, separate from the HTTP port passed to the constructor.
    /// </summary>
    private const int DiscoveryPort = 47846;
    private readonly int _port;
    /// <summary>
    /// Guards _snapshot and the three cloud fields, which callers write and pool threads read.
    /// </summary>
    private readonly object _gate = new object();
    private TcpListener _listener;
    private UdpClient _discovery;
    private Thread _thread;
    private Thread _discoveryThread;
    /// <summary>
    /// Volatile so both loops see Dispose's false without locking; together with closing the
    /// sockets it is the only stop signal.
    /// </summary>
    private volatile bool _running;
    private UsageSnapshot _snapshot;
    private string _cloudUrl;
    private string _cloudToken;
    /// <summary>
    /// Maps (deviceId, deviceName) to a per-device cloud token that replaces the shared _cloudToken
    /// for that request.
    /// </summary>
    private Func<string, string, string> _cloudDeviceTokenProvider;

    public MobileServer(int port) {
      _port = port;
      // The pairing code is fixed for this instance's lifetime.
      PairingCode = LoadOrCreatePairingCode();
    }

    public string PairingCode { get; private set; }
    public bool IsRunning { get { return _running; } }
    public string ErrorMessage { get; private set; }

    public string LocalAddress {
      get {
        try {
          IPAddress value = NetworkInterface.GetAllNetworkInterfaces()
          .Where(item => item.OperationalStatus == OperationalStatus.Up
            && item.GetIPProperties().GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork))
          .SelectMany(item => item.GetIPProperties().UnicastAddresses)
          .Where(item => item.Address.AddressFamily == AddressFamily.InterNetwork)
          .Select(item => item.Address)
          .FirstOrDefault();
          return value == null ? "未找到局域网地址" : "http://" + value + ":" + _port + "/";
        } catch { return "未找到局域网地址"; }
      }
    }

    public void Start() {
      // Repeated calls while running are ignored.
      if (_running) return;
      try {
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Start();
        // Set before the thread starts because ListenLoop exits at once while _running is false.
        _running = true;
        _thread = new Thread(ListenLoop);
        _thread.IsBackground = true;
        _thread.Name = "CodexMeterMobileServer";
        _thread.Start();
        // Discovery failures are swallowed inside StartDiscovery, so the HTTP server keeps running
        // without it.
        StartDiscovery();
      } catch (Exception exception) {
        // A listener failure is kept in ErrorMessage and leaves the server not running.
        ErrorMessage = exception.Message;
        _running = false;
      }
    }

    private void StartDiscovery() {
      try {
        // Binding the fixed port can fail, for example when it is in use; discovery is then left
        // off with _discovery null.
        _discovery = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryPort));
        _discovery.EnableBroadcast = true;
        _discoveryThread = new Thread(DiscoveryLoop);
        _discoveryThread.IsBackground = true;
        _discoveryThread.Name = "CodexMeterDiscovery";
        _discoveryThread.Start();
      } catch {
        if (_discovery != null) _discovery.Close();
        _discovery = null;
      }
    }

    private void DiscoveryLoop() {
      // Closing _discovery in Dispose makes Receive throw, which ends the loop through one of the
      // catch blocks or the loop condition.
      while (_running && _discovery != null) {
        try {
          IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
          byte[] request = _discovery.Receive(ref remote);
          // Only the exact ASCII probe text gets an answer; every other datagram is ignored.
          if (Encoding.ASCII.GetString(request) != "CODEX_METER_DISCOVER_V1") continue;
          // The reply carries the HTTP port, formatted invariantly, and goes back to the sender's
          // endpoint.
          byte[] response = Encoding.UTF8.GetBytes("{\"service\":\"CodexMeter\",\"port\":" + _port.ToString(CultureInfo.InvariantCulture) + "}");
          _discovery.Send(response, response.Length, remote);
        } catch (SocketException) {
          // Pausing avoids a busy spin on repeated socket errors.
          if (_running) Thread.Sleep(100);
        } catch (ObjectDisposedException) {
          break;
        }
      }
    }

    /// <summary>
    /// Only the reference is swapped; handlers read whichever snapshot was last set.
    /// </summary>
    public void Update(UsageSnapshot snapshot) { lock (_gate) _snapshot = snapshot; }
    public void SetCloudConfig(string url, string token) { lock (_gate) { _cloudUrl = url; _cloudToken = token; } }
    public void SetCloudDeviceTokenProvider(Func<string, string, string> provider) { lock (_gate) _cloudDeviceTokenProvider = provider; }

    private void ListenLoop() {
      while (_running) {
        try {
          // Blocks until a client connects; Dispose's Stop makes this throw and ends the loop.
          TcpClient client = _listener.AcceptTcpClient();
          // Pool threads keep a slow client from blocking further accepts.
          ThreadPool.QueueUserWorkItem(_ => Handle(client));
        } catch (SocketException) {
          if (_running) Thread.Sleep(100);
        } catch (ObjectDisposedException) {
          break;
        }
      }
    }

    /// <summary>
    /// Reads the request line, skips headers up to the blank line, ignores any body, and answers
    /// only GET. Every reply closes the connection, and any exception is swallowed while the using
    /// blocks dispose the client.
    /// </summary>
    private void Handle(TcpClient client) {
      using (client)
      using (NetworkStream stream = client.GetStream()) {
        try {
      client.ReceiveTimeout = 5000;
      client.SendTimeout = 5000;
          string requestLine;
          // leaveOpen is true so disposing the reader does not close the stream that Reply still
          // writes to.
          using (StreamReader reader = new StreamReader(stream, Encoding.ASCII, false, 4096, true)) {
            requestLine = reader.ReadLine();
            string line;
            // Stops at the blank line or at end of stream, where ReadLine returns null.
            do { line = reader.ReadLine(); } while (!string.IsNullOrEmpty(line));
          }
          if (string.IsNullOrWhiteSpace(requestLine)) return;
          string[] parts = requestLine.Split(' ');
          if (parts.Length < 2 || parts[0] != "GET") { Reply(stream, 405, "text/plain; charset=utf-8", "Method not allowed"); return; }
          // The target is a path plus query, such as "/api/snapshot?code=123456"; the dummy host
          // lets Uri parse it, and a malformed target throws into the silent catch.
          Uri uri = new Uri("http://local" + parts[1]);
          string path = uri.AbsolutePath;
          if (path == "/api/snapshot") {
            string code = ReadQuery(uri.Query, "code");
            // An absent code reads as null and fails this ordinal comparison, giving 401.
            if (!string.Equals(code, PairingCode, StringComparison.Ordinal)) { Reply(stream, 401, "application/json; charset=utf-8", "{\"error\":\"invalid pairing code\"}"); return; }
            UsageSnapshot current;
            lock (_gate) current = _snapshot;
            // Answers 503 until the first Update supplies a snapshot.
            if (current == null) { Reply(stream, 503, "application/json; charset=utf-8", "{\"error\":\"data is loading\"}"); return; }
            // The device query values let Serialize ask the provider for a per-device token.
            Reply(stream, 200, "application/json; charset=utf-8", Serialize(current, ReadQuery(uri.Query, "deviceId"), ReadQuery(uri.Query, "deviceName")));
            return;
          }
          // Any other path is treated as a static file request.
          ServeFile(stream, path);
        } catch { }
      }
    }

    private void ServeFile(Stream stream, string path) {
      // "/" maps to index.html, and URL slashes become platform separators.
      string relative = path == "/" ? "index.html" : path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
      // Any ".." in the path is refused before it is resolved.
      if (relative.IndexOf("..", StringComparison.Ordinal) >= 0) { Reply(stream, 404, "text/plain", "Not found"); return; }
      // The trailing separator makes the prefix check below reject sibling folders whose names
      // merely start with "mobile".
      string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mobile")) + Path.DirectorySeparatorChar;
      string file = Path.GetFullPath(Path.Combine(root, relative));
      if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(file)) { Reply(stream, 404, "text/plain; charset=utf-8", "Not found"); return; }
      string extension = Path.GetExtension(file).ToLowerInvariant();
      // Chooses the content type by extension; .json is sent as a web manifest and unknown
      // extensions as octet-stream.
      string type = extension == ".html" ? "text/html; charset=utf-8" : extension == ".json" ? "application/manifest+json; charset=utf-8" : extension == ".js" ? "application/javascript; charset=utf-8" : extension == ".png" ? "image/png" : "application/octet-stream";
      byte[] body = File.ReadAllBytes(file);
      Reply(stream, 200, type, body);
    }

    private string Serialize(UsageSnapshot snapshot, string deviceId, string deviceName) {
      string cloudUrl;
      string cloudToken;
      Func<string, string, string> provider;
      // Cloud settings are copied under the lock so the provider call below runs outside it.
      lock (_gate) {
        cloudUrl = _cloudUrl;
        cloudToken = _cloudToken;
        provider = _cloudDeviceTokenProvider;
      }
      if (provider != null && !string.IsNullOrEmpty(deviceId)) {
        // A provider exception clears the token, which drops both cloud keys from the payload.
        try { cloudToken = provider(deviceId, deviceName); } catch { cloudToken = null; }
      }
      return SerializeSnapshot(snapshot, cloudUrl, cloudToken);
    }

    /// <summary>
    /// Builds the full live payload, including raw project names; all timestamps are UTC in
    /// round-trip "o" format.
    /// </summary>
    internal static string SerializeSnapshot(UsageSnapshot snapshot, string cloudUrl, string cloudToken) {
      JavaScriptSerializer serializer = new JavaScriptSerializer();
      // Raising the cap keeps large session lists from exceeding the serializer's default length
      // limit.
      serializer.MaxJsonLength = int.MaxValue;
      Dictionary<string, object> payload = new Dictionary<string, object> {
        { "schemaVersion", snapshot.SchemaVersion ?? "2" },
        { "appName", "Token用量助手" },
        { "dataScope", "mobile-live" },
        { "generatedAt", snapshot.GeneratedAt.ToUniversalTime().ToString("o") },
        { "limitObservedAt", snapshot.LimitObservedAt.HasValue ? snapshot.LimitObservedAt.Value.ToUniversalTime().ToString("o") : null },
        { "today", UsageMap(snapshot.Today) },
        { "total", UsageMap(snapshot.Total) },
        { "usageRanges", RangeMap(snapshot) },
        { "agents", snapshot.Agents.Select(item => AgentMap(item)).ToArray() },
        { "primaryLimit", LimitMap(snapshot.PrimaryLimit) },
        { "secondaryLimit", LimitMap(snapshot.SecondaryLimit) },
        { "todayProjects", snapshot.TodayProjects.Select(item => new Dictionary<string, object> { { "name", ProjectNameFormatter.Display(item.Name) }, { "rawName", item.Name }, { "total", item.Usage.Total } }).ToArray() },
        { "projects", snapshot.Projects.Select(item => new Dictionary<string, object> { { "name", ProjectNameFormatter.Display(item.Name) }, { "rawName", item.Name }, { "total", item.Usage.Total } }).ToArray() },
        { "sessions", snapshot.Sessions.Select(item => new Dictionary<string, object> { { "agent", string.IsNullOrWhiteSpace(item.AgentName) ? "Codex" : item.AgentName }, { "model", string.IsNullOrWhiteSpace(item.ModelName) ? "" : item.ModelName }, { "project", ProjectNameFormatter.Display(item.ProjectName) }, { "rawProject", item.ProjectName }, { "shortId", ShortId(item.Id) }, { "updatedAt", item.UpdatedAt.ToUniversalTime().ToString("o") }, { "calls", item.Events.Count }, { "total", item.Total.Total } }).ToArray() }
      };
      // Cloud keys are added only when both values are non-blank; trailing slashes are trimmed
      // from the URL.
      if (!string.IsNullOrWhiteSpace(cloudUrl) && !string.IsNullOrWhiteSpace(cloudToken)) {
        payload["cloudUrl"] = cloudUrl.TrimEnd('/');
        payload["cloudToken"] = cloudToken;
      }
      return serializer.Serialize(payload);
    }

    /// <summary>
    /// Unlike SerializeSnapshot, this omits raw names and cloud credentials and keeps only the
    /// first 200 sessions in their existing order.
    /// </summary>
    internal static string SerializeCloudSnapshot(UsageSnapshot snapshot) {
      JavaScriptSerializer serializer = new JavaScriptSerializer();
      serializer.MaxJsonLength = int.MaxValue;
      Dictionary<string, object> payload = new Dictionary<string, object> {
        { "schemaVersion", snapshot.SchemaVersion ?? "2" },
        { "appName", "Token用量助手" },
        { "product", "AgentUsageAssistant" },
        { "dataScope", "summary-only" },
        { "generatedAt", snapshot.GeneratedAt.ToUniversalTime().ToString("o") },
        { "limitObservedAt", snapshot.LimitObservedAt.HasValue ? snapshot.LimitObservedAt.Value.ToUniversalTime().ToString("o") : null },
        { "today", UsageMap(snapshot.Today) },
        { "total", UsageMap(snapshot.Total) },
        { "usageRanges", RangeMap(snapshot) },
        { "agents", snapshot.Agents.Select(item => AgentMap(item)).ToArray() },
        { "primaryLimit", LimitMap(snapshot.PrimaryLimit) },
        { "secondaryLimit", LimitMap(snapshot.SecondaryLimit) },
        { "todayProjects", snapshot.TodayProjects.Select(item => new Dictionary<string, object> { { "name", ProjectNameFormatter.Display(item.Name) }, { "total", item.Usage.Total } }).ToArray() },
        { "projects", snapshot.Projects.Select(item => new Dictionary<string, object> { { "name", ProjectNameFormatter.Display(item.Name) }, { "total", item.Usage.Total } }).ToArray() },
        { "sessions", snapshot.Sessions.Take(200).Select(item => new Dictionary<string, object> { { "agent", string.IsNullOrWhiteSpace(item.AgentName) ? "Codex" : item.AgentName }, { "model", string.IsNullOrWhiteSpace(item.ModelName) ? "" : item.ModelName }, { "project", ProjectNameFormatter.Display(item.ProjectName) }, { "shortId", ShortId(item.Id) }, { "updatedAt", item.UpdatedAt.ToUniversalTime().ToString("o") }, { "calls", item.Events.Count }, { "total", item.Total.Total } }).ToArray() }
      };
      return serializer.Serialize(payload);
    }

    /// <summary>
    /// Ranges use the local date: if today is the 10th, near7 covers the 4th through the 10th and
    /// month covers the 1st through the 10th. A null snapshot yields zero usage.
    /// </summary>
    private static Dictionary<string, object> RangeMap(UsageSnapshot snapshot) {
      DateTime today = DateTime.Today;
      DateTime monthStart = new DateTime(today.Year, today.Month, 1);
      return new Dictionary<string, object> {
        { "today", UsageMap(snapshot == null ? new TokenUsage() : snapshot.Today) },
        { "near7", UsageMap(SumDaily(snapshot, today.AddDays(-6), today)) },
        { "month", UsageMap(SumDaily(snapshot, monthStart, today)) },
        { "total", UsageMap(snapshot == null ? new TokenUsage() : snapshot.Total) }
      };
    }

    /// <summary>
    /// Both bounds are inclusive and only the date part is compared; a null Daily list yields an
    /// empty total.
    /// </summary>
    private static TokenUsage SumDaily(UsageSnapshot snapshot, DateTime start, DateTime end) {
      TokenUsage result = new TokenUsage();
      if (snapshot == null || snapshot.Daily == null) return result;
      foreach (DailyUsage day in snapshot.Daily) {
        DateTime date = day.Day.Date;
        if (date >= start.Date && date <= end.Date) result.Add(day.Usage);
      }
      return result;
    }

    private static Dictionary<string, object> AgentMap(AgentUsage agent) {
      // A null agent becomes a Codex placeholder, and a blank agent key also falls back to
      // "Codex".
      if (agent == null) agent = new AgentUsage { Agent = "Codex", DisplayName = "Codex" };
      string key = string.IsNullOrWhiteSpace(agent.Agent) ? "Codex" : agent.Agent;
      return new Dictionary<string, object> {
        { "agent", key },
        { "name", string.IsNullOrWhiteSpace(agent.DisplayName) ? key : agent.DisplayName },
        { "today", UsageMap(agent.Today) },
        { "total", UsageMap(agent.Total) },
        { "sessionCount", agent.SessionCount },
        { "lastUpdatedAt", agent.LastUpdatedAt.HasValue ? agent.LastUpdatedAt.Value.ToUniversalTime().ToString("o") : null }
      };
    }

    private static Dictionary<string, object> UsageMap(TokenUsage usage) {
      return new Dictionary<string, object> {
        { "input", usage.Input },
        { "cachedInput", usage.CachedInput },
        { "output", usage.Output },
        { "reasoning", usage.Reasoning },
        { "total", usage.Total }
      };
    }

    /// <summary>
    /// A null limit serialises as JSON null.
    /// </summary>
    private static object LimitMap(RateWindow limit) {
      if (limit == null) return null;
      return new Dictionary<string, object> {
        { "usedPercent", limit.UsedPercent },
        { "windowMinutes", limit.WindowMinutes },
        { "windowTokenUsage", limit.WindowTokenUsage },
        { "estimatedRemainingTokens", limit.EstimatedRemainingTokens.HasValue ? limit.EstimatedRemainingTokens.Value : (object)null },
        { "resetsAt", limit.ResetsAt.HasValue ? limit.ResetsAt.Value.ToUniversalTime().ToString("o") : null },
        { "resetText", limit.ResetsAt.HasValue ? CodexResetText(limit.ResetsAt.Value) : "" }
      };
    }

    /// <summary>
    /// A non-positive span gives the "about to recover" text; 1 day 5 hours 30 minutes gives "1天
    /// 5小时", and 2 hours 15 minutes gives "2小时 15分钟".
    /// </summary>
    private static string Countdown(TimeSpan value) {
      if (value.TotalSeconds <= 0) return "即将恢复";
      if (value.TotalDays >= 1) return (int)value.TotalDays + "天 " + value.Hours + "小时";
      return (int)value.TotalHours + "小时 " + value.Minutes + "分钟";
    }

    private static string CodexResetText(DateTime value) {
      // Compares the value's date with the local today as given, without converting time zones.
      return value.Date == DateTime.Today ? value.ToString("HH:mm") : value.ToString("M月d日");
    }

    /// <summary>
    /// Keeps the last six characters, so "abcdef123456" becomes "123456"; shorter values pass
    /// through unchanged, and null or empty gives "未知".
    /// </summary>
    private static string ShortId(string value) {
      if (string.IsNullOrEmpty(value)) return "未知";
      return value.Length <= 6 ? value : value.Substring(value.Length - 6);
    }

    /// <summary>
    /// The first matching key wins, and pairs without '=' are skipped; '+' becomes a space before
    /// unescaping, and a missing key returns null.
    /// </summary>
    private static string ReadQuery(string query, string key) {
      string[] pairs = query.TrimStart('?').Split('&');
      foreach (string item in pairs) {
        string[] parts = item.Split(new[] { '=' }, 2);
        if (parts.Length == 2 && Uri.UnescapeDataString(parts[0]) == key) return Uri.UnescapeDataString(parts[1].Replace('+', ' '));
      }
      return null;
    }
    private static void Reply(Stream stream, int status, string contentType, string body) { Reply(stream, status, contentType, Encoding.UTF8.GetBytes(body)); }

    private static void Reply(Stream stream, int status, string contentType, byte[] body) {
      // Statuses without their own phrase here get "Service Unavailable".
      string reason = status == 200 ? "OK" : status == 404 ? "Not Found" : status == 405 ? "Method Not Allowed" : status == 401 ? "Unauthorized" : "Service Unavailable";
      // Content-Length is the byte count of the body, and Connection: close matches the
      // one-request-per-connection handling.
      string header = "HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " + body.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
      byte[] headerBytes = Encoding.ASCII.GetBytes(header);
      stream.Write(headerBytes, 0, headerBytes.Length);
      stream.Write(body, 0, body.Length);
    }

    /// <summary>
    /// Reuses the stored code only when it is exactly six digits; otherwise it generates and saves
    /// a new one. If any file step fails, the fresh code is not saved, so a new code appears on
    /// each start.
    /// </summary>
    private static string LoadOrCreatePairingCode() {
      string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexMeter");
      string file = Path.Combine(folder, "pairing-code.txt");
      try {
        if (File.Exists(file)) {
          string current = File.ReadAllText(file).Trim();
          if (current.Length == 6 && current.All(char.IsDigit)) return current;
        }
        string code = CreatePairingCode();
        Directory.CreateDirectory(folder);
        File.WriteAllText(file, code, Encoding.ASCII);
        return code;
      } catch { return CreatePairingCode(); }
    }

    private static string CreatePairingCode() {
      byte[] bytes = new byte[4];
      using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
      uint value = BitConverter.ToUInt32(bytes, 0);
      // value % 900000 is 0 to 899999, so the result is always six digits from 100000 to 999999;
      // for example 1234567 gives 334567 and then 434567.
      return (100000 + value % 900000).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// _running is cleared first so the loops treat the exceptions caused by Stop and Close as a
    /// shutdown rather than retrying.
    /// </summary>
    public void Dispose() { _running = false; if (_listener != null) _listener.Stop(); if (_discovery != null) _discovery.Close(); }
  }
}
