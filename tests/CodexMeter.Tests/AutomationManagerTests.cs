/*
 * Checks AutomationManager's pushes against Hook, an HttpListener on a free local port that keeps
 * each request's path and body, using snapshots built by Snapshot. Manager points SCHTASKS_DIR
 * into the test root and switches off preheat, the nightly report and opening Codex. Each test
 * then turns on only what it checks, so Tick acts on nothing else. Timed items are set to 00:00 so
 * they are due whenever the test runs, and a second Tick or a reload shows the once-a-day rule
 * held through the saved settings. Scheduled tasks are checked through the schtasks.exe in the
 * stubs folder, put first on PATH.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Xunit;

namespace CodexMeter.Tests
{
    public class AutomationManagerTests
    {
        /// <summary>
        /// Gives the local date as yyyy-MM-dd, the form expected in the report heading and in
        /// LastPreheatDate.
        /// </summary>
        private static string Today { get { return DateTime.Now.ToString("yyyy-MM-dd"); } }

        [Fact]
        public void NightlyReportGoesOutOnceADaySignedWithTodaysNumbers()
        {
            using (TestEnvironment env = new TestEnvironment())
            using (Hook hook = new Hook())
            {
                AutomationManager manager = Manager(env, hook.Url);
                manager.Settings.NightlyReportEnabled = true;
                manager.Settings.NightlyReportTime = "00:00";
                manager.Settings.FeishuSecret = "s3cret";
                // 30% used on the 5-hour window leaves the 70% asserted below. Today is then
                // replaced to give an input, cached and output breakdown.
                UsageSnapshot data = Snapshot(30, 50, 1234567, 0);
                data.Today = new TokenUsage { Input = 1000000, CachedInput = 600000, Output = 234567, Total = 1234567 };
                manager.Tick(data);
                // A second Tick on the same day must not push again, so Bodies holds exactly one
                // request.
                manager.Tick(data);

                Dictionary<string, object> body = Json(hook.Bodies.Single());
                Assert.Equal("text", body["msg_type"]);
                string text = Text(body);
                Assert.Contains("晚间日报 " + Today, text);
                Assert.Contains("今日 Token：1,234,567（输入 1,000,000，缓存 600,000，输出 234,567）", text);
                Assert.Contains("今日项目：Codex 用量监控 1,234,567", text);
                Assert.Contains("5 小时额度剩余 70%", text);
                string timestamp = (string)body["timestamp"];
                // The timestamp is in Unix seconds and must fall within the last minute.
                Assert.InRange(long.Parse(timestamp), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                // Recomputes Feishu's signature: HMAC-SHA256 keyed with the timestamp, a newline
                // and the secret, run over empty data, then Base64.
                using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(timestamp + "\ns3cret")))
                    Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(new byte[0])), body["sign"]);
                Assert.EndsWith("晚报：已推送到飞书", manager.StatusText);
            }
        }

        [Fact]
        public void PreheatRemindsWithQuotaAndResetTimesAndRecordsTheDay()
        {
            using (TestEnvironment env = new TestEnvironment())
            using (Hook hook = new Hook())
            {
                AutomationManager manager = Manager(env, hook.Url);
                manager.Settings.PreheatEnabled = true;
                manager.Settings.PreheatTime = "00:00";
                // 25% and 60% used give the 75% and 40% remaining expected in the text.
                UsageSnapshot data = Snapshot(25, 60, 0, 0);
                manager.Tick(data);

                Dictionary<string, object> body = Json(hook.Bodies.Single());
                // No FeishuSecret is set, so the body carries no sign field.
                Assert.False(body.ContainsKey("sign"));
                string text = Text(body);
                Assert.Contains("上班前预热", text);
                Assert.Contains("5 小时额度剩余 75%，" + data.PrimaryLimit.ResetsAt.Value.ToString("MM-dd HH:mm") + " 恢复", text);
                Assert.Contains("每周额度剩余 40%，" + data.SecondaryLimit.ResetsAt.Value.ToString("MM-dd HH:mm") + " 恢复", text);
                // A fresh manager reading the saved settings sees today's date, which shows the
                // preheat Tick saved it.
                AutomationManager reloaded = new AutomationManager();
                reloaded.Load();
                Assert.Equal(Today, reloaded.Settings.LastPreheatDate);

                // Unreadable JSON makes Load fall back to defaults, where PreheatTime is 08:30.
                File.WriteAllText(Path.Combine(env.DataFolder, "automation.json"), "{broken");
                reloaded.Load();
                Assert.Equal("08:30", reloaded.Settings.PreheatTime);
            }
        }

        [Fact]
        public void WeChatAlertsAtThresholdAndOnSpikeOncePerHourEachKind()
        {
            using (TestEnvironment env = new TestEnvironment())
            using (Hook hook = new Hook())
            {
                // There is no Feishu webhook; alerts go to Server酱 at WeChatApiBase, which points
                // at the Hook.
                AutomationManager manager = Manager(env, null);
                manager.Settings.WeChatAlertEnabled = true;
                manager.Settings.WeChatSendKey = "SCTkey";
                manager.Settings.WeChatRemainingThreshold = 20;
                manager.Settings.WeChatApiBase = hook.Url;
                // 79% used leaves 21%, above the threshold of 20. 399,999 is just under twice
                // 200,000. So nothing is sent.
                manager.Tick(Snapshot(79, 0, 399999, 200000));
                Assert.Empty(hook.Bodies);

                // 5-hour remaining at the threshold, weekly above it; today exactly twice yesterday.
                manager.Tick(Snapshot(80, 79, 400000, 200000));
                // Both alerts post to the send key followed by .send. 20% remaining counts as
                // reaching the threshold, and 400,000 = 2 × 200,000 counts as a spike, so both
                // limits are inclusive.
                Assert.Equal(new[] { "/SCTkey.send", "/SCTkey.send" }, hook.Paths);
                // Server酱 bodies are form-encoded pairs, decoded by Form.
                Dictionary<string, string> quota = Form(hook.Bodies[0]);
                Dictionary<string, string> spike = Form(hook.Bodies[1]);
                Assert.Equal("5 小时额度剩余 20%", quota["title"]);
                Assert.Equal("今日 Token 消耗异常", spike["title"]);
                Assert.Contains("400,000", spike["desp"]);
                // The project label shown in the Feishu report must not appear in either alert
                // text.
                Assert.DoesNotContain("Codex 用量监控", quota["desp"] + spike["desp"]);

                // Within 60 minutes the same kinds stay quiet; the weekly alert is a new kind.
                manager.Tick(Snapshot(90, 85, 900000, 200000));
                // 85% weekly used leaves 15%, under the threshold. So the weekly alert is the only
                // new one, and the count goes from two to three.
                Assert.Equal(3, hook.Bodies.Count);
                Assert.Equal("每周额度剩余 15%", Form(hook.Bodies[2])["title"]);
            }
        }

        [Fact]
        public void FeishuFailuresComeBackAsText()
        {
            using (TestEnvironment env = new TestEnvironment())
            using (Hook hook = new Hook())
            {
                AutomationManager manager = Manager(env, null);
                // With no webhook, SendTest returns a message instead of sending, even when given
                // a null snapshot.
                Assert.Equal("未配置飞书 Webhook", manager.SendTest(null));

                // A Feishu reply with a non-zero code is expected to come back as 发送失败： followed
                // by its msg, both as the return value and at the end of StatusText.
                hook.Reply = "{\"code\":19021,\"msg\":\"sign match fail\",\"data\":{}}";
                manager.Settings.FeishuWebhookUrl = hook.Url;
                Assert.Equal("发送失败：sign match fail", manager.SendTest(Snapshot(0, 0, 0, 0)));
                Assert.EndsWith("发送失败：sign match fail", manager.StatusText);

                // A free port with nothing listening makes the request itself fail, and that
                // failure also comes back as text.
                manager.Settings.FeishuWebhookUrl = "http://127.0.0.1:" + TestEnvironment.FreePort() + "/hook";
                Assert.StartsWith("发送失败：", manager.SendTest(Snapshot(0, 0, 0, 0)));
            }
        }

        [Fact]
        public void ScheduledTasksGoThroughSchtasksAndABadTimeSchedulesNothing()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                string path = Environment.GetEnvironmentVariable("PATH");
                // Putting the stubs folder first on PATH makes schtasks.exe resolve to the one
                // there. The finally block restores PATH for later tests.
                Environment.SetEnvironmentVariable("PATH", Stubs() + Path.PathSeparator + path);
                try
                {
                    AutomationManager manager = Manager(env, "http://127.0.0.1:" + TestEnvironment.FreePort() + "/hook");
                    // Manager set SCHTASKS_DIR, and the task XML files are read back from this
                    // folder.
                    string tasks = Environment.GetEnvironmentVariable("SCHTASKS_DIR");
                    manager.Settings.PreheatEnabled = true;
                    manager.Settings.PreheatTime = "07:45";
                    manager.Settings.NightlyReportEnabled = true;
                    manager.Settings.NightlyReportTime = "21:15";
                    // Passing true forces both tasks to be written, whatever was scheduled before.
                    manager.EnsureScheduledTasks(true);
                    Assert.EndsWith("计划任务：预热 07:45；晚报 21:15", manager.StatusText);
                    AssertTask(Path.Combine(tasks, "CodexMeter Preheat.xml"), "07:45", "--preheat");
                    AssertTask(Path.Combine(tasks, "CodexMeter Nightly Report.xml"), "21:15", "--nightly-report");

                    // Unchanged times are left alone unless forced.
                    File.Delete(Path.Combine(tasks, "CodexMeter Preheat.xml"));
                    // The times are unchanged since the forced call, so passing false leaves the
                    // deleted file missing.
                    manager.EnsureScheduledTasks(false);
                    Assert.False(File.Exists(Path.Combine(tasks, "CodexMeter Preheat.xml")));
                    manager.EnsureScheduledTasks(true);
                    Assert.True(File.Exists(Path.Combine(tasks, "CodexMeter Preheat.xml")));

                    // A time that is not HH:mm and a disabled item: both tasks go, nothing runs.
                    manager.Settings.PreheatTime = "7点45";
                    manager.Settings.NightlyReportEnabled = false;
                    // Tick is expected to remove both tasks, leaving the folder empty. With the
                    // time unreadable it must not run the preheat, so LastPreheatDate stays empty.
                    manager.Tick(Snapshot(0, 0, 0, 0));
                    Assert.Empty(Directory.GetFiles(tasks));
                    Assert.Equal("", manager.Settings.LastPreheatDate);
                    Assert.Equal("预热时间“7点45”不是 HH:mm 格式，未安排预热", manager.StatusText);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
        }

        // Needs CodexReader.ReadAll (an empty CODEX_HOME gives an empty snapshot).
        [Fact]
        public void CommandLineRunsTheSwitchedItemOnceADay()
        {
            using (TestEnvironment env = new TestEnvironment())
            using (Hook hook = new Hook())
            {
                AutomationManager window = Manager(env, hook.Url);
                window.Settings.NightlyReportEnabled = true;
                window.Settings.NightlyReportTime = "00:00";
                // Save writes these settings so the command-line run, which is given no manager,
                // can pick them up.
                window.Save();
                // Neither an empty argument list nor --minimized names an item, so both return
                // false and send nothing.
                Assert.False(AutomationManager.TryRunCommandLine(new string[0]));
                Assert.False(AutomationManager.TryRunCommandLine(new[] { "--minimized" }));
                Assert.Empty(hook.Bodies);

                Assert.True(AutomationManager.TryRunCommandLine(new[] { "--nightly-report" }));
                Assert.Contains("今日 Token：0（", Text(Json(hook.Bodies.Single())));
                // The window still holds no date in memory; the date saved by the scheduled run stops its push.
                window.Tick(Snapshot(0, 0, 0, 0));
                Assert.Single(hook.Bodies);
            }
        }

        /// <summary>
        /// SCHTASKS_DIR is set before the manager is built. The items are switched off in memory
        /// only, so tests call Save when another reader needs the settings.
        /// </summary>
        private static AutomationManager Manager(TestEnvironment env, string webhook)
        {
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", Path.Combine(env.Root, "tasks"));
            AutomationManager manager = new AutomationManager();
            manager.Settings.PreheatEnabled = false;
            manager.Settings.NightlyReportEnabled = false;
            manager.Settings.OpenCodexOnPreheat = false;
            manager.Settings.FeishuWebhookUrl = webhook;
            return manager;
        }

        /// <summary>
        /// Reset times sit two hours and three days ahead. Yesterday's total appears only in Daily,
        /// so that is what the spike alerts are compared against. One project named wo-x carries
        /// today's usage.
        /// </summary>
        private static UsageSnapshot Snapshot(double usedPrimary, double usedWeekly, long today, long yesterday)
        {
            UsageSnapshot data = new UsageSnapshot { GeneratedAt = DateTime.Now };
            data.PrimaryLimit = new RateWindow { UsedPercent = usedPrimary, HasOfficialPercent = true, ResetsAt = DateTime.Now.AddHours(2) };
            data.SecondaryLimit = new RateWindow { UsedPercent = usedWeekly, HasOfficialPercent = true, ResetsAt = DateTime.Now.AddDays(3) };
            data.Today = new TokenUsage { Total = today };
            data.Daily.Add(new DailyUsage { Day = DateTime.Today.AddDays(-1), Usage = new TokenUsage { Total = yesterday } });
            data.Daily.Add(new DailyUsage { Day = DateTime.Today, Usage = data.Today.Clone() });
            data.TodayProjects.Add(new ProjectUsage { Name = "wo-x", Usage = data.Today.Clone() });
            return data;
        }

        /// <summary>
        /// Elements are found by local name so the task XML namespace does not matter, and Single
        /// fails the test if one is missing or repeated. StartBoundary must be today's date joined
        /// to the time, so 07:45 gives T07:45:00.
        /// </summary>
        private static void AssertTask(string file, string time, string argument)
        {
            XDocument task = XDocument.Load(file);
            Func<string, string> value = name => task.Descendants().Single(element => element.Name.LocalName == name).Value;
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd") + "T" + time + ":00", value("StartBoundary"));
            Assert.Equal("1", value("DaysInterval"));
            Assert.Equal(argument, value("Arguments"));
            Assert.EndsWith("TokenUsageAssistant.exe", value("Command"));
            Assert.Equal("false", value("DisallowStartIfOnBatteries"));
            Assert.Equal("false", value("StopIfGoingOnBatteries"));
            Assert.Equal("true", value("WakeToRun"));
        }

        /// <summary>
        /// Walks up from the test output folder until one holds stubs/schtasks.exe. If none does,
        /// Parent reaches null and the loop throws.
        /// </summary>
        private static string Stubs()
        {
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "schtasks.exe"))) folder = folder.Parent;
            return Path.Combine(folder.FullName, "stubs");
        }

        private static Dictionary<string, object> Json(string text)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        }

        private static string Text(Dictionary<string, object> body)
        {
            return (string)((Dictionary<string, object>)body["content"])["text"];
        }

        /// <summary>
        /// Splits each pair on &amp; and =. UnescapeDataString leaves + unchanged, so the spaces in
        /// the asserted titles must arrive encoded as %20.
        /// </summary>
        private static Dictionary<string, string> Form(string body)
        {
            return body.Split('&').Select(pair => pair.Split('='))
                .ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]));
        }

        // Feishu's webhook or Server酱 on 127.0.0.1: keeps each request and answers Reply.
        private sealed class Hook : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            /// <summary>
            /// Each Hook takes its own free port, and tests point a webhook or API base at this
            /// URL.
            /// </summary>
            public readonly string Url = "http://127.0.0.1:" + TestEnvironment.FreePort() + "/";
            public readonly List<string> Paths = new List<string>();
            public readonly List<string> Bodies = new List<string>();
            /// <summary>
            /// The default answer is Feishu's success reply; a test sets Reply before a request to
            /// get a different answer.
            /// </summary>
            public string Reply = "{\"code\":0,\"msg\":\"success\",\"data\":{}}";

            public Hook()
            {
                _listener.Prefixes.Add(Url);
                _listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Records the body, then the path, then answers with Reply. After Dispose closes the
            /// listener, GetContext throws and the empty catch ends the thread.
            /// </summary>
            private void Serve()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = _listener.GetContext();
                        using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                            Bodies.Add(reader.ReadToEnd());
                        Paths.Add(context.Request.Url.AbsolutePath);
                        byte[] reply = Encoding.UTF8.GetBytes(Reply);
                        context.Response.OutputStream.Write(reply, 0, reply.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }
    }
}
