/*
 * Reads current usage limits from one of two sources and hosts the single-instance desktop entry
 * point. The first source starts the codex.cmd app server over standard input and output. It sends
 * JSON-RPC style lines, waits for the reply whose id matches, and turns the chosen limit's windows
 * into RateWindow objects. The second source scans the UI Automation tree of an open window titled
 * ChatGPT or Codex for remaining-percent and reset labels, and pairs them by vertical position.
 * Each TryRead reports its outcome through a bool and a status string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace CodexMeter
{
    /// <summary>
    /// Keeps one long-lived app server process across calls and restarts it after any failure. All
    /// use of that process is serialized by _gate.
    /// </summary>
    internal sealed class CodexAppServerClient : IDisposable
    {
        private readonly object _gate = new object();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private Process _process;
        /// <summary>
        /// Starts at 10 and is pre-incremented, so request ids begin at 11 and never equal the id 1
        /// used by initialize. A late initialize reply is therefore skipped by the id filter.
        /// </summary>
        private int _nextId = 10;

        /// <summary>
        /// Returns true only when at least one window was parsed. On any exception the process is
        /// stopped, so the next call starts a fresh server.
        /// </summary>
        public bool TryRead(out RateWindow primary, out RateWindow secondary, out string status)
        {
            primary = null;
            secondary = null;
            status = "Codex 官方额度服务尚未连接";
            lock (_gate)
            {
                try
                {
                    EnsureStarted();
                    int id = ++_nextId;
                    Send(new Dictionary<string, object>
                    {
                        { "method", "account/rateLimits/read" },
                        { "id", id }
                    });

                    // The whole read, including skipped unrelated lines, shares one 12-second
                    // budget. Each line wait gets at least 100 ms even when the budget is nearly
                    // spent.
                    DateTime deadline = DateTime.Now.AddSeconds(12);
                    while (DateTime.Now < deadline)
                    {
                        var task = _process.StandardOutput.ReadLineAsync();
                        int wait = Math.Max(100, (int)(deadline - DateTime.Now).TotalMilliseconds);
                        // A read that does not finish in time leaves the loop, and the
                        // TimeoutException below is raised.
                        if (!task.Wait(wait)) break;
                        string line = task.Result;
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        var message = _json.DeserializeObject(line) as Dictionary<string, object>;
                        // Notifications and replies to other requests carry no matching id and are
                        // ignored while waiting.
                        if (message == null || !message.ContainsKey("id")) continue;
                        if (Convert.ToInt32(message["id"]) != id) continue;
                        if (message.ContainsKey("error")) throw new InvalidOperationException("Codex 返回额度查询错误");
                        var result = AsMap(Read(message, "result"));
                        var limits = SelectCodexLimits(result);
                        if (limits == null) throw new InvalidOperationException("未找到 Codex 主套餐额度");
                        string limitId = ReadString(limits, "limitId");
                        string limitName = ReadString(limits, "limitName");
                        var p = ReadWindow(AsMap(Read(limits, "primary")), limitId, limitName);
                        var s = ReadWindow(AsMap(Read(limits, "secondary")), limitId, limitName);
                        // The windows are routed by duration rather than by their primary or
                        // secondary key. A server-side secondary of 300 minutes therefore lands in
                        // primary.
                        AssignWindow(p, ref primary, ref secondary);
                        AssignWindow(s, ref primary, ref secondary);
                        if (primary == null && secondary == null) throw new InvalidOperationException("未返回可用额度窗口");
                        // The status reflects which slots were filled: both, only the short
                        // window, or only the weekly window.
                        status = primary != null && secondary != null ? "已通过 Codex 官方服务自动同步" : primary != null ? "已通过 Codex 官方服务同步 5 小时额度" : "已通过 Codex 官方服务同步每周额度";
                        return true;
                    }
                    throw new TimeoutException("读取额度超时");
                }
                catch (Exception ex)
                {
                    Stop();
                    status = "Codex 官方同步暂不可用：" + ShortError(ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Does nothing while the current process is alive. Otherwise it discards the old process,
        /// launches a new one, and sends the initialize request followed by the initialized
        /// notification. No reply is awaited here; TryRead's id filter discards the initialize
        /// reply later.
        /// </summary>
        private void EnsureStarted()
        {
            if (_process != null && !_process.HasExited) return;
            Stop();
            string command = FindCodexCommand();
            if (string.IsNullOrWhiteSpace(command)) throw new FileNotFoundException("未找到 codex.cmd");
            var psi = new ProcessStartInfo
            {
                FileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe",
                Arguments = "/d /s /c \"\"" + command + "\" app-server --listen stdio://\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            _process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            if (!_process.Start()) throw new InvalidOperationException("Codex App Server 启动失败");
            // Asynchronously draining standard error with an empty handler keeps the redirected
            // error pipe from filling up and stalling the server.
            _process.ErrorDataReceived += delegate { };
            _process.BeginErrorReadLine();
            Send(new Dictionary<string, object>
            {
                { "method", "initialize" },
                { "id", 1 },
                { "params", new Dictionary<string, object>
                    {
                        { "clientInfo", new Dictionary<string, object>
                            {
                                { "name", "token_usage_assistant" },
                                { "title", "Token Usage Assistant" },
                                { "version", "1.49.0" }
                            }
                        }
                    }
                }
            });
            // This is sent without an id, so it is a notification and gets no reply.
            Send(new Dictionary<string, object> { { "method", "initialized" }, { "params", new Dictionary<string, object>() } });
        }

        /// <summary>
        /// Each message is one serialized JSON object on its own line. Flushing pushes it to the
        /// server immediately.
        /// </summary>
        private void Send(Dictionary<string, object> message)
        {
            _process.StandardInput.WriteLine(_json.Serialize(message));
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// Prefers the "codex" entry of rateLimitsByLimitId. Otherwise it falls back to rateLimits,
        /// but only when that object's limitId equals "codex" ignoring case. In every other case it
        /// returns null, which TryRead treats as an error.
        /// </summary>
        private static Dictionary<string, object> SelectCodexLimits(Dictionary<string, object> result)
        {
            if (result == null) return null;
            var byId = AsMap(Read(result, "rateLimitsByLimitId"));
            if (byId != null && byId.ContainsKey("codex")) return AsMap(byId["codex"]);
            var limits = AsMap(Read(result, "rateLimits"));
            if (!string.Equals(ReadString(limits, "limitId"), "codex", StringComparison.OrdinalIgnoreCase)) return null;
            return limits;
        }

        /// <summary>
        /// Returns null when the map is missing or has no usedPercent. resetsAt is taken as Unix
        /// seconds; a missing or zero value leaves ResetsAt null and the display text empty.
        /// </summary>
        private static RateWindow ReadWindow(Dictionary<string, object> map, string limitId, string limitName)
        {
            if (map == null || !map.ContainsKey("usedPercent")) return null;
            long reset = ReadLong(map, "resetsAt");
            DateTime? resetLocal = null;
            if (reset > 0) resetLocal = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(reset).ToLocalTime();
            return new RateWindow
            {
                UsedPercent = ReadDouble(map, "usedPercent"),
                HasOfficialPercent = true,
                WindowMinutes = (int)ReadLong(map, "windowDurationMins"),
                ResetsAt = resetLocal,
                ObservedAt = DateTime.Now,
                LimitId = limitId,
                LimitName = limitName,
                DataSource = "codex-app-server",
                SourceLabel = "Codex 官方服务",
                ResetDisplayText = resetLocal.HasValue ? (resetLocal.Value.Date == DateTime.Today ? resetLocal.Value.ToString("HH:mm") : resetLocal.Value.ToString("M月d日")) : ""
            };
        }

        /// <summary>
        /// Sorts windows by duration in minutes. For example, 300 goes to primary and 10080 goes to
        /// secondary. A value of 0 or 720 fills whichever slot is still empty, primary first. A
        /// later in-range window overwrites an earlier one in the same slot.
        /// </summary>
        private static void AssignWindow(RateWindow window, ref RateWindow primary, ref RateWindow secondary)
        {
            if (window == null) return;
            if (window.WindowMinutes > 0 && window.WindowMinutes <= 360) primary = window;
            else if (window.WindowMinutes >= 1440) secondary = window;
            else if (primary == null) primary = window;
            else if (secondary == null) secondary = window;
        }

        /// <summary>
        /// Returns the first PATH directory, in order, that contains codex.cmd. Malformed entries
        /// that make Path.Combine or File.Exists throw are skipped.
        /// </summary>
        private static string FindCodexCommand()
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string part in path.Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                try
                {
                    string candidate = Path.Combine(part.Trim(), "codex.cmd");
                    if (File.Exists(candidate)) return candidate;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Null-tolerant lookup: a null map or an absent key both yield null.
        /// </summary>
        private static object Read(Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value : null;
        }
        private static Dictionary<string, object> AsMap(object value) { return value as Dictionary<string, object>; }
        private static string ReadString(Dictionary<string, object> map, string key) { return Convert.ToString(Read(map, key)) ?? ""; }
        /// <summary>
        /// The value is converted through its string form, so any integral JSON number parses. Text
        /// such as "12.5", a missing key or null gives 0.
        /// </summary>
        private static long ReadLong(Dictionary<string, object> map, string key)
        {
            object value = Read(map, key);
            long parsed;
            return value != null && long.TryParse(Convert.ToString(value), out parsed) ? parsed : 0;
        }
        private static double ReadDouble(Dictionary<string, object> map, string key)
        {
            object value = Read(map, key);
            double parsed;
            return value != null && double.TryParse(Convert.ToString(value), out parsed) ? parsed : 0;
        }
        /// <summary>
        /// Keeps status messages short by cutting exception text to 100 characters, and supplies a
        /// fixed message when the text is blank.
        /// </summary>
        private static string ShortError(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "未知错误";
            return value.Length > 100 ? value.Substring(0, 100) : value;
        }

        /// <summary>
        /// Every step swallows exceptions, so Stop can run on a dead, half-started or already
        /// disposed process. It always ends with _process null.
        /// </summary>
        private void Stop()
        {
            try { if (_process != null && !_process.HasExited) _process.Kill(); } catch { }
            try { if (_process != null) _process.Dispose(); } catch { }
            _process = null;
        }

        public void Dispose()
        {
            // Taking the gate keeps the process from being killed in the middle of a TryRead.
            lock (_gate) Stop();
        }
    }

    /// <summary>
    /// Works without any server: it reads the numbers a visible usage popup shows on screen, so it
    /// only succeeds while that popup is open.
    /// </summary>
    internal sealed class ChatGptUsageWindowReader
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        private const int SwRestore = 9;

        /// <summary>
        /// One remaining-percent label found on screen. Top is its bounding box's top edge, used
        /// for ordering and for pairing with reset labels.
        /// </summary>
        private sealed class UiValue
        {
            public int RemainingPercent;
            public double Top;
            public string ResetText;
        }

        /// <summary>
        /// Walks every descendant once, collecting remaining-percent labels and reset-time labels
        /// with their vertical positions. It then takes the two topmost distinct percentages: the
        /// higher one on screen becomes primary and the next becomes secondary.
        /// </summary>
        public bool TryRead(out RateWindow primary, out RateWindow secondary, out string status)
        {
            primary = null;
            secondary = null;
            status = "未检测到 ChatGPT Work 使用量窗口";
            try
            {
                var window = FindChatGptWindow();
                if (window == null) return false;
                var elements = window.FindAll(System.Windows.Automation.TreeScope.Subtree,
                    System.Windows.Automation.Condition.TrueCondition);
                var values = new List<UiValue>();
                var resets = new List<KeyValuePair<double, string>>();
                foreach (System.Windows.Automation.AutomationElement element in elements)
                {
                    string name;
                    // Elements can vanish or refuse property access during the walk, so such
                    // elements are skipped instead of aborting the scan.
                    try { name = element.Current.Name ?? ""; }
                    catch { continue; }
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    System.Windows.Rect rect;
                    try { rect = element.Current.BoundingRectangle; }
                    catch { continue; }
                    var match = System.Text.RegularExpressions.Regex.Match(name, @"剩余\s*(\d{1,3})\s*%");
                    if (match.Success)
                    {
                        int remaining;
                        // Only 0 to 100 is accepted. A three-digit capture such as 150 is dropped.
                        if (int.TryParse(match.Groups[1].Value, out remaining) && remaining >= 0 && remaining <= 100)
                        {
                            values.Add(new UiValue { RemainingPercent = remaining, Top = rect.Top });
                        }
                    }
                    if (name.IndexOf("重置", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var reset = System.Text.RegularExpressions.Regex.Match(name, @"将于\s*(.+?)\s*重置");
                        if (reset.Success)
                            resets.Add(new KeyValuePair<double, string>(rect.Top, reset.Groups[1].Value.Trim()));
                    }
                }
                // Sorting by Top makes distinct[0] the label highest on screen.
                values.Sort(delegate(UiValue a, UiValue b) { return a.Top.CompareTo(b.Top); });
                var distinct = new List<UiValue>();
                foreach (UiValue item in values)
                {
                    bool exists = distinct.Exists(delegate(UiValue existing)
                    {
                        // Two labels count as the same reading when they are under 3 units apart
                        // vertically and show the same percent, for example duplicates exposed by
                        // nested elements.
                        return Math.Abs(existing.Top - item.Top) < 3 && existing.RemainingPercent == item.RemainingPercent;
                    });
                    if (!exists) distinct.Add(item);
                    if (distinct.Count >= 2) break;
                }
                if (distinct.Count < 2)
                {
                    status = "已找到 ChatGPT Work，但“使用量”弹窗尚未打开";
                    return false;
                }
                primary = ToWindow(distinct[0], resets);
                secondary = ToWindow(distinct[1], resets);
                status = "已与 ChatGPT Work 使用量窗口同步";
                return true;
            }
            catch (Exception ex)
            {
                status = "读取 ChatGPT Work 使用量失败：" + ShortError(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pairs the label with the reset text whose Top is nearest. For example, with a label at
        /// Top 200 and resets at 190 and 260, it picks the one at 190. With no resets the text
        /// stays empty. Remaining 35 gives UsedPercent 65.
        /// </summary>
        private static RateWindow ToWindow(UiValue item, List<KeyValuePair<double, string>> resets)
        {
            string resetText = "";
            double best = double.MaxValue;
            foreach (var reset in resets)
            {
                double distance = Math.Abs(reset.Key - item.Top);
                if (distance < best)
                {
                    best = distance;
                    resetText = reset.Value;
                }
            }
            return new RateWindow
            {
                UsedPercent = 100 - item.RemainingPercent,
                HasOfficialPercent = true,
                WindowMinutes = 0,
                ObservedAt = DateTime.Now,
                LimitId = "chatgpt-work-ui",
                LimitName = "ChatGPT Work 使用量",
                DataSource = "usage-window",
                SourceLabel = "Codex 使用量窗口",
                ResetDisplayText = resetText
            };
        }

        /// <summary>
        /// Restores and tries to bring the window forward. If that call fails or there is no native
        /// handle, it falls back to UI Automation focus and reports true unless SetFocus throws.
        /// </summary>
        public bool FocusChatGptWindow()
        {
            try
            {
                var window = FindChatGptWindow();
                if (window == null) return false;
                var handle = new IntPtr(window.Current.NativeWindowHandle);
                if (handle != IntPtr.Zero)
                {
                    ShowWindow(handle, SwRestore);
                    if (SetForegroundWindow(handle)) return true;
                }
                window.SetFocus();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks only top-level windows and returns the first whose title contains either word,
        /// ignoring case. Another application's window with such a title would match as well.
        /// </summary>
        private static System.Windows.Automation.AutomationElement FindChatGptWindow()
        {
            var root = System.Windows.Automation.AutomationElement.RootElement;
            var windows = root.FindAll(System.Windows.Automation.TreeScope.Children,
                System.Windows.Automation.Condition.TrueCondition);
            foreach (System.Windows.Automation.AutomationElement window in windows)
            {
                string name;
                try { name = window.Current.Name ?? ""; }
                catch { continue; }
                if (name.IndexOf("ChatGPT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Codex", StringComparison.OrdinalIgnoreCase) >= 0)
                    return window;
            }
            return null;
        }

        /// <summary>
        /// Same idea as the server client's helper, with a 90-character cap.
        /// </summary>
        private static string ShortError(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "未知错误";
            return value.Length > 90 ? value.Substring(0, 90) : value;
        }
    }

    internal static class Program
    {
        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Command-line handling runs first and, when it reports handling the arguments, the
            // program exits without showing any window.
            if (AutomationManager.TryRunCommandLine(args)) return;
            bool createdNew;
            // The Local\ prefix scopes the mutex to the current session. A second launch in that
            // session sees createdNew false and exits at once.
            using (var mutex = new System.Threading.Mutex(true, "Local\\CodexMeterSingleInstance", out createdNew))
            {
                if (!createdNew) return;
                var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
                app.Run(new MainWindow());
            }
        }
    }
}
