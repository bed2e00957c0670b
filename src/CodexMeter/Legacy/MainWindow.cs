/*
 * Builds the main desktop window. It has a fixed sidebar of navigation buttons and a content area
 * that Render discards and rebuilds from scratch whenever the page, the cost tab or the data
 * changes. Data comes from a background ReadAll on the reader and reaches Refresh on the UI
 * thread, which stores it in the shared _data snapshot. Refresh then pushes it to the mobile
 * server, cloud sync and automation manager before drawing the current page. A 30-second
 * DispatcherTimer repeats Refresh after the Loaded handler has started the helper services. Page
 * builders assume _data is non-null, and Render ensures this by showing a loading placeholder
 * until the first read succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CodexMeter
{
    internal sealed class MainWindow : Window
    {
        /// <summary>
        /// Prices in US dollars per one million tokens, used only by EstimateUsd. The pricing cards
        /// and hint lines repeat these figures as literal text, so changing a rate here does not
        /// change what those labels say.
        /// </summary>
        private const double InputUsdPerMillion = 5.00;
        private const double CachedInputUsdPerMillion = 0.50;
        private const double OutputUsdPerMillion = 30.00;
        /// <summary>
        /// Fixed factor applied to the dollar estimate to fill the second price column. It is also
        /// printed with four decimals in the pricing and settings cards.
        /// </summary>
        private const double UsdToCny = 6.7916;
        /// <summary>
        /// Helper services are created once per window. The Loaded handler starts the mobile and
        /// API servers, and the Closed handler disposes them together with the tunnel.
        /// </summary>
        private readonly CodexReader _reader;
        private readonly MobileServer _mobile;
        private readonly ApiProxyServer _apiProxy;
        private readonly CloudflareTunnel _tunnel;
        private readonly CloudSyncClient _cloud;
        private readonly AutomationManager _automation;
        /// <summary>
        /// _content is the right-hand host whose single child Render replaces each time. _status is
        /// the sidebar line where Refresh writes progress, counts and errors.
        /// </summary>
        private readonly Grid _content;
        private readonly TextBlock _status;
        /// <summary>
        /// Navigation buttons in creation order; each Tag holds the page index that SelectNav
        /// compares with _page.
        /// </summary>
        private readonly List<Button> _nav;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Latest snapshot from the reader. It is null until the first successful read and is
        /// replaced as a whole on later ones, so a failed read leaves the previous data on screen.
        /// </summary>
        private UsageSnapshot _data;
        /// <summary>
        /// _page selects the builder in CurrentPage (1 to 5 for the other pages, anything else the
        /// overview). _costRange selects the cost tab: 0 today, 1 last seven days, 2 this month,
        /// anything else the full history.
        /// </summary>
        private int _page;
        private int _costRange;
        /// <summary>
        /// Set while a background read is in flight, so a timer tick or refresh click during a slow
        /// read does not start a second one.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Shared palette, parsed once from hex strings through Paint.
        /// </summary>
        private static readonly Brush Bg = Paint("#F6F6FA"), CardBg = Paint("#FFFFFF"), Text = Paint("#191922"), Muted = Paint("#747481"), Line = Paint("#E7E6EE"), Primary = Paint("#6D5CE7"), PrimarySoft = Paint("#ECE9FF");

        public MainWindow()
        {
            // _costRange starts at 3, so the cost card first opens on the full-history tab.
            _reader = new CodexReader(); _mobile = new MobileServer(17846); _apiProxy = new ApiProxyServer(); _tunnel = new CloudflareTunnel(); _cloud = new CloudSyncClient(); _automation = new AutomationManager(); _content = new Grid(); _status = new TextBlock(); _nav = new List<Button>(); _timer = new DispatcherTimer(); _costRange = 3;
            Title = "Token用量助手"; Width = 1180; Height = 760; MinWidth = 880; MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen; Background = Bg; Foreground = Text;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            // Shell runs after _content, _status and _nav exist, because the sidebar and content
            // column attach those same instances.
            Content = Shell();
            // Startup order matters. The handler loads automation settings, then gives the cloud
            // endpoint and token to the mobile server before starting it, then starts the servers.
            // Next it reads once immediately, and only then begins repeating the read every 30
            // seconds.
            Loaded += (s, e) => { _automation.Load(); _mobile.SetCloudConfig(_cloud.Endpoint, _cloud.Token); _mobile.Start(); _apiProxy.Start(); Refresh(); _timer.Interval = TimeSpan.FromSeconds(30); _timer.Tick += (x, y) => Refresh(); _timer.Start(); };
            // The timer is stopped first so no further Refresh is scheduled while the tunnel and
            // servers are being disposed.
            Closed += (s, e) => { _timer.Stop(); _tunnel.Dispose(); _mobile.Dispose(); _apiProxy.Dispose(); };
        }

        /// <summary>
        /// Two-column layout: a fixed 216-pixel sidebar with a right border, and a star-sized
        /// column holding _content, which Render fills.
        /// </summary>
        private UIElement Shell()
        {
            Grid root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(216) });
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.Children.Add(new Border { Background = Brushes.White, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = Sidebar() });
            Grid.SetColumn(_content, 1); root.Children.Add(_content); return root;
        }

        private UIElement Sidebar()
        {
            // The status text is docked to the bottom and added before the navigation stack. A
            // DockPanel gives its last child the remaining space, so adding the stack last lets it
            // fill everything above the status line.
            DockPanel panel = new DockPanel { Margin = new Thickness(18, 24, 18, 18) };
            _status.Foreground = Muted; _status.FontSize = 11; _status.TextWrapping = TextWrapping.Wrap; _status.Margin = new Thickness(8, 8, 8, 0);
            DockPanel.SetDock(_status, Dock.Bottom); panel.Children.Add(_status);

            StackPanel stack = new StackPanel();
            StackPanel brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 26) };
            brand.Children.Add(new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(16), Background = Primary, Child = CenterText("T", 22, Brushes.White, FontWeights.Bold) });
            StackPanel brandText = new StackPanel { Margin = new Thickness(12, 4, 0, 0) };
            brandText.Children.Add(new TextBlock { Text = "Token用量助手", FontWeight = FontWeights.Bold, FontSize = 16 });
            brandText.Children.Add(new TextBlock { Text = "AI Agent 用量监控", Foreground = Muted, FontSize = 10, Margin = new Thickness(0, 2, 0, 0) });
            brand.Children.Add(brandText); stack.Children.Add(brand);
            stack.Children.Add(new TextBlock { Text = "功能区", Foreground = Muted, FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 8) });
            // These page numbers must match the indices tested in CurrentPage; an unmatched index
            // falls back to the overview.
            stack.Children.Add(NavButton("▦   用量概览", 0));
            stack.Children.Add(NavButton("☵   会话明细", 1));
            stack.Children.Add(NavButton("$   价值分析", 2));
            stack.Children.Add(NavButton("▣   网页演示", 3));
            stack.Children.Add(NavButton("◉   数据源", 4));
            stack.Children.Add(NavButton("⚙   设置", 5));
            Border features = new Border { Background = Paint("#F7F6FF"), BorderBrush = Paint("#E5E0FF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(14), Margin = new Thickness(0, 20, 0, 0) };
            StackPanel featureStack = new StackPanel();
            featureStack.Children.Add(new TextBlock { Text = "快捷能力", FontWeight = FontWeights.SemiBold, FontSize = 13, Foreground = Paint("#4E3FC0") });
            featureStack.Children.Add(new TextBlock { Text = "API代理 · 数据源中心 · 近7天价值 · 云同步", Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            features.Child = featureStack; stack.Children.Add(features);
            // SelectNav runs once all buttons exist, so the starting page 0 is highlighted before
            // any click.
            panel.Children.Add(stack); SelectNav(); return panel;
        }

        private Button NavButton(string label, int page)
        {
            // Tag carries the page index, so both the click handler and SelectNav read it back
            // from the button itself.
            Button button = new Button { Content = label, Tag = page, Height = 46, Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(15, 0, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Left, BorderThickness = new Thickness(0), FontSize = 14, Cursor = Cursors.Hand };
            // A click switches the page, restyles every button and rebuilds the content area. The
            // button adds itself to _nav so SelectNav can reach it.
            button.Click += (s, e) => { _page = (int)button.Tag; SelectNav(); Render(); }; _nav.Add(button); return button;
        }
        /// <summary>
        /// The button whose Tag equals _page gets the soft highlight, accent color and semibold
        /// weight; all others become transparent and muted.
        /// </summary>
        private void SelectNav() { foreach (Button button in _nav) { bool active = (int)button.Tag == _page; button.Background = active ? PrimarySoft : Brushes.Transparent; button.Foreground = active ? Paint("#4E3FC0") : Muted; button.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal; } }

        /// <summary>
        /// Reads on a thread-pool task and continues on the scheduler taken from the caller's
        /// synchronization context, so the continuation can touch controls. The Loaded handler, the
        /// DispatcherTimer tick and the header refresh button all call it from the UI thread.
        /// </summary>
        private void Refresh()
        {
            // Returns at once while a read is running. The flag is cleared only in the
            // continuation, on both the success and the failure path.
            if (_loading) return; _loading = true; _status.Text = "正在读取 Codex 数据…";
            System.Threading.Tasks.Task.Factory.StartNew(() => _reader.ReadAll()).ContinueWith(task =>
            {
                _loading = false;
                // On failure only the status line changes, and _data and the shown page keep the
                // last good snapshot. GetBaseException unwraps the task's AggregateException so
                // the innermost message is shown.
                if (task.IsFaulted) _status.Text = "读取失败\n" + task.Exception.GetBaseException().Message;
                else { _data = task.Result; _mobile.Update(_data); _cloud.TrySync(_data); _automation.Tick(_data); _status.Text = string.Format("已读取 {0} 个会话\n{1:HH:mm:ss} 更新", _data.Sessions.Count, _data.GeneratedAt); Render(); }
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Every page builder below reads _data without a null check, which is why a loading text
        /// is shown instead until the first read lands.
        /// </summary>
        private void Render() { _content.Children.Clear(); if (_data == null) _content.Children.Add(CenterText("正在加载…", 16, Muted, FontWeights.Normal)); else _content.Children.Add(CurrentPage()); }
        /// <summary>
        /// Any index other than 1 through 5 shows the overview.
        /// </summary>
        private UIElement CurrentPage() { if (_page == 1) return Sessions(); if (_page == 2) return ValueAnalysis(); if (_page == 3) return WebDemoPage(); if (_page == 4) return DataSources(); if (_page == 5) return Settings(); return Dashboard(); }

        /// <summary>
        /// Overview page, stacked top to bottom: four metric cards, the reading guide, the cost
        /// card, agent and today rankings, a 3:2 split of folder ranking and limits, and the five
        /// most recent sessions.
        /// </summary>
        private UIElement Dashboard()
        {
            ScrollViewer scroll = Page(); StackPanel panel = (StackPanel)scroll.Content; panel.Children.Add(Header("用量概览", "掌握每一次 AI Agent 消耗", true));
            Grid top = new Grid { Margin = new Thickness(0, 22, 0, 0) }; for (int i = 0; i < 4; i++) top.ColumnDefinitions.Add(new ColumnDefinition());
            Add(top, Metric("今日总消耗", _data.Today.Total, "ϟ", "#6D5CE7", "#EEEAFE"), 0); Add(top, Metric("累计输入（含缓存）", _data.Total.Input, "↘", "#3285F6", "#E8F2FF"), 1); Add(top, Metric("累计输出", _data.Total.Output, "↗", "#19A87A", "#E5F7F1"), 2); Add(top, Metric("其中缓存输入", _data.Total.CachedInput, "↻", "#E98A28", "#FFF2E3"), 3); panel.Children.Add(top);
            panel.Children.Add(UsageGuide());
            panel.Children.Add(CostEstimate());
            Border agents = Card(new Thickness(0, 18, 0, 0)); agents.Padding = new Thickness(20); agents.Child = Agents(); panel.Children.Add(agents);
            Border today = Card(new Thickness(0, 18, 0, 0)); today.Padding = new Thickness(20); today.Child = TodayProjects(); panel.Children.Add(today);
            Grid lower = new Grid { Margin = new Thickness(0, 18, 0, 0) }; lower.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) }); lower.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            Border projects = Card(new Thickness(0, 0, 9, 0)); projects.Padding = new Thickness(20); projects.Child = Projects(); lower.Children.Add(projects);
            Border limits = Card(new Thickness(9, 0, 0, 0)); limits.Padding = new Thickness(20); limits.Child = Limits(); Grid.SetColumn(limits, 1); lower.Children.Add(limits); panel.Children.Add(lower);
            Border recentSessions = Card(new Thickness(0, 18, 0, 0)); recentSessions.Padding = new Thickness(20); StackPanel rows = new StackPanel(); rows.Children.Add(SectionTitle("最近的 Agent 会话")); rows.Children.Add(Hint("每一行代表一次独立对话，同一文件夹可以有多次对话。"));
            // Only the first five sessions are shown, in the order the snapshot holds them; the
            // empty note appears when the list has none.
            foreach (SessionUsage session in _data.Sessions.Take(5)) rows.Children.Add(SessionRow(session)); if (_data.Sessions.Count == 0) rows.Children.Add(Empty("未发现 Codex Token 统计")); recentSessions.Child = rows; panel.Children.Add(recentSessions);
            return scroll;
        }

        private UIElement UsageGuide()
        {
            // Adds input and output only. Cached input is already counted inside Input, so adding
            // it again would count it twice, as the banner text warns.
            long combined = _data.Total.Input + _data.Total.Output;
            Border border = new Border { Background = PrimarySoft, CornerRadius = new CornerRadius(14), Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(16, 12, 16, 12) };
            border.Child = new TextBlock { Text = "怎么看：平时说的 Token 消耗 = 输入 + 输出。今天看“今日总消耗”；当前历史累计总消耗为 " + Number(combined) + " Token。缓存输入已经包含在累计输入中，不要再次相加。", Foreground = Paint("#4E3FC0"), FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            return border;
        }

        /// <summary>
        /// Cost card shared by the overview and value pages. It has a left column with title, range
        /// tabs, range note and pricing formula, then a dollar column and a yuan column.
        /// </summary>
        private UIElement CostEstimate()
        {
            TokenUsage usage = CostUsage(_costRange);
            double usd = EstimateUsd(usage);
            // Uncached input shown in the formula line, floored at zero.
            long paidInput = Math.Max(0, usage.Input - usage.CachedInput);
            string title = CostRangeTitle(_costRange) + " API 等价价值";

            Border card = Card(new Thickness(0, 18, 0, 0));
            card.Padding = new Thickness(20, 18, 20, 18);
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.45, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel left = new StackPanel();
            left.Children.Add(SectionTitle(title));
            left.Children.Add(Hint("按 GPT-5.5 标准 API 单价估算，不是 Codex 或 ChatGPT 的实际扣费。"));
            StackPanel tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 6) };
            tabs.Children.Add(CostTabButton("今日", 0));
            tabs.Children.Add(CostTabButton("近7天", 1));
            tabs.Children.Add(CostTabButton("本月", 2));
            tabs.Children.Add(CostTabButton("历史累计", 3));
            left.Children.Add(tabs);
            left.Children.Add(Hint(CostRangeNote(_costRange)));
            left.Children.Add(Hint("普通输入 " + Number(paidInput) + " × $5/百万 · 缓存输入 " + Number(usage.CachedInput) + " × $0.50/百万 · 输出 " + Number(usage.Output) + " × $30/百万"));
            grid.Children.Add(left);

            // Dollars use the invariant culture and yuan use zh-CN, both N2 with group separators.
            // Example: 2,000,000 input with 1,500,000 cached and 100,000 output gives $2.50 +
            // $0.75 + $3.00 = $6.25, and about ¥42.45 after multiplying by UsdToCny.
            UIElement usdBlock = PriceValue("美元", "$" + usd.ToString("N2", CultureInfo.InvariantCulture), CostRangeTitle(_costRange) + "估算");
            Grid.SetColumn(usdBlock, 1);
            grid.Children.Add(usdBlock);
            UIElement cnyBlock = PriceValue("人民币", "¥" + (usd * UsdToCny).ToString("N2", CultureInfo.GetCultureInfo("zh-CN")), "按 1 USD ≈ ¥" + UsdToCny.ToString("0.0000"));
            Grid.SetColumn(cnyBlock, 2);
            grid.Children.Add(cnyBlock);
            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Tab button for one cost range, highlighted when it is the current range. A click only
        /// changes _costRange and rebuilds the page; no new read starts, so all four tabs price the
        /// same snapshot.
        /// </summary>
        private Button CostTabButton(string label, int range)
        {
            Button button = SmallActionButton(label, _costRange == range);
            button.Margin = new Thickness(0, 0, 8, 0);
            button.Padding = new Thickness(12, 6, 12, 6);
            button.Click += (s, e) => { _costRange = range; Render(); };
            return button;
        }

        /// <summary>
        /// Today and full history come from the snapshot's own totals. The seven-day and month
        /// ranges are summed from the daily list using the local clock, not the snapshot time. On
        /// the 10th, range 1 covers the 4th to the 10th and range 2 the 1st to the 10th. On the
        /// 3rd, range 1 reaches into the previous month, which is why it can exceed range 2.
        /// </summary>
        private TokenUsage CostUsage(int range)
        {
            if (_data == null) return new TokenUsage();
            if (range == 0) return _data.Today.Clone();
            if (range == 1) return SumDaily(DateTime.Today.AddDays(-6), DateTime.Today);
            if (range == 2) return SumDaily(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today);
            return _data.Total.Clone();
        }

        /// <summary>
        /// Adds each daily entry whose calendar date lies between start and end, both ends
        /// included. Only dates are compared, so the time of day is ignored. A missing snapshot or
        /// daily list yields an all-zero usage.
        /// </summary>
        private TokenUsage SumDaily(DateTime start, DateTime end)
        {
            TokenUsage result = new TokenUsage();
            if (_data == null || _data.Daily == null) return result;
            foreach (DailyUsage item in _data.Daily)
            {
                DateTime day = item.Day.Date;
                if (day >= start.Date && day <= end.Date) result.Add(item.Usage);
            }
            return result;
        }

        /// <summary>
        /// Any value outside 0 to 2 is titled as the full history, matching the fallback in
        /// CostUsage and CostRangeNote.
        /// </summary>
        private static string CostRangeTitle(int range)
        {
            if (range == 0) return "今日";
            if (range == 1) return "近7天";
            if (range == 2) return "本月";
            return "历史累计";
        }

        private static string CostRangeNote(int range)
        {
            if (range == 0) return "统计今天 00:00 至当前读取时间的 Token 价值。";
            if (range == 1) return "统计最近 7 天（今天 + 前 6 天）的 Token 价值，可能跨月，所以可能大于本月。";
            if (range == 2) return "统计本月 1 日至当前读取时间的 Token 价值。";
            return "统计当前本机已读取到的全部历史 Token 价值。";
        }

        /// <summary>
        /// Stacked label, large value and small hint, indented from the column to its left.
        /// </summary>
        private static UIElement PriceValue(string label, string value, string hint)
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(28, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock { Text = label, Foreground = Muted, FontSize = 12 });
            panel.Children.Add(new TextBlock { Text = value, FontSize = 24, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 0, 0) });
            panel.Children.Add(new TextBlock { Text = hint, Foreground = Muted, FontSize = 10, Margin = new Thickness(0, 2, 0, 0) });
            return panel;
        }

        /// <summary>
        /// Cached input is clamped to [0, Input] and the rest is billed at the normal input rate,
        /// so a cached count larger than the input never makes the paid part negative. Negative
        /// output counts as zero, and a null usage costs nothing.
        /// </summary>
        private static double EstimateUsd(TokenUsage usage)
        {
            if (usage == null) return 0;
            long cached = Math.Max(0, Math.Min(usage.Input, usage.CachedInput));
            long paidInput = Math.Max(0, usage.Input - cached);
            return paidInput / 1000000.0 * InputUsdPerMillion + cached / 1000000.0 * CachedInputUsdPerMillion + Math.Max(0, usage.Output) / 1000000.0 * OutputUsdPerMillion;
        }

        private UIElement Projects()
        {
            StackPanel panel = new StackPanel(); panel.Children.Add(SectionTitle("工作文件夹消耗排行")); panel.Children.Add(Hint("名称已自动美化；鼠标停留可查看原始文件夹名。"));
            // The bar maximum is the first row's total, but at least 1 so an all-zero list still
            // gives a valid range. Bars are relative to that first row, which is the largest only
            // when the snapshot lists folders in descending order.
            List<ProjectUsage> rows = _data.Projects.Take(6).ToList(); long max = rows.Count == 0 ? 1 : Math.Max(1, rows[0].Usage.Total);
            foreach (ProjectUsage row in rows)
            {
                Grid line = new Grid { Margin = new Thickness(0, 14, 0, 6) }; line.ColumnDefinitions.Add(new ColumnDefinition()); line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The visible text is the formatted folder name; the tooltip keeps the raw name.
                line.Children.Add(new TextBlock { Text = ProjectNameFormatter.Display(row.Name), FontWeight = FontWeights.SemiBold, ToolTip = "原始文件夹：" + row.Name });
                TextBlock total = new TextBlock { Text = Number(row.Usage.Total), FontWeight = FontWeights.SemiBold }; Grid.SetColumn(total, 1); line.Children.Add(total); panel.Children.Add(line);
                panel.Children.Add(new ProgressBar { Minimum = 0, Maximum = max, Value = row.Usage.Total, Height = 7, Foreground = Primary, Background = Paint("#ECEBF1"), BorderThickness = new Thickness(0) });
            }
            if (rows.Count == 0) panel.Children.Add(Empty("暂无项目数据"));
            return panel;
        }

        private UIElement TodayProjects()
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(SectionTitle("今日消耗排行"));
            panel.Children.Add(Hint("只统计今天新增的 Token，按工作文件夹从高到低排列；每日零点重新开始。"));
            // Up to ten of today's folders, with the same bar scaling as Projects, relative to the
            // first row.
            List<ProjectUsage> rows = _data.TodayProjects.Take(10).ToList(); long max = rows.Count == 0 ? 1 : Math.Max(1, rows[0].Usage.Total);
            int rank = 1;
            foreach (ProjectUsage row in rows)
            {
                Grid line = new Grid { Margin = new Thickness(0, 14, 0, 6) };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
                line.ColumnDefinitions.Add(new ColumnDefinition());
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Ranks 1 to 3 are drawn in the accent color, the rest muted.
                line.Children.Add(new TextBlock { Text = rank.ToString(), Foreground = rank <= 3 ? Primary : Muted, FontWeight = FontWeights.Bold });
                TextBlock name = new TextBlock { Text = ProjectNameFormatter.Display(row.Name), FontWeight = FontWeights.SemiBold, ToolTip = "原始文件夹：" + row.Name }; Grid.SetColumn(name, 1); line.Children.Add(name);
                TextBlock total = new TextBlock { Text = Number(row.Usage.Total), FontWeight = FontWeights.SemiBold }; Grid.SetColumn(total, 2); line.Children.Add(total);
                panel.Children.Add(line);
                panel.Children.Add(new ProgressBar { Minimum = 0, Maximum = max, Value = row.Usage.Total, Height = 7, Foreground = Primary, Background = Paint("#ECEBF1"), BorderThickness = new Thickness(0) });
                rank++;
            }
            if (rows.Count == 0) panel.Children.Add(Empty("今天还没有 Token 消耗"));
            return panel;
        }

        private UIElement Agents()
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(SectionTitle("Agent 消耗排行"));
            panel.Children.Add(Hint("按不同 AI 编程助手归类。当前已接入 Codex；Claude Code 等接入后会自动出现在这里。"));
            // Agents are sorted here by total tokens, so the first row is the largest and its
            // total sets the bar maximum.
            List<AgentUsage> rows = _data.Agents.OrderByDescending(item => item.Total.Total).Take(8).ToList();
            long max = rows.Count == 0 ? 1 : Math.Max(1, rows[0].Total.Total);
            foreach (AgentUsage row in rows)
            {
                // Falls back to the raw agent key when the display name is null, empty or
                // whitespace.
                string displayName = string.IsNullOrWhiteSpace(row.DisplayName) ? row.Agent : row.DisplayName;
                Grid line = new Grid { Margin = new Thickness(0, 14, 0, 6) }; line.ColumnDefinitions.Add(new ColumnDefinition()); line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.Children.Add(new TextBlock { Text = displayName + " · 今日 " + Number(row.Today.Total) + " · " + row.SessionCount + " 次会话", FontWeight = FontWeights.SemiBold, ToolTip = "Agent：" + row.Agent });
                TextBlock total = new TextBlock { Text = Number(row.Total.Total), FontWeight = FontWeights.SemiBold }; Grid.SetColumn(total, 1); line.Children.Add(total); panel.Children.Add(line);
                panel.Children.Add(new ProgressBar { Minimum = 0, Maximum = max, Value = row.Total.Total, Height = 7, Foreground = Primary, Background = Paint("#ECEBF1"), BorderThickness = new Thickness(0) });
            }
            if (rows.Count == 0) panel.Children.Add(Empty("暂无 Agent 数据"));
            return panel;
        }

        private UIElement Limits()
        {
            StackPanel panel = new StackPanel(); panel.Children.Add(SectionTitle("Codex 额度与本地用量"));
            panel.Children.Add(Hint("Token 数字来自本机记录；如果 Codex 记录里提供额度百分比，会显示已用/剩余。没有百分比时显示本地用量。"));
            // Shows when the limit data was observed. It adds a possibly-stale note once that time
            // is more than five minutes behind the local clock.
            if (_data.LimitObservedAt.HasValue) panel.Children.Add(Hint("数据时间：" + _data.LimitObservedAt.Value.ToString("M/d HH:mm:ss") + (DateTime.Now - _data.LimitObservedAt.Value > TimeSpan.FromMinutes(5) ? "（可能已过期，等待下一次 Codex 请求更新）" : "")));
            panel.Children.Add(LimitRow("5 小时额度", _data.PrimaryLimit));
            panel.Children.Add(LimitRow("每周额度", _data.SecondaryLimit));
            return panel;
        }

        private UIElement LimitRow(string title, RateWindow window)
        {
            // The reported percentage is clamped to 0..100. Exactly 0 counts as no percentage, so
            // the row switches to local token usage instead.
            double used = window == null ? 0 : Math.Max(0, Math.Min(100, window.UsedPercent));
            bool hasCodexPercent = used > 0;
            bool hasWindowUsage = window != null && window.WindowTokenUsage > 0;
            // With a percentage, the bar shows what is left, so 30 used gives 70. Without one, it
            // shows local consumption from LocalUsageProgress, so the bar's meaning flips from
            // remaining to consumed, as the note below explains.
            double remaining = hasCodexPercent ? Math.Max(0, 100 - used) : LocalUsageProgress(window);
            StackPanel row = new StackPanel { Margin = new Thickness(0, 25, 0, 0) };
            Grid line = new Grid(); line.ColumnDefinitions.Add(new ColumnDefinition()); line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
            // Three states drive every text in this row: a reported percentage, local window usage
            // only, or nothing at all.
            string percentageText = hasCodexPercent ? RemainingLabel(remaining, window == null ? null : window.ResetsAt) : (hasWindowUsage ? "以 Codex 为准" : "暂无数据");
            TextBlock percentage = new TextBlock { Text = percentageText, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap }; Grid.SetColumn(percentage, 1); line.Children.Add(percentage); row.Children.Add(line);
            row.Children.Add(new ProgressBar { Minimum = 0, Maximum = 100, Value = remaining, Height = 9, Foreground = Primary, Background = Paint("#ECEBF1"), BorderThickness = new Thickness(0), Margin = new Thickness(0, 10, 0, 8) });
            row.Children.Add(new TextBlock { Text = hasCodexPercent ? "剩余约 " + remaining.ToString("0") + "% · " + CodexResetText(window == null ? null : window.ResetsAt) : (hasWindowUsage ? LocalWindowLabel(window) + "已记录约 " + Number(window.WindowTokenUsage) + " Token" : "等待下一次 Codex 使用记录更新"), Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(new TextBlock { Text = hasCodexPercent ? ((window != null && window.EstimatedRemainingTokens.HasValue) ? "预计剩余约 " + Number(window.EstimatedRemainingTokens.Value) + " Token（按近期消耗反推）" : "预计剩余 Token：暂无足够数据估算") : (hasWindowUsage ? "刻度条表示本地 Token 消耗，不代表套餐剩余；套餐百分比和恢复时间以 Codex 页面为准。" : "产生新的 Codex 请求后会自动更新。"), Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            return row;
        }

        /// <summary>
        /// Scales a window's local token count against LocalDisplayReference and clamps the result
        /// to 100. Non-zero results under 4 are raised to 4 so small usage stays visible. For
        /// example, 25,000 tokens in a 300-minute window gives 2.5, shown as 4, while 600,000 gives
        /// 60.
        /// </summary>
        private static double LocalUsageProgress(RateWindow window)
        {
            if (window == null || window.WindowTokenUsage <= 0) return 0;
            double reference = LocalDisplayReference(window);
            double percentage = window.WindowTokenUsage * 100.0 / reference;
            if (percentage > 0 && percentage < 4) percentage = 4;
            return Math.Max(0, Math.Min(100, percentage));
        }

        /// <summary>
        /// Reference counts for the local bar. The 300- and 10080-minute windows have fixed values.
        /// Other windows of a day or more scale 50,000,000 per day, so 2880 minutes gives
        /// 100,000,000. Shorter windows scale 1,000,000 per 300 minutes but never drop below
        /// 1,000,000, so 60 minutes still gives 1,000,000.
        /// </summary>
        private static double LocalDisplayReference(RateWindow window)
        {
            if (window == null) return 1000000;
            if (window.WindowMinutes == 300) return 1000000;
            if (window.WindowMinutes == 10080) return 500000000;
            if (window.WindowMinutes >= 1440) return 50000000 * Math.Max(1, window.WindowMinutes / 1440.0);
            return 1000000 * Math.Max(1, window.WindowMinutes / 300.0);
        }

        /// <summary>
        /// Whole-number percentage, followed by the reset text when one exists.
        /// </summary>
        private static string RemainingLabel(double remainingPercent, DateTime? resetsAt) { string reset = CodexResetText(resetsAt); return remainingPercent.ToString("0") + "%" + (string.IsNullOrEmpty(reset) ? "" : "  " + reset); }
        /// <summary>
        /// A reset later today shows only the time; any other day shows month and day.
        /// </summary>
        private static string CodexResetText(DateTime? resetsAt) { if (!resetsAt.HasValue) return ""; DateTime at = resetsAt.Value; return at.Date == DateTime.Today ? at.ToString("HH:mm") : at.ToString("M月d日"); }
        /// <summary>
        /// Integer division truncates the window length, so 90 minutes reads as one hour and 4320
        /// minutes as three days. The 300- and 10080-minute windows get their own fixed labels
        /// first.
        /// </summary>
        private static string LocalWindowLabel(RateWindow window) { if (window == null) return "本地窗口"; if (window.WindowMinutes == 300) return "近 5 小时"; if (window.WindowMinutes == 10080) return "近 7 天"; if (window.WindowMinutes >= 1440) return "近 " + (window.WindowMinutes / 1440) + " 天"; if (window.WindowMinutes >= 60) return "近 " + (window.WindowMinutes / 60) + " 小时"; return "近 " + window.WindowMinutes + " 分钟"; }

        private UIElement ValueAnalysis()
        {
            ScrollViewer scroll = Page(); StackPanel panel = (StackPanel)scroll.Content;
            panel.Children.Add(Header("价值分析", "按今日、近7天、本月和历史累计查看 Token API 等价价值", true));
            // The same cost card as the overview; because _costRange is a field, the selected tab
            // carries over between the two pages.
            panel.Children.Add(CostEstimate());

            Border pricing = Card(new Thickness(0, 18, 0, 0));
            pricing.Padding = new Thickness(20);
            StackPanel pricingStack = new StackPanel();
            pricingStack.Children.Add(SectionTitle("价格口径"));
            pricingStack.Children.Add(Setting("普通输入", "$5 / 百万 Token"));
            pricingStack.Children.Add(Setting("缓存输入", "$0.50 / 百万 Token"));
            pricingStack.Children.Add(Setting("输出", "$30 / 百万 Token"));
            pricingStack.Children.Add(Setting("人民币汇率", "1 USD ≈ ¥" + UsdToCny.ToString("0.0000") + "（离线估算）"));
            pricingStack.Children.Add(Hint("这是 API 等价价值，用于理解消耗规模；不是 Codex、ChatGPT 或其他平台的实际账单。"));
            pricing.Child = pricingStack;
            panel.Children.Add(pricing);

            Border notes = Card(new Thickness(0, 18, 0, 0));
            notes.Padding = new Thickness(20);
            StackPanel notesStack = new StackPanel();
            notesStack.Children.Add(SectionTitle("可以怎么用"));
            notesStack.Children.Add(Setting("每天", "看当天消耗是否异常，适合睡前日报和飞书推送。"));
            notesStack.Children.Add(Setting("近7天", "看最近 7 天工作强度；这个范围可能跨月。"));
            notesStack.Children.Add(Setting("每月", "适合做月度复盘和预算估算。"));
            notesStack.Children.Add(Setting("历史累计", "适合展示长期使用规模。"));
            notes.Child = notesStack;
            panel.Children.Add(notes);
            return scroll;
        }

        /// <summary>
        /// Fixed page of link and talking-point rows that reads no snapshot data.
        /// </summary>
        private UIElement WebDemoPage()
        {
            ScrollViewer scroll = Page(); StackPanel panel = (StackPanel)scroll.Content;
            panel.Children.Add(Header("网页演示", "用于给用户介绍产品、隐私政策和数据删除方式", false));
            Border links = Card(new Thickness(0, 22, 0, 0));
            links.Padding = new Thickness(20);
            StackPanel stack = new StackPanel();
            stack.Children.Add(SectionTitle("演示网页"));
            stack.Children.Add(Setting("在线首页", "https://usage-assistant-demo.example/"));
            stack.Children.Add(Setting("交互演示", "https://usage-assistant-demo.example/demo"));
            stack.Children.Add(Setting("隐私政策", "https://usage-assistant-demo.example/privacy"));
            stack.Children.Add(Setting("用户协议", "https://usage-assistant-demo.example/terms"));
            stack.Children.Add(Setting("数据删除", "https://usage-assistant-demo.example/deletion"));
            stack.Children.Add(Setting("支持页面", "https://usage-assistant-demo.example/support"));
            stack.Children.Add(Hint("这些链接可以直接用于应用商店资料、用户介绍和内测说明。Cloudflare Pages 会把 .html 地址自动跳转到无后缀地址。"));
            links.Child = stack;
            panel.Children.Add(links);

            Border pitch = Card(new Thickness(0, 18, 0, 0));
            pitch.Padding = new Thickness(20);
            StackPanel pitchStack = new StackPanel();
            pitchStack.Children.Add(SectionTitle("介绍话术"));
            pitchStack.Children.Add(Setting("第一步", "说明它不是官方工具，而是独立的 Token 用量监控助手。"));
            pitchStack.Children.Add(Setting("第二步", "展示今日、近7天、本月和历史累计 API 等价价值。"));
            pitchStack.Children.Add(Setting("第三步", "展示 Agent 排行、项目排行和手机端云同步。"));
            pitchStack.Children.Add(Setting("第四步", "说明 summary-only：不上传提示词、回复、源码、登录凭据或 API Key。"));
            pitchStack.Children.Add(Setting("第五步", "展示数据删除页面和支持页面，降低用户顾虑。"));
            pitch.Child = pitchStack;
            panel.Children.Add(pitch);

            return scroll;
        }

        private UIElement Sessions()
        {
            ScrollViewer scroll = Page(); StackPanel panel = (StackPanel)scroll.Content;
            panel.Children.Add(Header("Agent 会话记录", _data.Sessions.Count + " 次独立会话；同一文件夹可能重复出现", true));
            StackPanel sessions = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
            // At most 200 sessions get a card each, while the header count covers all of them.
            foreach (SessionUsage session in _data.Sessions.Take(200)) { Border card = Card(new Thickness(0, 0, 0, 10)); card.Padding = new Thickness(18, 14, 18, 14); card.Child = SessionRow(session); sessions.Children.Add(card); }
            if (_data.Sessions.Count == 0) sessions.Children.Add(Empty("未发现包含 Token 统计的会话"));
            panel.Children.Add(sessions); return scroll;
        }

        /// <summary>
        /// Rebuilt from current state on every Render: reader location, scan counts, proxy and
        /// mobile status, cloud sync, agents, automation and its editor, privacy and about. Since
        /// Render runs after each refresh and each save, the status rows show the latest values.
        /// </summary>
        private UIElement Settings()
        {
            ScrollViewer scroll = Page(); StackPanel panel = (StackPanel)scroll.Content; panel.Children.Add(Header("设置", "数据源与隐私", false));
            Border source = Card(new Thickness(0, 22, 0, 0)); source.Padding = new Thickness(20); StackPanel stack = new StackPanel(); stack.Children.Add(SectionTitle("本地数据源")); stack.Children.Add(Setting("Codex 数据目录", _reader.CodexHome)); stack.Children.Add(Setting("自动刷新", "每 30 秒；未变化文件使用内存缓存")); stack.Children.Add(Setting("数据更新时间", _data.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss")));
            stack.Children.Add(Setting("本次扫描", _data.FilesRead + " 个读取，" + _data.FilesCached + " 个命中缓存"));
            stack.Children.Add(Setting("API 代理", _apiProxy.IsRunning ? "已启动：" + _apiProxy.LocalBaseUrl : "启动失败：" + _apiProxy.ErrorMessage));
            source.Child = stack; panel.Children.Add(source);

            Border value = Card(new Thickness(0, 18, 0, 0));
            value.Padding = new Thickness(20);
            StackPanel valueStack = new StackPanel();
            valueStack.Children.Add(SectionTitle("价值估算标准"));
            valueStack.Children.Add(Setting("价格模型", "GPT-5.5 标准 API（单次上下文低于 272K）"));
            valueStack.Children.Add(Setting("Token 单价", "普通输入 $5、缓存输入 $0.50、输出 $30 / 百万 Token"));
            valueStack.Children.Add(Setting("换算汇率", "1 USD ≈ ¥" + UsdToCny.ToString("0.0000") + "（离线估算）"));
            valueStack.Children.Add(Hint("此数值仅用于理解 Token 的 API 等价价值，不代表实际账单或套餐费用。"));
            value.Child = valueStack;
            panel.Children.Add(value);

            Border mobile = Card(new Thickness(0, 18, 0, 0)); mobile.Padding = new Thickness(20);
            StackPanel mobileStack = new StackPanel();
            mobileStack.Children.Add(SectionTitle("手机端连接"));
            mobileStack.Children.Add(Hint("手机与电脑连接同一个 Wi-Fi，然后在手机浏览器打开下面地址。"));
            mobileStack.Children.Add(Setting("手机访问地址", _mobile.LocalAddress));
            mobileStack.Children.Add(Setting("6 位配对码", _mobile.PairingCode));
            mobileStack.Children.Add(Setting("服务状态", _mobile.IsRunning ? "已启动" : "启动失败：" + _mobile.ErrorMessage));
            mobileStack.Children.Add(Hint("第一次访问时，Windows 可能询问防火墙权限，只允许专用网络即可。"));
            mobile.Child = mobileStack;
            panel.Children.Add(mobile);

            Border cloud = Card(new Thickness(0, 18, 0, 0)); cloud.Padding = new Thickness(20);
            StackPanel cloudStack = new StackPanel();
            cloudStack.Children.Add(SectionTitle("云端同步"));
            cloudStack.Children.Add(Setting("状态", _cloud.StatusText));
            cloudStack.Children.Add(Setting("上传频率", "每 2 分钟上传一次安全统计快照"));
            cloudStack.Children.Add(Setting("云端地址", _cloud.IsConfigured ? _cloud.Endpoint : "部署后自动生成"));
            cloudStack.Children.Add(Setting("手机读取规则", "优先连接电脑；连接不到时读取云端最后一次同步数据"));
            cloudStack.Children.Add(Hint("电脑关机后，手机仍可查看最后一次成功同步的数据；云端只保存统计数字，不上传对话正文或代码内容。"));
            cloud.Child = cloudStack;
            panel.Children.Add(cloud);

            Border agents = Card(new Thickness(0, 18, 0, 0)); agents.Padding = new Thickness(20);
            StackPanel agentStack = new StackPanel();
            agentStack.Children.Add(SectionTitle("Agent 支持"));
            // Joins the snapshot's agent names, using the agent key when a display name is null;
            // with no agents it shows a fixed default.
            string activeAgents = _data != null && _data.Agents.Count > 0 ? string.Join("、", _data.Agents.Select(item => item.DisplayName ?? item.Agent).ToArray()) : "Codex";
            agentStack.Children.Add(Setting("当前已接入", activeAgents));
            agentStack.Children.Add(Setting("数据结构", "已升级为多 Agent 通用格式"));
            agentStack.Children.Add(Setting("Claude Code", "读取器已内置；检测到本机用量记录后会自动显示"));
            agentStack.Children.Add(Setting("下一步", "继续验证 Claude Code，并补 Gemini CLI 等更多 Agent 读取器"));
            agentStack.Children.Add(Hint("后续新增 Agent 时会增加独立读取器，不会再把不同来源的数据混在一起。"));
            agents.Child = agentStack;
            panel.Children.Add(agents);

            Border automation = Card(new Thickness(0, 18, 0, 0)); automation.Padding = new Thickness(20);
            StackPanel automationStack = new StackPanel();
            automationStack.Children.Add(SectionTitle("工作预热、晚报与飞书"));
            // These rows read the automation settings directly, so edits saved in FeishuEditor
            // appear after the Render that follows the save.
            automationStack.Children.Add(Setting("上班前预热", _automation.Settings.PreheatEnabled ? _automation.Settings.PreheatTime + " 自动打开 Codex 并检查额度" : "未启用"));
            automationStack.Children.Add(Setting("晚间日报", _automation.Settings.NightlyReportEnabled ? _automation.Settings.NightlyReportTime + " 生成今日 Token 总结" : "未启用"));
            automationStack.Children.Add(Setting("飞书状态", _automation.FeishuConfigured ? "已配置机器人 Webhook" : "未配置；粘贴 Webhook 后可推送"));
            automationStack.Children.Add(Setting("飞书加签", _automation.FeishuSigned ? "已启用" : "未启用；普通机器人可留空"));
            automationStack.Children.Add(Setting("后台计划", "自动创建 Windows 当前用户计划任务；允许电池运行，系统支持时尝试唤醒电脑"));
            automationStack.Children.Add(Setting("运行状态", _automation.StatusText));
            automationStack.Children.Add(Hint("预热不会自动发送 Codex 请求，也不会额外消耗 Token；它只负责打开 Codex、检查额度并提醒。"));
            automationStack.Children.Add(Hint("限制说明：电脑关机或未登录 Windows 不会执行；睡眠时会尝试唤醒，但是否成功取决于 Windows 电源设置和硬件支持。安卓端只负责查看数据。"));
            automationStack.Children.Add(FeishuEditor());
            automation.Child = automationStack; panel.Children.Add(automation);

            Border privacy = Card(new Thickness(0, 18, 0, 0)); privacy.Padding = new Thickness(20); StackPanel privacyStack = new StackPanel(); privacyStack.Children.Add(SectionTitle("隐私")); privacyStack.Children.Add(Setting("只读模式", "不修改任何 Codex 文件")); privacyStack.Children.Add(Setting("不会读取", "auth.json、提示词、回复正文、项目文件")); privacyStack.Children.Add(Setting("手机同步", _cloud.IsConfigured ? "已启用；同步统计数字、Agent 名称、模型名称和文件夹展示名" : "等待云端部署")); privacy.Child = privacyStack; panel.Children.Add(privacy);

            Border about = Card(new Thickness(0, 18, 0, 0)); about.Padding = new Thickness(20);
            StackPanel aboutStack = new StackPanel();
            aboutStack.Children.Add(SectionTitle("关于软件"));
            aboutStack.Children.Add(Setting("软件名称", "Token用量助手"));
            aboutStack.Children.Add(Setting("版本", "1.31.0"));
            aboutStack.Children.Add(Setting("开发者", "示例开发者"));
            aboutStack.Children.Add(Setting("工作室", "示例工作坊（Sample Lab）"));
            aboutStack.Children.Add(Setting("开发方式", "AI 辅助开发"));
            aboutStack.Children.Add(Setting("发行方式", "商用准备版 / 内测"));
            aboutStack.Children.Add(Setting("商用状态", "还未正式上架；已开始按正式软件标准整理"));
            aboutStack.Children.Add(Hint("独立个人项目，用于查看 Codex 用量；与 OpenAI 无隶属关系，也不代表 OpenAI 官方产品。"));
            about.Child = aboutStack;
            panel.Children.Add(about);
            return scroll;
        }

        private UIElement FeishuEditor()
        {
            StackPanel stack = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            // The four boxes start from the current settings; their text is read back only when a
            // button is clicked.
            TextBox preheat = FormBox(stack, "上班前预热时间", _automation.Settings.PreheatTime, "格式为 HH:mm，例如 08:30。电脑需开机并已登录。 ");
            TextBox nightly = FormBox(stack, "晚间日报时间", _automation.Settings.NightlyReportTime, "格式为 HH:mm，例如 22:30。到点后会读取最新统计并推送。 ");
            TextBox webhook = FormBox(stack, "飞书机器人 Webhook", _automation.Settings.FeishuWebhookUrl, "飞书群 → 添加机器人 → 自定义机器人 → 复制 Webhook。 ");
            TextBox secret = FormBox(stack, "飞书加签密钥（可选）", _automation.Settings.FeishuSecret, "如果机器人开启了签名校验，把 Secret 粘贴到这里；未开启可留空。 ");
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            Button save = SmallActionButton("保存自动化设置", true);
            // Copies the trimmed box texts into the settings, saves them, then re-creates the
            // scheduled tasks so new times take effect. Any exception from these steps is shown in
            // a message box rather than escaping the handler. Render then refreshes the status
            // rows.
            save.Click += (s, e) => { try { _automation.Settings.PreheatTime = preheat.Text.Trim(); _automation.Settings.NightlyReportTime = nightly.Text.Trim(); _automation.Settings.FeishuWebhookUrl = webhook.Text.Trim(); _automation.Settings.FeishuSecret = secret.Text.Trim(); _automation.Save(); _automation.EnsureScheduledTasks(true); MessageBox.Show("自动化设置已保存，Windows 计划任务会按新时间执行，并已允许电池运行/尝试唤醒电脑。", "Token用量助手"); Render(); } catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message, "Token用量助手"); } };
            buttons.Children.Add(save);
            // Saves the same four fields first so the test uses what is typed, then shows the text
            // SendTest returns for the current snapshot. Unlike save, it leaves the scheduled
            // tasks alone.
            Button test = SmallActionButton("发送飞书测试", false); test.Margin = new Thickness(10, 0, 0, 0); test.Click += (s, e) => { _automation.Settings.PreheatTime = preheat.Text.Trim(); _automation.Settings.NightlyReportTime = nightly.Text.Trim(); _automation.Settings.FeishuWebhookUrl = webhook.Text.Trim(); _automation.Settings.FeishuSecret = secret.Text.Trim(); _automation.Save(); MessageBox.Show(_automation.SendTest(_data), "Token用量助手"); Render(); };
            buttons.Children.Add(test);
            Button folder = SmallActionButton("打开配置文件夹", false); folder.Margin = new Thickness(10, 0, 0, 0); folder.Click += (s, e) => _automation.OpenConfigFolder();
            buttons.Children.Add(folder);
            stack.Children.Add(buttons);
            stack.Children.Add(Hint("飞书支持普通 Webhook 和加签 Webhook。若发送测试失败，先检查机器人是否限制关键词、签名或 IP 白名单。"));
            return stack;
        }

        /// <summary>
        /// Appends a label, input box and hint to the given panel and returns the box for later
        /// reading. The tip serves as both the tooltip and the visible hint.
        /// </summary>
        private TextBox FormBox(StackPanel panel, string label, string value, string tip)
        {
            panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0) });
            TextBox box = new TextBox { Text = value, Height = 34, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 6, 10, 6), BorderBrush = Line, ToolTip = tip };
            panel.Children.Add(box);
            panel.Children.Add(Hint(tip));
            return box;
        }

        /// <summary>
        /// Primary buttons get the accent fill with white text; the others use the soft background
        /// with accent text.
        /// </summary>
        private static Button SmallActionButton(string label, bool primary)
        {
            return new Button { Content = label, Background = primary ? Primary : PrimarySoft, Foreground = primary ? Brushes.White : Paint("#4E3FC0"), BorderThickness = new Thickness(0), Padding = new Thickness(14, 7, 14, 7), FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand };
        }

        /// <summary>
        /// Label and value row with a fixed 145-pixel label column; long values wrap in the second
        /// column.
        /// </summary>
        private UIElement Setting(string label, string value) { Grid grid = new Grid { Margin = new Thickness(0, 15, 0, 0) }; grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(145) }); grid.ColumnDefinitions.Add(new ColumnDefinition()); grid.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold }); TextBlock item = new TextBlock { Text = value, Foreground = Muted, TextWrapping = TextWrapping.Wrap }; Grid.SetColumn(item, 1); grid.Children.Add(item); return grid; }
        /// <summary>
        /// Title and subtitle, plus an optional refresh button wired to Refresh, which ignores
        /// clicks while a read is running.
        /// </summary>
        private UIElement Header(string title, string subtitle, bool refresh) { Grid head = new Grid(); head.ColumnDefinitions.Add(new ColumnDefinition()); head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); StackPanel text = new StackPanel(); text.Children.Add(new TextBlock { Text = title, FontSize = 28, FontWeight = FontWeights.Bold }); text.Children.Add(new TextBlock { Text = subtitle, Foreground = Muted, FontSize = 13, Margin = new Thickness(0, 5, 0, 0) }); head.Children.Add(text); if (refresh) { Button button = new Button { Content = "↻  刷新", Background = PrimarySoft, Foreground = Paint("#4E3FC0"), BorderThickness = new Thickness(0), Padding = new Thickness(16, 9, 16, 9), FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand }; button.Click += (s, e) => Refresh(); Grid.SetColumn(button, 1); head.Children.Add(button); } return head; }
        /// <summary>
        /// The large text uses the compact Number format, while the tooltip gives the exact count
        /// with group separators in the current culture.
        /// </summary>
        private Border Metric(string label, long rawValue, string icon, string color, string soft) { Border card = Card(new Thickness(0, 0, 14, 0)); card.Padding = new Thickness(16); StackPanel row = new StackPanel { Orientation = Orientation.Horizontal }; row.Children.Add(new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(13), Background = Paint(soft), Child = CenterText(icon, 20, Paint(color), FontWeights.Normal) }); StackPanel text = new StackPanel { Margin = new Thickness(13, 1, 0, 0) }; text.Children.Add(new TextBlock { Text = label, Foreground = Muted, FontSize = 12 }); text.Children.Add(new TextBlock { Text = Number(rawValue), ToolTip = rawValue.ToString("N0", CultureInfo.CurrentCulture) + " Token", FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 0, 0) }); row.Children.Add(text); card.Child = row; return card; }
        /// <summary>
        /// Callers cast Content back to StackPanel, so the content must stay a StackPanel.
        /// </summary>
        private static ScrollViewer Page() { return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new StackPanel { Margin = new Thickness(28, 26, 28, 40) } }; }
        private static Border Card(Thickness margin) { return new Border { Background = CardBg, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18), Margin = margin }; }
        private static TextBlock SectionTitle(string value) { return new TextBlock { Text = value, FontSize = 16, FontWeight = FontWeights.SemiBold }; }
        private static TextBlock Hint(string value) { return new TextBlock { Text = value, Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) }; }
        private static TextBlock Empty(string value) { return new TextBlock { Text = value, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(20) }; }
        private static TextBlock CenterText(string value, double size, Brush brush, FontWeight weight) { return new TextBlock { Text = value, FontSize = size, Foreground = brush, FontWeight = weight, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }; }
        private static void Add(Grid grid, UIElement element, int column) { Grid.SetColumn(element, column); grid.Children.Add(element); }
        /// <summary>
        /// Compact count in Chinese units at 100,000,000, 1,000,000, 10,000 and 1,000. Each of the
        /// first three steps uses two decimals below ten units and one at or above; the thousands
        /// step always uses one. So 123,456,789 becomes 1.23 of the largest unit, 45,678 becomes
        /// 4.57 of the 10,000 unit, and 999,999 rounds to 100.0 of it. Values under 1,000,
        /// including negatives, print as plain integers.
        /// </summary>
        private static string Number(long value) { if (value >= 100000000) return (value / 100000000.0).ToString(value >= 1000000000 ? "0.0" : "0.00") + "亿"; if (value >= 1000000) return (value / 1000000.0).ToString(value >= 10000000 ? "0.0" : "0.00") + "百万"; if (value >= 10000) return (value / 10000.0).ToString(value >= 100000 ? "0.0" : "0.00") + "万"; if (value >= 1000) return (value / 1000.0).ToString("0.0") + "千"; return value.ToString(CultureInfo.CurrentCulture); }
        private static string ShortId(string value) { if (string.IsNullOrEmpty(value)) return "未知"; return value.Length > 6 ? value.Substring(value.Length - 6) : value; }
        /// <summary>
        /// Parses a hex color string with BrushConverter; every call returns a new brush, including
        /// the inline colors built on each render.
        /// </summary>
        private static Brush Paint(string value) { return (Brush)new BrushConverter().ConvertFromString(value); }
    }
}
