/*
 * Builds the quota section and several pages of the main window, and runs a short capture of
 * work-account usage that is saved to a small text file and restored from it.
 * BeginWorkUsageCapture sets a 20-second deadline and starts _workCaptureTimer. Each call to
 * CaptureWorkUsage asks _chatGptUsageReader for both windows, and stops the timer on success or
 * once the deadline has passed. A successful read goes through RememberWorkQuota into
 * _lastWorkPrimary, _lastWorkSecondary and the cache file, which LoadWorkQuotaCache later reads
 * back as snapshots with the "cache" source. The comparison page and ModelUsageForProject share
 * the _comparisonProject field, which the project picker sets before it re-renders.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CodexMeter
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the quota panel: a title, a sync button that starts a capture, a button that
        /// copies QuotaDiagnosticText to the clipboard, the current capture status, and one row for
        /// each of the two limit windows.
        /// </summary>
        private UIElement Limits()
        {
            var panel = new StackPanel();
            panel.Children.Add(SectionTitle("Codex 剩余用量"));
            panel.Children.Add(Hint("每 30 秒读取 Codex 官方当前返回的额度窗口；官方未返回的窗口会使用 Codex 最近响应或手动读取结果。每一行都会标明来源和更新时间。"));
            var action = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 2) };
            var syncNow = SmallActionButton("同步现在用量", true);
            // Starts the timed capture. The result shows up only after CaptureWorkUsage succeeds
            // or gives up and the window renders again.
            syncNow.Click += delegate { BeginWorkUsageCapture(); };
            action.Children.Add(syncNow);
            var copyDiagnostic = SmallActionButton("复制额度诊断", false);
            copyDiagnostic.Margin = new Thickness(10, 0, 0, 0);
            copyDiagnostic.Click += delegate { System.Windows.Clipboard.SetText(QuotaDiagnosticText()); System.Windows.MessageBox.Show("已复制额度来源、同步时间和新鲜度。", "Token用量助手"); };
            action.Children.Add(copyDiagnostic);
            panel.Children.Add(action);
            panel.Children.Add(Hint("点击后会切回 ChatGPT Work；请在 20 秒内打开“使用量”弹窗，读取成功后会自动保存。"));
            panel.Children.Add(Hint("同步状态：" + _chatGptUsageStatus));
            // The sync-time line is shown only when a limit has been observed, so a fresh start
            // without data has no empty timestamp.
            if (_data.LimitObservedAt.HasValue) panel.Children.Add(Hint("与 Codex 同步时间：" + _data.LimitObservedAt.Value.ToString("M/d HH:mm:ss")));
            // Both rows read the windows currently held in _data. LimitRow handles a null window
            // by showing the waiting text, a 0% bar and a stale source line.
            panel.Children.Add(LimitRow("5 小时", _data.PrimaryLimit));
            panel.Children.Add(LimitRow("1 周", _data.SecondaryLimit));
            return panel;
        }

        /// <summary>
        /// The path is computed on every access. It points into the per-user local application data
        /// folder, so each Windows user has a separate cache.
        /// </summary>
        private string WorkQuotaCachePath
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexMeter", "work-quota-cache.txt");
            }
        }

        /// <summary>
        /// The deadline is set before the timer starts. Without it, the first timer-driven
        /// CaptureWorkUsage call could compare against an old deadline and stop at once.
        /// </summary>
        private void BeginWorkUsageCapture()
        {
            _workCaptureUntil = DateTime.Now.AddSeconds(20);
            _workCaptureTimer.Start();
            // The status text depends only on whether focusing succeeded. The capture still runs
            // for the full 20 seconds either way, so the user can open the usage popup by hand.
            bool focused = _chatGptUsageReader.FocusChatGptWindow();
            _chatGptUsageStatus = focused
                ? "正在等待 ChatGPT Work 的“使用量”弹窗（20 秒）"
                : "未能切回 ChatGPT Work；请手动打开 Codex 的“使用量”弹窗（20 秒）";
            Render(true);
        }

        /// <summary>
        /// Each call is one read attempt. A failed read before the deadline returns without
        /// changing the status or rendering, so the timer simply tries again.
        /// </summary>
        private void CaptureWorkUsage()
        {
            RateWindow chatPrimary;
            RateWindow chatSecondary;
            string status;
            // TryRead reports success through its return value. The two windows are used only on
            // that branch, and status is not read here.
            if (_chatGptUsageReader.TryRead(out chatPrimary, out chatSecondary, out status))
            {
                RememberWorkQuota(chatPrimary, chatSecondary);
                _chatGptUsageStatus = "已同步并保存 ChatGPT Work 的当前使用量";
                _workCaptureTimer.Stop();
                // On success the timer is stopped before Refresh, so later ticks cannot overwrite
                // the success status with the timeout message.
                Refresh();
                return;
            }

            // This compares against the local clock. Once DateTime.Now reaches the deadline set 20
            // seconds earlier, the next failed read ends the capture.
            if (DateTime.Now < _workCaptureUntil) return;
            _workCaptureTimer.Stop();
            // After a timeout the previously remembered windows stay untouched, so the display
            // keeps the last successful sync or the loaded cache.
            _chatGptUsageStatus = "本次未读到“使用量”弹窗；继续显示上次成功同步的数据";
            Render(true);
        }

        /// <summary>
        /// Stores copies of both windows and stamps them with the current time rather than with
        /// their own ObservedAt values, then writes the cache. The cache therefore records when the
        /// sync happened.
        /// </summary>
        private void RememberWorkQuota(RateWindow primary, RateWindow secondary)
        {
            _lastWorkPrimary = CloneRateWindow(primary);
            _lastWorkSecondary = CloneRateWindow(secondary);
            _lastWorkObservedAt = DateTime.Now;
            SaveWorkQuotaCache();
        }

        /// <summary>
        /// Copies each listed property into a new RateWindow, so later changes to the reader's
        /// objects do not affect the remembered windows. A null source gives null.
        /// </summary>
        private static RateWindow CloneRateWindow(RateWindow source)
        {
            if (source == null) return null;
            return new RateWindow
            {
                UsedPercent = source.UsedPercent,
                HasOfficialPercent = source.HasOfficialPercent,
                WindowMinutes = source.WindowMinutes,
                ResetsAt = source.ResetsAt,
                ObservedAt = source.ObservedAt,
                LimitId = source.LimitId,
                LimitName = source.LimitName,
                ResetDisplayText = source.ResetDisplayText,
                DataSource = source.DataSource,
                SourceLabel = source.SourceLabel,
                WindowTokenUsage = source.WindowTokenUsage,
                EstimatedRemainingTokens = source.EstimatedRemainingTokens,
            };
        }

        /// <summary>
        /// Restores the last saved work quota. The file needs at least three lines: primary
        /// remaining percent, secondary remaining percent, and the observation time. Lines four and
        /// five are optional reset texts. Any missing file, short file, parse failure or I/O
        /// exception leaves the fields and status unchanged.
        /// </summary>
        private void LoadWorkQuotaCache()
        {
            try
            {
                if (!System.IO.File.Exists(WorkQuotaCachePath)) return;
                string[] lines = System.IO.File.ReadAllLines(WorkQuotaCachePath);
                if (lines.Length < 3) return;
                double primaryRemaining;
                double secondaryRemaining;
                DateTime observedAt;
                // Invariant culture matches SaveWorkQuotaCache, so a value like "37.5" parses the
                // same under any regional setting. RoundtripKind keeps the DateTimeKind that the
                // "o" format wrote.
                if (!double.TryParse(lines[0], NumberStyles.Float, CultureInfo.InvariantCulture, out primaryRemaining)
                    || !double.TryParse(lines[1], NumberStyles.Float, CultureInfo.InvariantCulture, out secondaryRemaining)
                    || !DateTime.TryParse(lines[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out observedAt)) return;
                // A missing or blank reset line falls back to a fixed label. LimitRow shows it in
                // place of a reset time, because ResetsAt is left unset on cached windows.
                string primaryResetText = lines.Length > 3 && !string.IsNullOrWhiteSpace(lines[3]) ? lines[3] : "上次同步";
                string secondaryResetText = lines.Length > 4 && !string.IsNullOrWhiteSpace(lines[4]) ? lines[4] : "上次同步";
                // The file stores remaining percent, so it is converted back to used percent. A
                // saved 37.5 becomes UsedPercent 62.5, and LimitRow later shows 38% remaining.
                _lastWorkPrimary = new RateWindow { UsedPercent = 100 - primaryRemaining, HasOfficialPercent = true, LimitId = "chatgpt-work-cache", LimitName = "ChatGPT Work 使用量", ResetDisplayText = primaryResetText, ObservedAt = observedAt, DataSource = "cache", SourceLabel = "上次保存快照" };
                // DataSource "cache" makes QuotaIsStale return true for these windows whatever
                // their age, and QuotaSourceLabel uses the explicit SourceLabel. WindowMinutes and
                // ResetsAt keep their defaults.
                _lastWorkSecondary = new RateWindow { UsedPercent = 100 - secondaryRemaining, HasOfficialPercent = true, LimitId = "chatgpt-work-cache", LimitName = "ChatGPT Work 使用量", ResetDisplayText = secondaryResetText, ObservedAt = observedAt, DataSource = "cache", SourceLabel = "上次保存快照" };
                _lastWorkObservedAt = observedAt;
                // The status changes only after all three required values have parsed. A rejected
                // file leaves the status as it was.
                _chatGptUsageStatus = "已载入上次成功同步的数据";
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes five lines in the order LoadWorkQuotaCache expects: both remaining percents, the
        /// sync time in round-trip "o" format, then both reset texts, with null written as an empty
        /// line. Write errors are swallowed, so an earlier file may remain.
        /// </summary>
        private void SaveWorkQuotaCache()
        {
            try
            {
                string directory = System.IO.Path.GetDirectoryName(WorkQuotaCachePath);
                // CreateDirectory does nothing if the folder already exists. It is needed on the
                // first save, before the app's folder has been created.
                System.IO.Directory.CreateDirectory(directory);
                System.IO.File.WriteAllLines(WorkQuotaCachePath, new[]
                {
                    (100 - _lastWorkPrimary.UsedPercent).ToString(CultureInfo.InvariantCulture),
                    (100 - _lastWorkSecondary.UsedPercent).ToString(CultureInfo.InvariantCulture),
                    _lastWorkObservedAt.ToString("o", CultureInfo.InvariantCulture),
                    _lastWorkPrimary.ResetDisplayText ?? "",
                    _lastWorkSecondary.ResetDisplayText ?? ""
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// An explicit SourceLabel takes priority. Otherwise DataSource is matched
        /// case-insensitively against four known values, and anything else gets a generic label. A
        /// null window gets the "none" label.
        /// </summary>
        private static string QuotaSourceLabel(RateWindow window)
        {
            if (window == null) return "暂无";
            if (!string.IsNullOrWhiteSpace(window.SourceLabel)) return window.SourceLabel;
            if (string.Equals(window.DataSource, "codex-app-server", StringComparison.OrdinalIgnoreCase)) return "Codex 官方服务";
            if (string.Equals(window.DataSource, "codex-response", StringComparison.OrdinalIgnoreCase)) return "Codex 最近响应";
            if (string.Equals(window.DataSource, "usage-window", StringComparison.OrdinalIgnoreCase)) return "Codex 使用量窗口";
            if (string.Equals(window.DataSource, "cache", StringComparison.OrdinalIgnoreCase)) return "上次保存快照";
            return "Codex 数据";
        }

        /// <summary>
        /// A window with no observation time counts as stale, and so does a cached snapshot at any
        /// age. Otherwise the allowed age is 3 minutes for "codex-app-server" data and 30 minutes
        /// for everything else.
        /// </summary>
        private static bool QuotaIsStale(RateWindow window)
        {
            if (window == null || window.ObservedAt == default(DateTime)) return true;
            if (string.Equals(window.DataSource, "cache", StringComparison.OrdinalIgnoreCase)) return true;
            TimeSpan age = DateTime.Now - window.ObservedAt;
            // An ObservedAt in the future, for example after a clock change, is treated as age
            // zero, so it counts as fresh rather than producing a negative age.
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            TimeSpan limit = string.Equals(window.DataSource, "codex-app-server", StringComparison.OrdinalIgnoreCase)
                ? TimeSpan.FromMinutes(3)
                : TimeSpan.FromMinutes(30);
            // The comparison is strict. An app-server window exactly 3 minutes old is still fresh,
            // while one 10 minutes old is stale. A "codex-response" window 10 minutes old is
            // fresh.
            return age > limit;
        }

        /// <summary>
        /// Describes the age in the largest whole unit, then adds the stale or fresh suffix from
        /// QuotaIsStale. A cached snapshot observed moments ago therefore reads as just now but may
        /// be outdated.
        /// </summary>
        private static string QuotaFreshnessText(RateWindow window)
        {
            if (window == null || window.ObservedAt == default(DateTime)) return "时间未知";
            TimeSpan age = DateTime.Now - window.ObservedAt;
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            // The buckets are under 1 minute, whole minutes under 1 hour, whole hours under 1 day,
            // then whole days. For example, 95 minutes gives TotalHours 1.58, which floors to "1
            // 小时前". 59.9 minutes floors to 59 minutes.
            string ageText = age.TotalMinutes < 1 ? "刚刚" : age.TotalHours < 1 ? Math.Floor(age.TotalMinutes).ToString("0") + " 分钟前" : age.TotalDays < 1 ? Math.Floor(age.TotalHours).ToString("0") + " 小时前" : Math.Floor(age.TotalDays).ToString("0") + " 天前";
            return ageText + (QuotaIsStale(window) ? "，可能已过期" : "，较新");
        }

        /// <summary>
        /// Renders one limit window: a title with the remaining percent and reset text, a bar
        /// filled to the remaining percent, a detail line, and a source line colored by staleness.
        /// </summary>
        private UIElement LimitRow(string title, RateWindow window)
        {
            bool hasOfficialPercent = window != null && window.HasOfficialPercent;
            // UsedPercent is clamped to 0..100 before subtracting. A reported 120 shows 0%
            // remaining, and a reported -5 shows 100%.
            double usedPercent = window == null ? 0 : Math.Max(0, Math.Min(100, window.UsedPercent));
            // Without an official percent, remaining is forced to 0, so the bar stays empty
            // instead of showing a figure worked out locally.
            double remainingPercent = hasOfficialPercent ? Math.Max(0, 100 - usedPercent) : 0;
            var panel = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            head.Children.Add(new TextBlock { Text = title, FontWeight = System.Windows.FontWeights.SemiBold });
            // window.ResetsAt is reached only when hasOfficialPercent is true, which already
            // guarantees that window is non-null. A non-blank ResetDisplayText takes priority over
            // the formatted ResetsAt.
            var percent = new TextBlock { Text = hasOfficialPercent ? remainingPercent.ToString("0") + "%  " + CodexResetText(window.ResetsAt, window.ResetDisplayText) : "等待 Codex 返回", FontWeight = System.Windows.FontWeights.Bold, TextWrapping = System.Windows.TextWrapping.Wrap };
            System.Windows.Controls.Grid.SetColumn(percent, 1);
            head.Children.Add(percent);
            panel.Children.Add(head);
            panel.Children.Add(new ProgressBar { Minimum = 0, Maximum = 100, Value = remainingPercent, Height = 9, Foreground = Primary, Background = Paint("#ECEBF1"), BorderThickness = new Thickness(0), Margin = new Thickness(0, 10, 0, 7) });
            panel.Children.Add(new TextBlock { Text = hasOfficialPercent ? "剩余用量 " + remainingPercent.ToString("0") + "% · " + CodexResetText(window.ResetsAt, window.ResetDisplayText) : "请在 Codex 发起一次新请求后刷新；本软件不会用本地消耗伪造额度百分比。", Foreground = Muted, FontSize = 11, TextWrapping = System.Windows.TextWrapping.Wrap });
            bool stale = QuotaIsStale(window);
            // The amber color marks a stale window and the green color a fresh one. The absolute
            // timestamp is appended only when ObservedAt is known.
            panel.Children.Add(new TextBlock { Text = "来源：" + QuotaSourceLabel(window) + " · " + QuotaFreshnessText(window) + (window == null || window.ObservedAt == default(DateTime) ? "" : " · " + window.ObservedAt.ToString("M/d HH:mm:ss")), Foreground = stale ? Paint("#D97706") : Paint("#16855B"), FontSize = 11, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            return panel;
        }

        /// <summary>
        /// Turns a window's local token count into a 0..100 bar value against
        /// LocalDisplayReference. Any non-zero result under 4 is raised to 4 so small usage stays
        /// visible. In a 300-minute window, 20,000 tokens gives 2, shown as 4, and 3,000,000 gives
        /// 300, clamped to 100.
        /// </summary>
        private static double LocalUsageProgress(RateWindow window)
        {
            if (window == null || window.WindowTokenUsage <= 0) return 0;
            double reference = LocalDisplayReference(window);
            double progress = window.WindowTokenUsage * 100.0 / reference;
            if (progress > 0 && progress < 4) progress = 4;
            return Math.Max(0, Math.Min(100, progress));
        }

        /// <summary>
        /// Returns the token count that stands for a full bar. The result is never below 1,000,000
        /// because both scaled branches apply Math.Max(1, …). For example, 2,880 minutes gives
        /// 100,000,000, 600 minutes gives 2,000,000, and 60 minutes stays at 1,000,000.
        /// </summary>
        private static double LocalDisplayReference(RateWindow window)
        {
            if (window == null) return 1000000;
            // The 300 and 10080 cases are checked first, so they get their fixed references before
            // the general day-based and hour-based scaling below.
            if (window.WindowMinutes == 300) return 1000000;
            if (window.WindowMinutes == 10080) return 500000000;
            if (window.WindowMinutes >= 1440) return 50000000 * Math.Max(1, window.WindowMinutes / 1440.0);
            return 1000000 * Math.Max(1, window.WindowMinutes / 300.0);
        }

        /// <summary>
        /// Uses the one-argument CodexResetText, so no display-text override applies here. When
        /// there is no reset time, the two-space separator is left out.
        /// </summary>
        private static string RemainingLabel(double remainingPercent, DateTime? resetsAt)
        {
            string reset = CodexResetText(resetsAt);
            return remainingPercent.ToString("0") + "%" + (string.IsNullOrEmpty(reset) ? "" : "  " + reset);
        }

        /// <summary>
        /// A non-blank displayText wins outright. Otherwise a reset today shows as hour:minute, and
        /// one on another day shows as month and day. The value is formatted as given, with no
        /// time-zone conversion.
        /// </summary>
        private static string CodexResetText(DateTime? resetsAt, string displayText = null)
        {
            if (!string.IsNullOrWhiteSpace(displayText)) return displayText;
            if (!resetsAt.HasValue) return "";
            DateTime local = resetsAt.Value;
            return local.Date == DateTime.Today ? local.ToString("HH:mm") : local.ToString("M月d日");
        }

        /// <summary>
        /// Same formatting as the overload above, without the display-text override. A call with a
        /// single argument binds here, because C# prefers the candidate that needs no default
        /// argument.
        /// </summary>
        private static string CodexResetText(DateTime? resetsAt)
        {
            if (!resetsAt.HasValue) return "";
            DateTime local = resetsAt.Value;
            return local.Date == DateTime.Today ? local.ToString("HH:mm") : local.ToString("M月d日");
        }

        /// <summary>
        /// The integer divisions truncate. For example, 2,000 minutes gives 1 day and 90 minutes
        /// gives 1 hour. Windows under 60 minutes are shown in minutes, and a null window gets a
        /// generic label.
        /// </summary>
        private static string LocalWindowLabel(RateWindow window)
        {
            if (window == null) return "本地窗口";
            if (window.WindowMinutes == 300) return "近 5 小时";
            if (window.WindowMinutes == 10080) return "近 7 天";
            if (window.WindowMinutes >= 1440) return "近 " + (window.WindowMinutes / 1440) + " 天";
            if (window.WindowMinutes >= 60) return "近 " + (window.WindowMinutes / 60) + " 小时";
            return "近 " + window.WindowMinutes + " 分钟";
        }

        /// <summary>
        /// Builds the model comparison page: guidance text, a project picker, token totals for the
        /// two model keys on a shared scale, a verdict when both have data, and the current
        /// primary-limit reading.
        /// </summary>
        private UIElement ModelComparisonPage()
        {
            var page = Page();
            var panel = (StackPanel)page.Content;
            panel.Children.Add(Header("GPT-5.5 与 GPT-5.6 对比", "同一项目的真实 Token 用量对照，帮助判断模型选择和额度风险", true));

            var guide = Card(new Thickness(0, 0, 0, 18));
            guide.Padding = new Thickness(20);
            var guideStack = new StackPanel();
            guideStack.Children.Add(SectionTitle("如何得到可靠结论"));
            guideStack.Children.Add(Hint("在同一个工作文件夹中，用 GPT-5.5 与 GPT-5.6 分别完成一轮相同任务。本页只比较实际记录；任一模型没有记录时不会虚构“多耗多少”。"));
            guideStack.Children.Add(Hint("Codex 的剩余额度以“Codex 剩余用量”为准。GPT-5.6 的 Codex 额度系数未出现在公开费率卡时，本页不会把 API 价格假装成套餐额度。"));
            guide.Child = guideStack;
            panel.Children.Add(guide);

            var selector = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            selector.Children.Add(new TextBlock { Text = "对比项目：", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold });
            var combo = new ComboBox { Width = 260, Height = 32 };
            combo.Items.Add("全部项目");
            // Index 0 always means all projects, and the other entries are display names. That is
            // why selection is matched and stored by display name, not by the raw project name.
            foreach (ProjectUsage project in _data.Projects) combo.Items.Add(ProjectNameFormatter.Display(project.Name));
            int selectedIndex = 0;
            if (!string.IsNullOrWhiteSpace(_comparisonProject))
            {
                for (int i = 1; i < combo.Items.Count; i++)
                {
                    // The saved choice is matched case-insensitively against the display names. If
                    // no entry matches, selectedIndex stays 0.
                    if (string.Equals(Convert.ToString(combo.Items[i]), _comparisonProject, StringComparison.CurrentCultureIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }
            // The selection is set before the handler is attached, so building the page does not
            // trigger a re-render.
            combo.SelectedIndex = selectedIndex;
            combo.SelectionChanged += delegate
            {
                // Index 0, or no selection, stores an empty string, which ModelUsageForProject
                // treats as all projects. Render(false) then rebuilds the page with the new
                // filter.
                _comparisonProject = combo.SelectedIndex <= 0 ? "" : Convert.ToString(combo.SelectedItem);
                Render(false);
            };
            selector.Children.Add(combo);
            panel.Children.Add(selector);

            TokenUsage gpt55 = ModelUsageForProject("gpt-5.5");
            TokenUsage gpt56 = ModelUsageForProject("gpt-5.6");
            // Both bars share this maximum, so their lengths can be compared. The floor of 1 keeps
            // the ProgressBar maximum above zero when neither model has usage.
            long comparisonMax = Math.Max(1, Math.Max(gpt55.Total, gpt56.Total));
            var result = Card(new Thickness(0));
            result.Padding = new Thickness(20);
            var resultStack = new StackPanel();
            resultStack.Children.Add(SectionTitle("同项目 Token 对比"));
            resultStack.Children.Add(ModelComparisonRow("GPT-5.5", gpt55, comparisonMax, Paint("#6D5CE7")));
            resultStack.Children.Add(ModelComparisonRow("GPT-5.6", gpt56, comparisonMax, Paint("#16A36A")));
            // The verdict needs both totals to be positive. This also keeps the percentage from
            // dividing by a zero GPT-5.5 total.
            if (gpt55.Total > 0 && gpt56.Total > 0)
            {
                long difference = gpt56.Total - gpt55.Total;
                // The percentage is relative to the GPT-5.5 total. For example, 200,000 versus
                // 250,000 gives a difference of 50,000 and +25.0%.
                double percent = Math.Abs(difference) * 100.0 / gpt55.Total;
                string verdict = difference == 0 ? "两组实测 Token 相同。" : difference > 0 ? "GPT-5.6 本轮比 GPT-5.5 多用 " + Number(difference) + " Token（+" + percent.ToString("0.0") + "%）。" : "GPT-5.6 本轮比 GPT-5.5 少用 " + Number(Math.Abs(difference)) + " Token（-" + percent.ToString("0.0") + "%）。";
                resultStack.Children.Add(new TextBlock { Text = verdict, Margin = new Thickness(0, 16, 0, 0), FontWeight = System.Windows.FontWeights.SemiBold, Foreground = difference > 0 ? Paint("#B45309") : Paint("#167A4A"), TextWrapping = System.Windows.TextWrapping.Wrap });
            }
            else
            {
                resultStack.Children.Add(Hint("暂未收齐两种模型的实测记录。切换模型并在同一项目里完成任务后，刷新本页即可生成结果。"));
            }
            result.Child = resultStack;
            panel.Children.Add(result);

            var limit = Card(new Thickness(0, 18, 0, 0));
            limit.Padding = new Thickness(20);
            var limitStack = new StackPanel();
            limitStack.Children.Add(SectionTitle("额度判断"));
            // The primary limit is shown only when it carries an official percent. The
            // single-argument reset formatting ignores ResetDisplayText, unlike LimitRow.
            if (_data.PrimaryLimit != null && _data.PrimaryLimit.HasOfficialPercent)
            {
                double remaining = Math.Max(0, 100 - _data.PrimaryLimit.UsedPercent);
                limitStack.Children.Add(Setting("当前 5 小时剩余", remaining.ToString("0") + "% · " + CodexResetText(_data.PrimaryLimit.ResetsAt)));
                limitStack.Children.Add(Hint("完成两组相同项目的连续测试后，可用“多耗 Token 比例”作为选择参考；最终是否超额度仍以 Codex 同步的剩余百分比为准。"));
            }
            else
            {
                limitStack.Children.Add(Hint("等待 Codex 返回当前额度后，这里会显示与 Codex 一致的 5 小时剩余用量。"));
            }
            limit.Child = limitStack;
            panel.Children.Add(limit);
            return page;
        }

        /// <summary>
        /// Sums the Increment of every event whose model name contains modelKey, compared
        /// case-insensitively. For example, a model named "gpt-5.5-codex" counts toward "gpt-5.5".
        /// When _comparisonProject is set, only sessions whose display name matches it are
        /// included.
        /// </summary>
        private TokenUsage ModelUsageForProject(string modelKey)
        {
            TokenUsage total = new TokenUsage();
            // Missing data returns the new, empty TokenUsage, so callers always get an object with
            // a Total of zero rather than null.
            if (_data == null || _data.Sessions == null) return total;
            foreach (SessionUsage session in _data.Sessions)
            {
                if (!string.IsNullOrWhiteSpace(_comparisonProject) && !string.Equals(ProjectNameFormatter.Display(session.ProjectName), _comparisonProject, StringComparison.CurrentCultureIgnoreCase)) continue;
                foreach (UsageEvent evt in session.Events)
                {
                    if (!string.IsNullOrWhiteSpace(evt.ModelName) && evt.ModelName.IndexOf(modelKey, StringComparison.OrdinalIgnoreCase) >= 0) total.Add(evt.Increment);
                }
            }
            return total;
        }

        /// <summary>
        /// Draws one model's total on the shared maximum passed in by the caller, with the input,
        /// cached-input and output breakdown underneath. A zero total shows the no-data text and an
        /// empty bar.
        /// </summary>
        private UIElement ModelComparisonRow(string name, TokenUsage usage, long maximum, Brush color)
        {
            var row = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.Children.Add(new TextBlock { Text = name, FontWeight = System.Windows.FontWeights.SemiBold });
            var value = new TextBlock { Text = usage.Total > 0 ? Number(usage.Total) + " Token" : "暂无实测", FontWeight = System.Windows.FontWeights.Bold };
            System.Windows.Controls.Grid.SetColumn(value, 1);
            head.Children.Add(value);
            row.Children.Add(head);
            row.Children.Add(new ProgressBar { Minimum = 0, Maximum = maximum, Value = usage.Total, Height = 10, Foreground = color, Background = Paint("#ECEBF1"), BorderThickness = new Thickness(0), Margin = new Thickness(0, 8, 0, 5) });
            row.Children.Add(new TextBlock { Text = "输入 " + Number(usage.Input) + " · 缓存 " + Number(usage.CachedInput) + " · 输出 " + Number(usage.Output), Foreground = Muted, FontSize = 11, TextWrapping = System.Windows.TextWrapping.Wrap });
            return row;
        }

        /// <summary>
        /// Puts the CostEstimate view at the top of the page. The pricing rows below are fixed
        /// display text, and the exchange rate is read from UsdToCny.
        /// </summary>
        private UIElement ValueAnalysis()
        {
            var page = Page();
            var panel = (StackPanel)page.Content;
            panel.Children.Add(Header("价值分析", "按今日、近7天、本月和历史累计查看 Token API 等价价值", true));
            panel.Children.Add(CostEstimate());

            var pricing = Card(new Thickness(0, 18, 0, 0));
            pricing.Padding = new Thickness(20);
            var pricingStack = new StackPanel();
            pricingStack.Children.Add(SectionTitle("价格口径"));
            pricingStack.Children.Add(Setting("普通输入", "$5 / 百万 Token"));
            pricingStack.Children.Add(Setting("缓存输入", "$0.50 / 百万 Token"));
            pricingStack.Children.Add(Setting("输出", "$30 / 百万 Token"));
            pricingStack.Children.Add(Setting("人民币汇率", "1 USD ≈ ¥" + UsdToCny.ToString("0.0000") + "（离线估算）"));
            pricingStack.Children.Add(Hint("这是 API 等价价值，用于理解消耗规模；不是 Codex、ChatGPT 或其他平台的实际账单。"));
            pricing.Child = pricingStack;
            panel.Children.Add(pricing);

            var ways = Card(new Thickness(0, 18, 0, 0));
            ways.Padding = new Thickness(20);
            var waysStack = new StackPanel();
            waysStack.Children.Add(SectionTitle("可以怎么用"));
            waysStack.Children.Add(Setting("每天", "看当天消耗是否异常，适合睡前日报和飞书推送。"));
            waysStack.Children.Add(Setting("近7天", "看最近 7 天工作强度；这个范围可能跨月。"));
            waysStack.Children.Add(Setting("每月", "适合做月度复盘和预算估算。"));
            waysStack.Children.Add(Setting("历史累计", "适合展示长期使用规模。"));
            ways.Child = waysStack;
            panel.Children.Add(ways);
            return page;
        }

        /// <summary>
        /// Assembles a static page of fixed link rows and presentation steps. Only the support row
        /// comes from a field, SupportUrl.
        /// </summary>
        private UIElement WebDemoPage()
        {
            var page = Page();
            var panel = (StackPanel)page.Content;
            panel.Children.Add(Header("网页演示", "用于给用户介绍产品、隐私政策和数据删除方式", false));

            var card = Card(new Thickness(0, 22, 0, 0));
            card.Padding = new Thickness(20);
            var stack = new StackPanel();
            stack.Children.Add(SectionTitle("演示网页"));
            stack.Children.Add(Setting("在线首页", "https://usage-helper.example/"));
            stack.Children.Add(Setting("交互演示", "https://usage-helper.example/demo"));
            stack.Children.Add(Setting("隐私政策", "https://usage-helper.example/privacy"));
            stack.Children.Add(Setting("用户协议", "https://usage-helper.example/terms"));
            stack.Children.Add(Setting("数据删除", "https://usage-helper.example/deletion"));
            stack.Children.Add(Setting("支持页面", SupportUrl));
            stack.Children.Add(Hint("这些链接可以直接用于应用商店资料、用户介绍和内测说明。Cloudflare Pages 会把 .html 地址自动跳转到无后缀地址。"));
            card.Child = stack;
            panel.Children.Add(card);

            var demo = Card(new Thickness(0, 18, 0, 0));
            demo.Padding = new Thickness(20);
            var demoStack = new StackPanel();
            demoStack.Children.Add(SectionTitle("介绍话术"));
            demoStack.Children.Add(Setting("第一步", "说明它不是官方工具，而是独立的 Token 用量监控助手。"));
            demoStack.Children.Add(Setting("第二步", "展示今日、近7天、本月和历史累计 API 等价价值。"));
            demoStack.Children.Add(Setting("第三步", "展示 Agent 排行、项目排行和手机端云同步。"));
            demoStack.Children.Add(Setting("第四步", "说明 summary-only：不上传提示词、回复、源码、登录凭据或 API Key。"));
            demoStack.Children.Add(Setting("第五步", "展示数据删除页面和支持页面，降低用户顾虑。"));
            demo.Child = demoStack;
            panel.Children.Add(demo);
            return page;
        }

        /// <summary>
        /// The header counts every session, but the list shows only the first 200, in the order
        /// _data.Sessions holds them. An empty collection shows a single placeholder instead of
        /// cards.
        /// </summary>
        private UIElement Sessions()
        {
            var page = Page();
            var panel = (StackPanel)page.Content;
            panel.Children.Add(Header("Agent 会话记录", _data.Sessions.Count + " 次独立会话；同一文件夹可能重复出现", true));
            var list = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
            foreach (SessionUsage session in _data.Sessions.Take(200))
            {
                var card = Card(new Thickness(0, 0, 0, 10));
                card.Padding = new Thickness(18, 14, 18, 14);
                card.Child = SessionRow(session);
                list.Children.Add(card);
            }
            // This is checked after the loop, and the loop adds nothing when the collection is
            // empty, so the placeholder is the only child in that case.
            if (_data.Sessions.Count == 0) list.Children.Add(Empty("未发现包含 Token 统计的会话"));
            panel.Children.Add(list);
            return page;
        }

    }
}
