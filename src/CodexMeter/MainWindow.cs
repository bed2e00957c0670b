/*
 * Builds the main window of a desktop usage monitor: a fixed sidebar of page buttons beside a
 * content grid whose one child is rebuilt for the selected page. On Loaded the window loads saved
 * automation and quota state, starts the mobile and proxy servers, refreshes once, and then
 * refreshes every 30 seconds. Refresh reads a usage snapshot on a background task and fills the
 * two rate-limit windows from the app-server client, the local reading or the last remembered
 * pair. On the UI thread it then hands the snapshot to the mobile, cloud and automation services
 * and re-renders. The support and version pages assemble cards, copy buttons and a diagnostic text
 * from the same snapshot and service states.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CodexMeter
{
    internal sealed partial class MainWindow : Window
    {
        private const double InputUsdPerMillion = 5.00;
        private const double CachedInputUsdPerMillion = 0.50;
        private const double OutputUsdPerMillion = 30.00;
        private const double UsdToCny = 6.7916;
        private const string WindowsVersion = "1.49.0";
        private const string AndroidVersion = "1.49.0";
        private const string DownloadUrl = "https://usage-portal.example/download";
        private const string SupportUrl = "https://usage-portal.example/support";
        private const string LatestJsonUrl = "https://usage-portal.example/latest.json";
        private const string ChangelogUrl = "https://usage-portal.example/changelog";
        /// <summary>
        /// These collaborators live as long as the window. Loaded starts the mobile and proxy
        /// servers, and Closed disposes the app-server client, tunnel, mobile server and proxy.
        /// </summary>
        private readonly CodexReader _reader = new CodexReader();
        private readonly CodexAppServerClient _appServer = new CodexAppServerClient();
        private readonly ChatGptUsageWindowReader _chatGptUsageReader = new ChatGptUsageWindowReader();
        private readonly MobileServer _mobile = new MobileServer(17846);
        private readonly ApiProxyServer _apiProxy = new ApiProxyServer();
        private readonly CloudflareTunnel _tunnel = new CloudflareTunnel();
        private readonly CloudSyncClient _cloud = new CloudSyncClient();
        private readonly AutomationManager _automation = new AutomationManager();
        /// <summary>
        /// Host for the page area. Render replaces its single child each time and reads Children[0]
        /// to recover the previous scroll offset.
        /// </summary>
        private readonly Grid _content = new Grid();
        private readonly TextBlock _status = new TextBlock();
        /// <summary>
        /// NavButton fills this in sidebar order. SelectNav compares each button's Tag with _page
        /// to restyle it.
        /// </summary>
        private readonly List<Button> _nav = new List<Button>();
        private readonly DispatcherTimer _timer = new DispatcherTimer();
        /// <summary>
        /// Stays null until the first Refresh continuation succeeds. Render shows a loading
        /// placeholder while it is null, and the diagnostic text substitutes defaults.
        /// </summary>
        private UsageSnapshot _data;
        /// <summary>
        /// Index of the shown page as mapped in CurrentPage. Any value without a branch there falls
        /// through to Dashboard, including the initial 0.
        /// </summary>
        private int _page;
        private int _costRange = 3;
        /// <summary>
        /// Set before the background task starts and cleared in its continuation, so a timer tick
        /// that arrives while a read is running is dropped rather than queued.
        /// </summary>
        private bool _loading;
        private string _latestCheckStatus = "尚未检查";
        private string _chatGptUsageStatus = "等待读取 ChatGPT Work 使用量窗口";
        /// <summary>
        /// Last complete pair of 5-hour and weekly windows with their observation time. Refresh
        /// falls back to them when neither the app server nor the local reading supplies an
        /// official value.
        /// </summary>
        private RateWindow _lastWorkPrimary;
        private RateWindow _lastWorkSecondary;
        private DateTime _lastWorkObservedAt;
        /// <summary>
        /// Given a 500 ms tick that calls CaptureWorkUsage in the Loaded handler, and stopped when
        /// the window closes.
        /// </summary>
        private readonly DispatcherTimer _workCaptureTimer = new DispatcherTimer();
        private DateTime _workCaptureUntil;
        private string _comparisonProject = "";

        /// <summary>
        /// The whole layout is built through Shell before the window loads. Services start only in
        /// Loaded, so nothing is read until the window exists on screen.
        /// </summary>
        public MainWindow()
        {
            Title = "Token用量助手";
            Width = 1180;
            Height = 760;
            MinWidth = 880;
            MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Bg;
            Foreground = Text;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            Content = Shell();
            // The order matters. Saved automation settings and the cached quota pair are loaded
            // before the first Refresh, so a fallback pair is available immediately. Cloud
            // settings and the device-token provider are given to the mobile server before it
            // starts. Refresh then runs once at once and afterwards every 30 seconds.
            Loaded += (_, _) => { _automation.Load(); LoadWorkQuotaCache(); _mobile.SetCloudConfig(_cloud.Endpoint, _cloud.Token); _mobile.SetCloudDeviceTokenProvider((deviceId, deviceName) => _cloud.GetOrCreateDeviceToken(deviceId, deviceName)); _mobile.Start(); _apiProxy.Start(); Refresh(); _timer.Interval = TimeSpan.FromSeconds(30); _timer.Tick += (_, _) => Refresh(); _timer.Start(); _workCaptureTimer.Interval = TimeSpan.FromMilliseconds(500); _workCaptureTimer.Tick += (_, _) => CaptureWorkUsage(); };
            // Both timers stop before the services are disposed, so no tick can call into a
            // disposed client.
            Closed += (_, _) => { _timer.Stop(); _workCaptureTimer.Stop(); _appServer.Dispose(); _tunnel.Dispose(); _mobile.Dispose(); _apiProxy.Dispose(); };
        }

        /// <summary>
        /// Two columns: a fixed 216-pixel sidebar and a star-sized column holding _content, which
        /// takes the remaining width.
        /// </summary>
        private UIElement Shell()
        {
            Grid root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(216) });
            root.ColumnDefinitions.Add(new ColumnDefinition());
            Border side = new Border { Background = Brushes.White, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = Sidebar() };
            root.Children.Add(side);
            Grid.SetColumn(_content, 1);
            root.Children.Add(_content);
            return root;
        }

        /// <summary>
        /// The status text is docked to the bottom and added before the stack. With the DockPanel's
        /// default last-child fill, the stack takes the rest of the height above it.
        /// </summary>
        private UIElement Sidebar()
        {
            DockPanel panel = new DockPanel { Margin = new Thickness(18, 24, 18, 18) };
            _status.Foreground = Muted;
            _status.FontSize = 11;
            _status.TextWrapping = TextWrapping.Wrap;
            _status.Margin = new Thickness(8, 8, 8, 0);
            DockPanel.SetDock(_status, Dock.Bottom);
            panel.Children.Add(_status);
            StackPanel stack = new StackPanel();
            StackPanel brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 26) };
            brand.Children.Add(new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(16), Background = Primary, Child = CenterText("T", 22, Brushes.White, FontWeights.Bold) });
            StackPanel titles = new StackPanel { Margin = new Thickness(12, 4, 0, 0) };
            titles.Children.Add(new TextBlock { Text = "Token用量助手", FontWeight = FontWeights.Bold, FontSize = 16 });
            titles.Children.Add(new TextBlock { Text = "AI Agent 用量监控", Foreground = Muted, FontSize = 10, Margin = new Thickness(0, 2, 0, 0) });
            brand.Children.Add(titles);
            stack.Children.Add(brand);
            stack.Children.Add(new TextBlock { Text = "功能区", Foreground = Muted, FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 8) });
            // The second argument is the page index, not the position. The buttons appear in a
            // different order from their indexes; for example, the guide button is second but
            // opens page 6.
            stack.Children.Add(NavButton("▦   用量概览", 0));
            stack.Children.Add(NavButton("①   新手引导", 6));
            stack.Children.Add(NavButton("✓   诊断中心", 7));
            stack.Children.Add(NavButton("↗   版本中心", 9));
            stack.Children.Add(NavButton("☏   支持反馈", 10));
            stack.Children.Add(NavButton("☵   会话明细", 1));
            stack.Children.Add(NavButton("$   价值分析", 2));
            stack.Children.Add(NavButton("⇄   模型对比", 11));
            stack.Children.Add(NavButton("▤   项目报表", 8));
            stack.Children.Add(NavButton("▣   网页演示", 3));
            stack.Children.Add(NavButton("◉   数据源", 4));
            stack.Children.Add(NavButton("⚙   设置", 5));
            Border note = new Border { Background = Paint("#F7F6FF"), BorderBrush = Paint("#E5E0FF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(14), Margin = new Thickness(0, 20, 0, 0) };
            StackPanel noteStack = new StackPanel();
            noteStack.Children.Add(new TextBlock { Text = "快捷能力", FontWeight = FontWeights.SemiBold, FontSize = 13, Foreground = Paint("#4E3FC0") });
            noteStack.Children.Add(new TextBlock { Text = "API代理 · 数据源中心 · 近7天价值 · 云同步", Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            note.Child = noteStack;
            stack.Children.Add(note);
            panel.Children.Add(stack);
            // Runs after every button exists. _page is still 0 here, so the overview button starts
            // highlighted.
            SelectNav();
            return panel;
        }

        /// <summary>
        /// The page index is boxed into Tag and cast back in SelectNav. A click renders without
        /// preserving scroll, so a newly selected page opens at the top.
        /// </summary>
        private Button NavButton(string label, int page)
        {
            Button button = new Button { Content = label, Tag = page, Height = 46, Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(15, 0, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Left, BorderThickness = new Thickness(0), FontSize = 14, Cursor = Cursors.Hand };
            button.Click += (_, _) => { _page = page; SelectNav(); Render(); };
            _nav.Add(button);
            return button;
        }

        private void SelectNav()
        {
            foreach (Button button in _nav)
            {
                bool active = (int)button.Tag == _page;
                button.Background = active ? PrimarySoft : Brushes.Transparent;
                button.Foreground = active ? Paint("#4E3FC0") : Muted;
                button.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }

        /// <summary>
        /// The two threads share _loading, _data and _chatGptUsageStatus. The task body sets only
        /// the status field, and the continuation publishes the snapshot on the UI thread.
        /// </summary>
        private void Refresh()
        {
            if (_loading) return;
            _loading = true;
            _status.Text = "正在通过 Codex 官方服务同步额度…";
            // ReadAll and the app-server read run off the UI thread, so this lambda must not touch
            // UI elements.
            Task.Factory.StartNew<UsageSnapshot>(() =>
            {
                UsageSnapshot fresh = _reader.ReadAll();
                RateWindow api5; RateWindow apiWeek; string apiStatus;
                bool synced = _appServer.TryRead(out api5, out apiWeek, out apiStatus);
                if (synced)
                {
                    // Each window is chosen in fallback order: the app-server value, then the
                    // local reading only when it carries an official percent, then the remembered
                    // value. Example: api5 is null, the local primary has HasOfficialPercent
                    // false, and a remembered primary exists, so the remembered window is used.
                    RateWindow primary = api5 ?? (fresh.PrimaryLimit != null && fresh.PrimaryLimit.HasOfficialPercent ? fresh.PrimaryLimit : null) ?? _lastWorkPrimary;
                    RateWindow secondary = apiWeek ?? (fresh.SecondaryLimit != null && fresh.SecondaryLimit.HasOfficialPercent ? fresh.SecondaryLimit : null) ?? _lastWorkSecondary;
                    if (primary != null) fresh.PrimaryLimit = CloneRateWindow(primary);
                    if (secondary != null) fresh.SecondaryLimit = CloneRateWindow(secondary);
                    // Only a complete pair is remembered, and it supplies the observation time. If
                    // either side is still missing, the snapshot is stamped with the current time.
                    if (primary != null && secondary != null)
                    {
                        RememberWorkQuota(primary, secondary);
                        fresh.LimitObservedAt = _lastWorkObservedAt;
                    }
                    else
                    {
                        fresh.LimitObservedAt = DateTime.Now;
                    }
                    _chatGptUsageStatus = apiStatus;
                    // Suffixes record which windows did not come from the app server, so the
                    // diagnostic text shows where each value came from.
                    if (api5 == null) _chatGptUsageStatus += "；5 小时额度沿用 Codex 最近响应";
                    if (apiWeek == null) _chatGptUsageStatus += "；每周额度沿用 Codex 最近响应";
                }
                else
                {
                    // When the app-server read fails, the local reading is kept only if both
                    // windows carry an official percent. In that case the snapshot's own windows
                    // and observation time stay untouched.
                    bool hadFreshLocal = fresh.PrimaryLimit != null && fresh.PrimaryLimit.HasOfficialPercent && fresh.SecondaryLimit != null && fresh.SecondaryLimit.HasOfficialPercent;
                    if (hadFreshLocal)
                    {
                        _chatGptUsageStatus = "官方服务暂不可用，已从 Codex 最近一次响应同步";
                    }
                    else if (_lastWorkPrimary != null && _lastWorkSecondary != null)
                    {
                        // Falls back to the remembered pair and its original observation time, so
                        // the age shown reflects the last successful sync rather than now.
                        fresh.PrimaryLimit = CloneRateWindow(_lastWorkPrimary);
                        fresh.SecondaryLimit = CloneRateWindow(_lastWorkSecondary);
                        fresh.LimitObservedAt = _lastWorkObservedAt;
                        _chatGptUsageStatus = apiStatus + "；正在显示上次成功同步的数据";
                    }
                    else
                    {
                        // Nothing usable from any source. The snapshot keeps whatever windows
                        // ReadAll produced, and the status text carries the app-server message
                        // alone.
                        _chatGptUsageStatus = apiStatus;
                    }
                }
                return fresh;
            }).ContinueWith(task =>
            {
                // The continuation runs on the synchronization context captured when Refresh was
                // called, which is the UI thread. The guard is cleared first so a failed read does
                // not block later ticks.
                _loading = false;
                // On failure _data keeps the previous snapshot and the page is not rebuilt; only
                // the status text changes.
                if (task.IsFaulted) { _status.Text = "读取失败\n" + task.Exception.GetBaseException().Message; return; }
                _data = task.Result;
                // The mobile, cloud and automation services receive the new snapshot before the
                // page is redrawn.
                _mobile.Update(_data);
                _cloud.TrySync(_data);
                _automation.Tick(_data);
                _status.Text = string.Format("已读取 {0} 个会话\n{1:HH:mm:ss} 更新", _data.Sessions.Count, _data.GeneratedAt);
                // Preserves scroll so the 30-second refresh does not jump the reader back to the
                // top of the page.
                Render(true);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Tears down and rebuilds the whole page from _data and _page. Any state kept only in page
        /// controls, such as typed text, is lost on each call.
        /// </summary>
        private void Render(bool preserveScroll = false)
        {
            double offset = 0;
            // An offset is recovered only when the old child is a ScrollViewer. The loading
            // placeholder yields 0, which skips the restore.
            if (preserveScroll && _content.Children.Count > 0)
            {
                ScrollViewer current = _content.Children[0] as ScrollViewer;
                if (current != null) offset = current.VerticalOffset;
            }
            _content.Children.Clear();
            if (_data == null) { _content.Children.Add(CenterText("正在加载…", 16, Muted, FontWeights.Normal)); return; }
            UIElement page = CurrentPage();
            _content.Children.Add(page);
            ScrollViewer scroll = page as ScrollViewer;
            if (preserveScroll && scroll != null)
            {
                // Deferred to Loaded priority because the new viewer has no ScrollableHeight until
                // layout runs. The offset is then clamped: an old offset of 900 on a page with 600
                // scrollable pixels scrolls to 600.
                if (offset > 0) scroll.Dispatcher.BeginInvoke(new Action(() => scroll.ScrollToVerticalOffset(Math.Min(offset, scroll.ScrollableHeight))), DispatcherPriority.Loaded);
            }
        }

        private UIElement CurrentPage()
        {
            if (_page == 1) return Sessions();
            if (_page == 2) return ValueAnalysis();
            if (_page == 3) return WebDemoPage();
            if (_page == 4) return DataSources();
            if (_page == 5) return Settings();
            if (_page == 6) return GuidePage();
            if (_page == 7) return DiagnosticsPage();
            if (_page == 8) return ProjectReportPage();
            if (_page == 9) return VersionCenterPage();
            if (_page == 10) return SupportCenterPage();
            if (_page == 11) return ModelComparisonPage();
            return Dashboard();
        }

        /// <summary>
        /// Page() is relied on to return a ScrollViewer whose Content is a StackPanel. The cast
        /// below throws if that shape changes.
        /// </summary>
        private UIElement SupportCenterPage()
        {
            ScrollViewer page = Page();
            StackPanel panel = (StackPanel)page.Content;
            panel.Children.Add(Header("支持反馈中心", "把问题描述、版本和诊断信息一次性整理好", true));
            Border guideCard = Card(new Thickness(0, 22, 0, 0));
            guideCard.Padding = new Thickness(20);
            StackPanel guideStack = new StackPanel();
            guideStack.Children.Add(SectionTitle("反馈时最需要的信息"));
            guideStack.Children.Add(Hint("不要发送 API Key、登录凭据、完整同步 Token、聊天正文或项目代码。复制诊断信息只包含版本、状态和统计摘要。"));
            guideStack.Children.Add(Setting("建议格式", "问题截图 + 发生页面 + 复制的诊断信息"));
            guideStack.Children.Add(Setting("支持页面", SupportUrl));
            guideCard.Child = guideStack;
            panel.Children.Add(guideCard);
            Border actions = Card(new Thickness(0, 18, 0, 0));
            actions.Padding = new Thickness(20);
            StackPanel actionStack = new StackPanel();
            actionStack.Children.Add(SectionTitle("一键操作"));
            actionStack.Children.Add(Hint("如果用户说“连不上”“数据不对”“版本不清楚”，先让他复制这份诊断信息。"));
            WrapPanel bar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            Button copy = SmallActionButton("复制诊断信息", true);
            // The text is rebuilt at click time, so it can be newer than the preview that was
            // rendered with the page.
            copy.Click += (_, _) => { Clipboard.SetText(DiagnosticText()); MessageBox.Show("已复制诊断信息。发送反馈时请附上问题截图，但不要发送 API Key。", "Token用量助手"); };
            bar.Children.Add(copy);
            Button copyTemplate = SmallActionButton("复制反馈模板", false);
            copyTemplate.Margin = new Thickness(10, 0, 0, 0);
            copyTemplate.Click += (_, _) => { Clipboard.SetText(FeedbackTemplate()); MessageBox.Show("已复制反馈模板。", "Token用量助手"); };
            bar.Children.Add(copyTemplate);
            Button support = SmallActionButton("打开支持页面", false);
            support.Margin = new Thickness(10, 0, 0, 0);
            support.Click += (_, _) => OpenUrl(SupportUrl);
            bar.Children.Add(support);
            actionStack.Children.Add(bar);
            actions.Child = actionStack;
            panel.Children.Add(actions);
            Border preview = Card(new Thickness(0, 18, 0, 0));
            preview.Padding = new Thickness(20);
            StackPanel previewStack = new StackPanel();
            previewStack.Children.Add(SectionTitle("诊断摘要预览"));
            // The preview is computed when the page renders and changes only when Render runs
            // again, for example after a timed refresh.
            previewStack.Children.Add(new TextBlock { Text = DiagnosticText(), Foreground = Muted, FontFamily = new FontFamily("Consolas"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
            preview.Child = previewStack;
            panel.Children.Add(preview);
            return page;
        }

        /// <summary>
        /// Embeds the full diagnostic text, so anything added to DiagnosticText also ends up in the
        /// copied template.
        /// </summary>
        private string FeedbackTemplate()
        {
            return "Token用量助手问题反馈\n\n1. 我遇到的问题：\n\n2. 发生页面：用量概览 / 诊断中心 / 设置 / 安卓端 / 其他\n\n3. 期望结果：\n\n4. 实际结果：\n\n5. 诊断信息：\n" + DiagnosticText() + "\n\n注意：不要发送 API Key、登录凭据、同步 Token、聊天正文或项目代码。";
        }

        /// <summary>
        /// Every field that depends on the snapshot is guarded for a null _data, so the support
        /// page and its copy buttons work before the first read finishes.
        /// </summary>
        private string DiagnosticText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Token用量助手诊断信息");
            sb.AppendLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Windows 版本：" + WindowsVersion);
            sb.AppendLine("Android 推荐版本：" + AndroidVersion);
            sb.AppendLine("下载页：" + DownloadUrl);
            sb.AppendLine("支持页：" + SupportUrl);
            sb.AppendLine("数据时间：" + (_data == null ? "尚未读取" : _data.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss")));
            sb.AppendLine("会话数量：" + (_data == null ? 0 : _data.Sessions.Count));
            sb.AppendLine("累计 Token：" + (_data == null ? "0" : Number(_data.Total.Total)));
            sb.AppendLine("今日 Token：" + (_data == null ? "0" : Number(_data.Today.Total)));
            sb.AppendLine("手机端服务：" + (_mobile.IsRunning ? "已启动" : "未启动") + "；地址：" + _mobile.LocalAddress);
            sb.AppendLine("云同步：" + (_cloud.IsConfigured ? "已配置" : "未配置") + "；状态：" + _cloud.StatusText);
            sb.AppendLine("本地 API 代理：" + (_apiProxy.IsRunning ? "已启动 " + _apiProxy.LocalBaseUrl : "未启动 " + _apiProxy.ErrorMessage));
            sb.AppendLine("飞书：" + (_automation.FeishuConfigured ? "已配置" : "未配置"));
            sb.AppendLine("外部服务商数量：" + EnabledApiProviderCount());
            // Uses Append rather than AppendLine because each quota line already ends with a line
            // break.
            sb.Append(QuotaDiagnosticText());
            sb.AppendLine("隐私提醒：本诊断不应包含 API Key、登录凭据、同步 Token、聊天正文或项目代码。");
            return sb.ToString();
        }

        /// <summary>
        /// The status line comes first, then the 5-hour window and the weekly window, each reported
        /// as having no data while the snapshot is missing.
        /// </summary>
        private string QuotaDiagnosticText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("额度同步状态：" + _chatGptUsageStatus);
            AppendQuotaDiagnostic(sb, "5 小时", _data == null ? null : _data.PrimaryLimit);
            AppendQuotaDiagnostic(sb, "1 周", _data == null ? null : _data.SecondaryLimit);
            return sb.ToString();
        }

        /// <summary>
        /// Remaining share is 100 minus UsedPercent, floored at 0 and printed without decimals.
        /// Example: used 37.6 gives "62", and used 104 gives "0". A default ObservedAt counts as
        /// unknown, and minutes use the invariant culture so the digits do not depend on the system
        /// locale.
        /// </summary>
        private static void AppendQuotaDiagnostic(StringBuilder builder, string title, RateWindow window)
        {
            if (window == null)
            {
                builder.AppendLine(title + "额度：暂无数据");
                return;
            }
            builder.AppendLine(title + "额度：剩余 " + Math.Max(0, 100 - window.UsedPercent).ToString("0") + "%；来源=" + QuotaSourceLabel(window) + "；观测=" + (window.ObservedAt == default(DateTime) ? "未知" : window.ObservedAt.ToString("yyyy-MM-dd HH:mm:ss")) + "；新鲜度=" + QuotaFreshnessText(window) + "；窗口=" + window.WindowMinutes.ToString(CultureInfo.InvariantCulture) + " 分钟；恢复=" + CodexResetText(window.ResetsAt, window.ResetDisplayText));
        }

        /// <summary>
        /// Same page shape as the support page: a ScrollViewer around a StackPanel, filled with a
        /// version card, an action card and a release checklist card.
        /// </summary>
        private UIElement VersionCenterPage()
        {
            ScrollViewer page = Page();
            StackPanel panel = (StackPanel)page.Content;
            panel.Children.Add(Header("版本与更新中心", "确认电脑端、安卓端和官网发布版本是否一致", true));
            Border versionCard = Card(new Thickness(0, 22, 0, 0));
            versionCard.Padding = new Thickness(20);
            StackPanel versionStack = new StackPanel();
            versionStack.Children.Add(SectionTitle("当前安装版本"));
            versionStack.Children.Add(Setting("Windows 电脑端", "v" + WindowsVersion + "（当前构建）"));
            versionStack.Children.Add(Setting("Android 手机端", "v" + AndroidVersion + "（建议与电脑端保持一致）"));
            versionStack.Children.Add(Setting("同步数据结构", "v1.49：新增主凭据轮换、旧凭据撤销和一次性账号恢复文件"));
            versionStack.Children.Add(Setting("官网下载页", DownloadUrl));
            versionStack.Children.Add(Setting("官网版本清单", LatestJsonUrl));
            versionStack.Children.Add(Setting("更新日志", ChangelogUrl));
            // Shows the check result as it was when the page rendered. A later check is visible
            // only after Render runs again.
            versionStack.Children.Add(Setting("最近检查结果", _latestCheckStatus));
            versionStack.Children.Add(Hint("以后判断是不是最新版，先点“在线检查更新”。电脑端会读取官网 latest.json，再和本机版本对比。"));
            versionCard.Child = versionStack;
            panel.Children.Add(versionCard);
            Border actions = Card(new Thickness(0, 18, 0, 0));
            actions.Padding = new Thickness(20);
            StackPanel actionStack = new StackPanel();
            actionStack.Children.Add(SectionTitle("更新操作"));
            actionStack.Children.Add(Hint("官网发布用于给测试用户下载；桌面归档用于你自己保存每一版安装包。当前仍是内测包，正式商用前还需要代码签名和应用商店审核。"));
            WrapPanel buttons = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            Button check = SmallActionButton("在线检查更新", true);
            // The check runs on click; this page shows its result through _latestCheckStatus only
            // when the page is next rendered.
            check.Click += (_, _) => CheckLatestVersion();
            buttons.Children.Add(check);
            Button open = SmallActionButton("打开官网下载页", false);
            open.Margin = new Thickness(10, 0, 0, 0);
            open.Click += (_, _) => OpenUrl(DownloadUrl);
            buttons.Children.Add(open);
            Button changelog = SmallActionButton("查看更新日志", false);
            changelog.Margin = new Thickness(10, 0, 0, 0);
            changelog.Click += (_, _) => OpenUrl(ChangelogUrl);
            buttons.Children.Add(changelog);
            Button copy = SmallActionButton("复制下载链接", false);
            copy.Margin = new Thickness(10, 0, 0, 0);
            copy.Click += (_, _) => { Clipboard.SetText(DownloadUrl); MessageBox.Show("已复制下载链接。", "Token用量助手"); };
            buttons.Children.Add(copy);
            actionStack.Children.Add(buttons);
            actions.Child = actionStack;
            panel.Children.Add(actions);
            Border release = Card(new Thickness(0, 18, 0, 0));
            release.Padding = new Thickness(20);
            StackPanel releaseStack = new StackPanel();
            releaseStack.Children.Add(SectionTitle("发版检查"));
            releaseStack.Children.Add(DiagnosticRow("电脑端安装包", "需要同步", Paint("#6D5CE7"), "发布新版本时，Windows 安装包、桌面 exe、归档目录和官网下载页要一起更新。", 9));
            releaseStack.Children.Add(DiagnosticRow("Android APK", "需要同步", Paint("#6D5CE7"), "手机端版本要和电脑端同步接口一致；否则可能看不到新增字段。", 9));
            releaseStack.Children.Add(DiagnosticRow("官网版本清单", "需要校验", Paint("#6D5CE7"), "发布后检查 latest.json 是否显示 v" + WindowsVersion + " / Android v" + AndroidVersion + "。", 9));
            releaseStack.Children.Add(DiagnosticRow("用户反馈", "保留旧包", Paint("#16A36A"), "旧版本包保存在归档里，发现问题可以回退对比。", 9));
            release.Child = releaseStack;
            panel.Children.Add(release);
            return page;
        }
    }
}
