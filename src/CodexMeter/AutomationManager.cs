/*
 * Keeps automation settings in automation.json under the local application data folder and runs
 * two daily jobs, a morning preheat and a nightly report, both pushed to a Feishu webhook, plus
 * WeChat alerts sent through a Server酱 endpoint. The window calls Tick over and over with a fresh
 * UsageSnapshot. Tick keeps the Windows scheduled tasks in step with the settings, runs any job
 * whose time has passed today, then checks the alert rules. The scheduled tasks start the exe with
 * a flag that TryRunCommandLine handles in a separate process. Both paths go through ClaimToday,
 * which rereads the file so that only one of them sends each day, and every outcome becomes a line
 * of status text through Report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CodexMeter
{
    // Morning preheat and nightly report to Feishu, WeChat alerts through Server酱 Turbo,
    // and the Windows scheduled tasks that run this exe with --preheat / --nightly-report.
    internal sealed class AutomationManager
    {
        private const string PreheatTask = "CodexMeter Preheat";
        private const string NightlyTask = "CodexMeter Nightly Report";
        /// <summary>
        /// Last send time per alert kind ("primary", "secondary", "spike"). It lives only in
        /// memory, so a new process starts with no throttle.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastAlerts = new Dictionary<string, DateTime>();
        /// <summary>
        /// Maps a task name to the time last applied to it, or to an empty string once the task was
        /// deleted. Tick can call EnsureScheduledTasks on every pass, while schtasks runs only when
        /// the wanted time changes or force is set.
        /// </summary>
        private readonly Dictionary<string, string> _scheduled = new Dictionary<string, string>();
        /// <summary>
        /// Latest Report line with its time stamp; null until this instance reports anything.
        /// </summary>
        private string _status;

        /// <summary>
        /// Load replaces this object outright, so references held to the old instance do not see
        /// the loaded values.
        /// </summary>
        public AutomationSettings Settings = new AutomationSettings();

        public bool FeishuConfigured
        {
            get { return !string.IsNullOrWhiteSpace(Settings.FeishuWebhookUrl); }
        }

        public bool FeishuSigned
        {
            get { return !string.IsNullOrWhiteSpace(Settings.FeishuSecret); }
        }

        public string StatusText
        {
            // Invalid times are checked first because such an item gets no task and Tick never
            // fires it. After that comes the last reported outcome, and only before any report the
            // list of what is waiting.
            get
            {
                TimeSpan at;
                if (Settings.PreheatEnabled && !TryTime(Settings.PreheatTime, out at))
                    return "预热时间“" + Settings.PreheatTime + "”不是 HH:mm 格式，未安排预热";
                if (Settings.NightlyReportEnabled && !TryTime(Settings.NightlyReportTime, out at))
                    return "晚报时间“" + Settings.NightlyReportTime + "”不是 HH:mm 格式，未安排晚报";
                if (_status != null) return _status;
                var waiting = new List<string>();
                if (Settings.PreheatEnabled) waiting.Add(Settings.PreheatTime + " 预热");
                if (Settings.NightlyReportEnabled) waiting.Add(Settings.NightlyReportTime + " 晚报");
                return waiting.Count == 0 ? "预热和晚报均未启用" : "等待 " + string.Join("、", waiting);
            }
        }

        private static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexMeter"); }
        }

        private static string Today
        {
            // Stored last-run dates use this same invariant yyyy-MM-dd form, so plain string
            // equality decides whether a job already ran today.
            get { return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        }

        public void Load()
        {
            // A missing or unreadable file makes ReadFile return null, and defaults are used
            // instead.
            Settings = ReadFile() ?? new AutomationSettings();
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "automation.json"),
                new JavaScriptSerializer().Serialize(Settings), Encoding.UTF8);
        }

        public void Tick(UsageSnapshot data)
        {
            // Runs before the jobs so that times changed in the window reach the scheduled tasks.
            // Without force it does nothing while the times are unchanged.
            EnsureScheduledTasks(false);
            // Passed only checks that the clock is at or past the time, so a missed job catches up
            // on the first tick after it. With preheat at 09:00 and the window opened at 10:30, it
            // runs at once unless today's date is already stored.
            if (Settings.PreheatEnabled && Passed(Settings.PreheatTime) && Settings.LastPreheatDate != Today)
                RunPreheat(data);
            if (Settings.NightlyReportEnabled && Passed(Settings.NightlyReportTime) && Settings.LastNightlyReportDate != Today)
                RunNightlyReport(data);
            CheckWeChatAlerts(data);
        }

        public string SendTest(UsageSnapshot data)
        {
            // A null snapshot becomes an empty one so the summary still builds. Report records the
            // outcome and hands the same text back to the caller.
            return Report(PushFeishu("Token用量助手 · 飞书测试\n" + Summary(data ?? new UsageSnapshot())) ?? "飞书测试消息已发送");
        }

        public string SendWeChatTest(UsageSnapshot data)
        {
            data = data ?? new UsageSnapshot();
            return Report(PushWeChat("Token用量助手 · 微信测试",
                "今日 Token：" + Number(data.Today.Total) + "\n\n" + Quotas(data, "\n\n")) ?? "微信测试消息已发送");
        }

        public void EnsureScheduledTasks(bool force)
        {
            string preheat = Schedule(PreheatTask, "预热", "--preheat", Settings.PreheatEnabled, Settings.PreheatTime, force);
            string nightly = Schedule(NightlyTask, "晚报", "--nightly-report", Settings.NightlyReportEnabled, Settings.NightlyReportTime, force);
            // Only steps that did something are reported, joined in order; when both return null
            // the status is left as it was.
            if (preheat != null || nightly != null)
                Report("计划任务：" + string.Join("；", new[] { preheat, nightly }.Where(item => item != null)));
        }

        public void OpenConfigFolder()
        {
            Directory.CreateDirectory(Folder);
            Process.Start(new ProcessStartInfo(Folder) { UseShellExecute = true });
        }

        public static bool TryRunCommandLine(string[] args)
        {
            // If both flags are present, the preheat wins and the nightly report is not run.
            bool preheat = Array.IndexOf(args, "--preheat") >= 0;
            if (!preheat && Array.IndexOf(args, "--nightly-report") < 0) return false;
            AutomationManager manager = new AutomationManager();
            manager.Load();
            // Reads usage fresh, because this runs in its own process without the window's data.
            UsageSnapshot data = new CodexReader().ReadAll();
            if (preheat) manager.RunPreheat(data);
            else manager.RunNightlyReport(data);
            // ClaimToday has already saved the claimed date; this writes the same settings again.
            manager.Save();
            return true;
        }

        private void RunPreheat(UsageSnapshot data)
        {
            // The claim comes before anything is opened or pushed, so a run that loses the claim
            // has no side effects.
            if (!ClaimToday(true)) return;
            string opened = "";
            if (Settings.OpenCodexOnPreheat)
            {
                try
                {
                    // Opened through the shell. A failure only changes the status text, and the
                    // Feishu push still goes out.
                    Process.Start(new ProcessStartInfo(Settings.CodexUrl) { UseShellExecute = true });
                    opened = "已打开 Codex；";
                }
                catch (Exception exception)
                {
                    opened = "打开 Codex 失败：" + exception.Message + "；";
                }
            }
            string text = "Token用量助手 · 上班前预热\n" + Quotas(data, "\n") +
                          "\n预热只打开 Codex 并检查额度，不发送 Codex 请求，也不消耗 Token。";
            // PushFeishu returns null on success, so the fallback text appears only then.
            Report("预热：" + opened + (PushFeishu(text) ?? "飞书提醒已发送"));
        }

        private void RunNightlyReport(UsageSnapshot data)
        {
            if (!ClaimToday(false)) return;
            string text = "Token用量助手 · 晚间日报 " + Today + "\n" + Summary(data);
            Report("晚报：" + (PushFeishu(text) ?? "已推送到飞书"));
        }

        // The window's Tick and a scheduled run may both try: the dates saved in automation.json
        // decide, so each push goes out at most once a day.
        private bool ClaimToday(bool preheat)
        {
            // Rereads the file because the other process may have claimed the day after this
            // instance loaded its settings. Dates from disk are copied in only when they equal
            // today.
            AutomationSettings saved = ReadFile();
            if (saved != null && saved.LastPreheatDate == Today) Settings.LastPreheatDate = Today;
            if (saved != null && saved.LastNightlyReportDate == Today) Settings.LastNightlyReportDate = Today;
            if ((preheat ? Settings.LastPreheatDate : Settings.LastNightlyReportDate) == Today) return false;
            if (preheat) Settings.LastPreheatDate = Today;
            else Settings.LastNightlyReportDate = Today;
            // Saved before the push, so the claim holds even when the push then fails, and that
            // job is not retried the same day.
            Save();
            return true;
        }

        private void CheckWeChatAlerts(UsageSnapshot data)
        {
            if (!Settings.WeChatAlertEnabled || string.IsNullOrWhiteSpace(Settings.WeChatSendKey)) return;
            // Clamped to 1–99, so a setting of 0 acts as 1 and a setting of 150 acts as 99.
            int threshold = Math.Max(1, Math.Min(99, Settings.WeChatRemainingThreshold));
            QuotaAlert("primary", "5 小时额度", data.PrimaryLimit, threshold);
            QuotaAlert("secondary", "每周额度", data.SecondaryLimit, threshold);
            long today = data.Today.Total;
            // Yesterday's total comes from the merged daily series and is 0 when no day matches.
            long yesterday = data.Daily.Where(day => day.Day.Date == DateTime.Today.AddDays(-1)).Sum(day => day.Usage.Total);
            // Both conditions must hold. Yesterday at 150,000 and today at 300,000 fires the
            // alert; today at 190,000 against an empty yesterday does not, because of the 200,000
            // floor.
            if (today >= 200000 && today >= 2 * yesterday)
                Alert("spike", "今日 Token 消耗异常",
                    "今日 Token：" + Number(today) + "\n\n昨天：" + Number(yesterday) + "\n\n已达到昨天的 2 倍。");
        }

        private void QuotaAlert(string kind, string name, RateWindow window, int threshold)
        {
            // Fires when the remaining share (100 minus used) is at or below the threshold. Used
            // 82.5 with a threshold of 20 leaves 17.5 and alerts; windows without an official
            // percent never alert.
            if (window == null || !window.HasOfficialPercent || 100 - window.UsedPercent > threshold) return;
            Alert(kind, name + "剩余 " + Remaining(window) + "%",
                Quota(name, window) + "\n\n报警阈值：剩余 " + threshold + "% 及以下。");
        }

        // The same kind of alert goes out at most once in 60 minutes.
        private void Alert(string kind, string title, string text)
        {
            DateTime last;
            if (_lastAlerts.TryGetValue(kind, out last) && DateTime.Now - last < TimeSpan.FromMinutes(60)) return;
            // The time is recorded before sending, so a failed push also blocks that kind for the
            // next hour.
            _lastAlerts[kind] = DateTime.Now;
            Report("微信报警（" + title + "）：" + (PushWeChat(title, text) ?? "已发送"));
        }

        private string Report(string text)
        {
            // Every outcome line passes through here, so StatusText shows the latest one.
            _status = DateTime.Now.ToString("MM-dd HH:mm") + " " + text;
            return text;
        }

        // Returns null when the push went out, otherwise the reason in Chinese.
        private string PushFeishu(string text)
        {
            if (!FeishuConfigured) return "未配置飞书 Webhook";
            var body = new Dictionary<string, object>
            {
                { "msg_type", "text" },
                { "content", new Dictionary<string, object> { { "text", text } } }
            };
            // Signed hooks add the current Unix time in seconds and a Base64 HMAC-SHA256. Its key
            // is the timestamp, a newline and the trimmed secret, and it is computed over an empty
            // message.
            if (FeishuSigned)
            {
                string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
                body["timestamp"] = timestamp;
                using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(timestamp + "\n" + Settings.FeishuSecret.Trim())))
                    body["sign"] = Convert.ToBase64String(hmac.ComputeHash(new byte[0]));
            }
            return Post(Settings.FeishuWebhookUrl.Trim(), "application/json; charset=utf-8",
                new JavaScriptSerializer().Serialize(body));
        }

        private string PushWeChat(string title, string text)
        {
            if (string.IsNullOrWhiteSpace(Settings.WeChatSendKey)) return "未配置微信 SendKey";
            // The trimmed key goes after the configured base and is followed by ".send". Title and
            // body are percent-encoded into a form post.
            return Post(Settings.WeChatApiBase + Settings.WeChatSendKey.Trim() + ".send",
                "application/x-www-form-urlencoded; charset=utf-8",
                "title=" + Uri.EscapeDataString(title) + "&desp=" + Uri.EscapeDataString(text));
        }

        // Feishu and Server酱 both answer JSON whose code is 0 on success.
        private static string Post(string url, string contentType, string payload)
        {
            try
            {
                // Adds TLS 1.2 to the process-wide protocol set without removing the protocols
                // already allowed.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                byte[] body = Encoding.UTF8.GetBytes(payload);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = contentType;
                request.ContentLength = body.Length;
                // Both timeouts are 15 seconds, which bounds how long a stalled push holds the
                // caller in each phase.
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    var answer = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    // Read as a string, so a numeric 0 and the string "0" both count as success. A
                    // missing code falls through to the failure text.
                    string code = ReadString(answer, "code");
                    if (code == "0") return null;
                    string reason = ReadString(answer, "msg") ?? ReadString(answer, "message");
                    // Uses msg first, then message; with neither, the code value is shown instead.
                    return "发送失败：" + (string.IsNullOrEmpty(reason) ? "code " + code : reason);
                }
            }
            catch (Exception exception)
            {
                // HTTP error statuses arrive as a WebException. Its response is closed to release
                // the connection, and the exception message becomes the reason.
                WebException web = exception as WebException;
                if (web != null && web.Response != null) web.Response.Close();
                return "发送失败：" + exception.Message;
            }
        }

        private static string ReadString(Dictionary<string, object> map, string key)
        {
            object value;
            // Converted with the invariant culture, so a numeric code reads the same on any
            // locale.
            return map != null && map.TryGetValue(key, out value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture)
                : null;
        }

        private static AutomationSettings ReadFile()
        {
            try
            {
                // Any failure, including a missing folder or malformed JSON, yields null, which
                // callers treat as no saved settings.
                return new JavaScriptSerializer().Deserialize<AutomationSettings>(
                    File.ReadAllText(Path.Combine(Folder, "automation.json"), Encoding.UTF8));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Summary(UsageSnapshot data)
        {
            TokenUsage today = data.Today;
            // The top three of today's projects by total, each shown as its display name and
            // formatted count.
            string projects = string.Join("、", data.TodayProjects.OrderByDescending(project => project.Usage.Total).Take(3)
                .Select(project => ProjectNameFormatter.Display(project.Name) + " " + Number(project.Usage.Total)));
            return "今日 Token：" + Number(today.Total) + "（输入 " + Number(today.Input) + "，缓存 " +
                   Number(today.CachedInput) + "，输出 " + Number(today.Output) + "）\n" +
                   "今日项目：" + (projects.Length == 0 ? "暂无" : projects) + "\n" + Quotas(data, "\n");
        }

        private static string Quotas(UsageSnapshot data, string separator)
        {
            return Quota("5 小时额度", data.PrimaryLimit) + separator + Quota("每周额度", data.SecondaryLimit);
        }

        private static string Quota(string name, RateWindow window)
        {
            if (window == null || !window.HasOfficialPercent) return name + "：暂无官方额度数据";
            // The reset time is appended only when the window reported one.
            return name + "剩余 " + Remaining(window) + "%" +
                   (window.ResetsAt.HasValue ? "，" + window.ResetsAt.Value.ToString("MM-dd HH:mm") + " 恢复" : "");
        }

        private static string Remaining(RateWindow window)
        {
            // Clamped at 0 and shown as a whole number: used 12.3 shows "88", and used 104 shows
            // "0".
            return Math.Max(0, 100 - window.UsedPercent).ToString("0", CultureInfo.InvariantCulture);
        }

        private static string Number(long value)
        {
            // Invariant grouping: 1234567 becomes "1,234,567".
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        private static bool TryTime(string text, out TimeSpan time)
        {
            DateTime parsed;
            // Needs exact two-digit hours and minutes: "09:00" parses, while "9:00" and "24:00" do
            // not. On failure the time is midnight, so callers must check the result.
            bool valid = DateTime.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed);
            time = parsed.TimeOfDay;
            return valid;
        }

        private static bool Passed(string text)
        {
            TimeSpan at;
            // An invalid time never counts as passed, so Tick skips that job.
            return TryTime(text, out at) && DateTime.Now.TimeOfDay >= at;
        }

        // Creates the item's daily task, or removes it when the item is off or its time is not HH:mm.
        // Returns what was done, or null when the task already stands at that time and force is false.
        private string Schedule(string task, string label, string argument, bool enabled, string time, bool force)
        {
            TimeSpan at;
            bool valid = TryTime(time, out at);
            // An empty string means the task should not exist, and it is also the value cached
            // after a deletion.
            string wanted = enabled && valid ? time : "";
            string scheduledTime;
            if (!force && _scheduled.TryGetValue(task, out scheduledTime) && scheduledTime == wanted) return null;
            // Cached before schtasks runs, so a failed create is not retried until the time
            // changes or force is passed.
            _scheduled[task] = wanted;
            try
            {
                if (wanted.Length == 0)
                {
                    // The deletion result is ignored, so removing a task that does not exist still
                    // reports the item as not scheduled.
                    RunSchtasks("/Delete /F /TN \"" + task + "\"");
                    return label + "未安排";
                }
                string file = Path.Combine(Path.GetTempPath(), "codexmeter-" + argument.TrimStart('-') + ".xml");
                // Written as UTF-16 to match the encoding named in the XML declaration. Each job
                // gets its own temp file name, derived from its flag.
                File.WriteAllText(file, TaskXml(at, argument), Encoding.Unicode);
                string error = RunSchtasks("/Create /F /TN \"" + task + "\" /XML \"" + file + "\"");
                // Removed after schtasks returns, whether the call succeeded or not.
                File.Delete(file);
                return error == null ? label + " " + time : label + "创建失败：" + error;
            }
            catch (Exception exception)
            {
                return label + "创建失败：" + exception.Message;
            }
        }

        private static string RunSchtasks(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("schtasks.exe", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Standard error is read to its end before waiting, so the child cannot stall on a
                // full pipe while this thread waits for it to exit.
                string error = process.StandardError.ReadToEnd().Trim();
                process.WaitForExit();
                // Null on exit code 0; otherwise the trimmed error text, or the exit code when
                // nothing was written.
                return process.ExitCode == 0 ? null : (error.Length == 0 ? "退出代码 " + process.ExitCode : error);
            }
        }

        // Daily at the time, for the user who is logged on; may run on battery and wakes the computer where it can.
        private static string TaskXml(TimeSpan at, string argument)
        {
            // The start boundary is today at the chosen time, and the one-day interval repeats the
            // trigger from there.
            string start = DateTime.Today.Add(at).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            // The exe path is XML-escaped. The argument goes in as it is and is always one of the
            // two fixed flags.
            string exe = SecurityElement.Escape(typeof(AutomationManager).Assembly.Location);
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
                   "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
                   "  <Triggers><CalendarTrigger><StartBoundary>" + start + "</StartBoundary>" +
                   "<ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger></Triggers>\r\n" +
                   "  <Principals><Principal id=\"Author\"><LogonType>InteractiveToken</LogonType>" +
                   "<RunLevel>LeastPrivilege</RunLevel></Principal></Principals>\r\n" +
                   "  <Settings><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>" +
                   "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><WakeToRun>true</WakeToRun></Settings>\r\n" +
                   "  <Actions Context=\"Author\"><Exec><Command>" + exe + "</Command>" +
                   "<Arguments>" + argument + "</Arguments></Exec></Actions>\r\n" +
                   "</Task>\r\n";
        }
    }
}
