/*
 * Builds the diagnostics, first-use guide, project cost report and alert panels of the main
 * window, and checks an online version manifest. CheckLatestVersion downloads JSON, compares its
 * Windows version with the local one, stores a status line in _latestCheckStatus, shows a message
 * box and then re-renders. The page builders only read shared window state (_data, _mobile,
 * _cloud, _automation, _apiProxy, _costRange) and return fresh WPF element trees. Every row and
 * step button navigates by writing a page index into _page and then calling SelectNav and Render.
 * BuildAlerts turns thresholds on _data into four-string arrays that AlertsPanel draws as rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CodexMeter
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Runs synchronously on the calling thread, so the UI waits for the download, which can
        /// take up to the 8-second timeouts set in DownloadText. Any failure in the download, the
        /// JSON parse or the comparison lands in the single catch, and Render(false) runs on both
        /// paths after the status is set.
        /// </summary>
        private void CheckLatestVersion()
        {
            try
            {
                // GetResponse throws a WebException for timeouts and non-success HTTP statuses,
                // which sends control to the catch block below.
                string json = DownloadText(LatestJsonUrl);
                var serializer = new JavaScriptSerializer();
                // Fields that are missing or null come back as "" from ReadMapString. A blank
                // windowsVersion normalizes to 0.0.0, which compares lower than a parseable local
                // version and so takes the last branch.
                var map = serializer.Deserialize<Dictionary<string, object>>(json);
                string windowsVersion = ReadMapString(map, "windowsVersion");
                string androidVersion = ReadMapString(map, "androidVersion");
                string releaseDate = ReadMapString(map, "releaseDate");
                string downloadUrl = ReadMapString(map, "downloadUrl");
                // Positive means the manifest is newer. For example, "v1.50.0" against "1.49.0"
                // normalizes to 1.50.0 and 1.49.0, and Version.CompareTo returns 1.
                int compare = CompareVersion(windowsVersion, WindowsVersion);

                if (compare > 0)
                {
                    _latestCheckStatus = "发现新版本：Windows v" + windowsVersion + "，Android v" + androidVersion + "，发布日期 " + releaseDate;
                    // The manifest's downloadUrl is used when it is present; a blank or whitespace
                    // value falls back to the DownloadUrl member.
                    MessageBox.Show(_latestCheckStatus + "\n\n" + "请打开下载页获取新版：\n" + (string.IsNullOrWhiteSpace(downloadUrl) ? DownloadUrl : downloadUrl), "Token用量助手");
                }
                else if (compare == 0)
                {
                    _latestCheckStatus = "当前已是官网最新版本：v1.49.0（检查时间 " + DateTime.Now.ToString("HH:mm:ss") + "）";
                    MessageBox.Show(_latestCheckStatus, "Token用量助手");
                }
                else
                {
                    _latestCheckStatus = "本机版本 v1.49.0 高于官网清单 v" + windowsVersion + "；可能是内测构建尚未发布。";
                    MessageBox.Show(_latestCheckStatus, "Token用量助手");
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept in the status, so the message box is the sole
                // place the user sees the failure.
                _latestCheckStatus = "检查失败：" + ex.Message;
                MessageBox.Show("未能连接官网版本清单。请稍后重试，或直接打开下载页查看。\n\n" + ex.Message, "Token用量助手");
            }
            // The view is rebuilt after _latestCheckStatus has been assigned on every branch,
            // including the failure branch.
            Render(false);
        }

        /// <summary>
        /// Returns the whole response body as one string. GetResponse is bounded by Timeout and
        /// each stream read by ReadWriteTimeout, both 8000 ms. The body is always decoded as UTF-8,
        /// whatever charset the server declares.
        /// </summary>
        private static string DownloadText(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "TokenUsageAssistant/" + WindowsVersion;
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns "" for a null map, a missing key or a null value. Other values are converted
        /// with the invariant culture, so a JSON number such as 1.5 becomes "1.5" and never "1,5".
        /// </summary>
        private static string ReadMapString(Dictionary<string, object> map, string key)
        {
            object value;
            if (map == null || !map.TryGetValue(key, out value) || value == null) return "";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns a positive number when online is newer than current. Version.TryParse accepts
        /// two to four numeric parts, so "1.49" and "1.49.0" both parse. A suffix such as
        /// "1.49.0-beta" makes parsing fail, and then the raw strings are compared ordinally
        /// ignoring case; that comparison is lexical, so "1.10" sorts below "1.9".
        /// </summary>
        private static int CompareVersion(string online, string current)
        {
            Version a, b;
            if (Version.TryParse(NormalizeVersion(online), out a) && Version.TryParse(NormalizeVersion(current), out b))
            {
                return a.CompareTo(b);
            }
            return string.Compare(online, current, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank input becomes "0.0.0". Otherwise surrounding whitespace is removed and then every
        /// leading v or V, so " v1.2 " becomes "1.2" and "vv1.2" also becomes "1.2".
        /// </summary>
        private static string NormalizeVersion(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "0.0.0" : value.Trim().TrimStart('v', 'V');
        }

        /// <summary>
        /// Four rows: the local service, the cloud fallback, data freshness and a fixed version
        /// note. Each row's last argument is the page index its button navigates to.
        /// </summary>
        private UIElement SyncSelfCheckPanel()
        {
            Border c = Card(new Thickness(0, 18, 0, 0));
            c.Padding = new Thickness(20);
            StackPanel p = new StackPanel();
            p.Children.Add(SectionTitle("同步自检"));
            p.Children.Add(Hint("用于判断手机为什么连不上、读取的是电脑实时数据还是云端快照。"));
            // Fresh means generated under 10 minutes ago. A GeneratedAt in the future gives a
            // negative span and also counts as fresh. The Diagnostics page uses a stricter
            // 3-minute rule for its own row.
            bool dataFresh = _data != null && DateTime.Now - _data.GeneratedAt < TimeSpan.FromMinutes(10);
            p.Children.Add(DiagnosticRow("电脑实时服务", _mobile.IsRunning ? "已启动" : "未启动", _mobile.IsRunning ? Paint("#16A36A") : Paint("#D97706"), _mobile.IsRunning ? "地址：" + _mobile.LocalAddress + "；配对码：" + _mobile.PairingCode : "手机无法直连电脑。先关闭占用端口的软件，或重启 Token用量助手。", 5));
            p.Children.Add(DiagnosticRow("云端兜底", _cloud.IsConfigured ? "已配置" : "未配置", _cloud.IsConfigured ? Paint("#16A36A") : Paint("#6D5CE7"), _cloud.IsConfigured ? _cloud.StatusText + "。电脑离线时，手机可读取最后一次云端快照。" : "未配置时，手机必须和电脑在同一 Wi‑Fi 且电脑端正在运行。", 5));
            p.Children.Add(DiagnosticRow("最近数据", dataFresh ? "较新" : "可能偏旧", dataFresh ? Paint("#16A36A") : Paint("#D97706"), _data == null ? "尚未读取数据。" : "最近更新时间：" + _data.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"), 0));
            p.Children.Add(DiagnosticRow("版本一致性", "建议 v1.49.0", Paint("#6D5CE7"), "电脑端和安卓端都建议使用 v1.49.0；旧安卓端可能看不到项目报表和同步诊断。", 9));
            c.Child = p;
            return c;
        }

        /// <summary>
        /// Shows an introductory card followed by six numbered steps. Each step's ok flag switches
        /// its badge and status colour, and its button jumps to the given page index.
        /// </summary>
        private UIElement GuidePage()
        {
            ScrollViewer page = Page();
            var p = (StackPanel)page.Content;
            p.Children.Add(Header("首次使用引导", "先跑通核心统计，再配置可选能力", true));

            Border c = Card(new Thickness(0, 22, 0, 0));
            c.Padding = new Thickness(20);
            StackPanel s = new StackPanel();
            s.Children.Add(SectionTitle("推荐顺序"));
            s.Children.Add(Hint("Token用量助手可以先只用 Codex 统计。手机端、飞书、DeepSeek/千问/豆包都是增强能力，可以后面再配置。"));
            s.Children.Add(Setting("当前建议", "先确认用量概览正常，再看诊断中心；服务商 API 不着急配置。"));
            c.Child = s;
            p.Children.Add(c);

            // True when there is at least one session or a non-zero total. The null check
            // short-circuits first, which is what makes the _data.Sessions access in step 1
            // reachable only with data present.
            bool hasData = _data != null && (_data.Sessions.Count > 0 || _data.Total.Total > 0);
            bool mobileReady = _mobile.IsRunning;
            bool cloudReady = _cloud.IsConfigured;
            bool feishuReady = _automation.FeishuConfigured;
            // Reloads provider settings from storage on every call, so the count reflects the
            // saved file at render time.
            int enabledProviderCount = EnabledApiProviderCount();

            p.Children.Add(GuideStep("1", "查看 Codex 用量", "确认今日 Token、累计输入/输出、会话明细能正常显示。这是最核心功能。", hasData ? "已读取到 " + _data.Sessions.Count + " 个会话" : "暂未读取到会话，先打开 Codex 使用一次再刷新", hasData, 0, "查看概览"));
            // Unlike step 1, this step counts as done from a non-zero total alone, even with no
            // sessions listed.
            p.Children.Add(GuideStep("2", "查看价值分析", "用今日、近7天、本月、历史累计理解 Token 的 API 等价价值。", _data != null && _data.Total.Total > 0 ? "可查看，累计 " + Number(_data.Total.Total) + " Token" : "等待产生更多用量后更有参考价值", _data != null && _data.Total.Total > 0, 2, "查看价值"));
            // Done when either the cloud is configured or the local service is running. The status
            // text mentions the service state only in the cloud-configured case.
            p.Children.Add(GuideStep("3", "手机端与云同步", "手机端优先连电脑；电脑不在线时读取云端最后一次同步快照。", cloudReady ? "云同步已配置；手机端服务" + (mobileReady ? "已启动" : "未启动") : "可稍后配置；不影响电脑端统计", cloudReady || mobileReady, 5, "去设置"));
            p.Children.Add(GuideStep("4", "飞书晚报和工作预热", "可在晚上自动推送今日消耗，也可在上班前打开 Codex 检查额度。", feishuReady ? "飞书已配置" : "可选功能，暂未配置", feishuReady, 5, "去设置"));
            p.Children.Add(GuideStep("5", "可选接入其他服务商", "DeepSeek、通义千问、豆包用于统计其他 Agent 通过本地代理产生的 API Token。", enabledProviderCount > 0 ? "已启用 " + enabledProviderCount + " 个服务商" : "可稍后配置；不影响 Codex 统计", enabledProviderCount > 0, 4, "去数据源"));
            // This step is always passed ok = true, so it always shows the completed style.
            p.Children.Add(GuideStep("6", "遇到问题先看诊断中心", "诊断中心会汇总本地代理、手机端、云同步、飞书、服务商配置状态。", "建议每次发新版或出问题时先看这里", true, 7, "开始诊断"));
            return page;
        }

        /// <summary>
        /// The summary's warning count covers only data presence, the local API proxy and the local
        /// service. Cloud, webhook, schedule and provider settings never add to it, although the
        /// local service row is drawn in the enhanced-capability card.
        /// </summary>
        private UIElement DiagnosticsPage()
        {
            ScrollViewer page = Page();
            var p = (StackPanel)page.Content;
            p.Children.Add(Header("诊断中心", "快速判断哪里正常，哪里需要处理", true));

            bool hasData = _data != null && (_data.Sessions.Count > 0 || _data.Total.Total > 0);
            // A 3-minute threshold. Data generated 4 minutes ago shows as fresh in
            // SyncSelfCheckPanel (10 minutes) but as "refresh suggested" here.
            bool dataFresh = _data != null && (DateTime.Now - _data.GeneratedAt).TotalMinutes < 3;
            int enabledProviderCount = EnabledApiProviderCount();
            int warnings = 0;
            if (!hasData) warnings++;
            if (!_apiProxy.IsRunning) warnings++;
            if (!_mobile.IsRunning) warnings++;

            Border c = Card(new Thickness(0, 22, 0, 0));
            c.Padding = new Thickness(20);
            StackPanel s = new StackPanel();
            s.Children.Add(SectionTitle("整体结论"));
            s.Children.Add(Setting("当前版本", "Windows v1.49.0"));
            // With no data and a stopped proxy while the local service runs, warnings is 2 and the
            // text reports two core items to handle.
            s.Children.Add(Setting("诊断结果", warnings == 0 ? "核心功能正常；未配置项多为可选能力" : "发现 " + warnings + " 个核心项需要处理"));
            s.Children.Add(Setting("数据时间", _data == null ? "尚未读取" : _data.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss")));
            s.Children.Add(Hint("绿色代表正常；紫色代表可选未配置；橙色代表建议处理。"));
            c.Child = s;
            p.Children.Add(c);

            p.Children.Add(SyncSelfCheckPanel());

            Border core = Card(new Thickness(0, 18, 0, 0));
            core.Padding = new Thickness(20);
            StackPanel sCore = new StackPanel();
            sCore.Children.Add(SectionTitle("核心功能"));
            sCore.Children.Add(DiagnosticRow("Codex 数据读取", hasData ? "正常" : "需要处理", hasData ? Paint("#16A36A") : Paint("#D97706"), hasData ? "已读取 " + _data.Sessions.Count + " 个会话，累计 " + Number(_data.Total.Total) + " Token" : "暂未读取到 Codex 用量。先打开 Codex 使用一次，然后回到软件点刷新。", 0));
            sCore.Children.Add(DiagnosticRow("数据刷新", dataFresh ? "正常" : "建议刷新", dataFresh ? Paint("#16A36A") : Paint("#D97706"), _data == null ? "还没有生成数据。" : "最近更新时间：" + _data.GeneratedAt.ToString("HH:mm:ss"), 0));
            // When the proxy is not running, its ErrorMessage is shown after the failure prefix.
            sCore.Children.Add(DiagnosticRow("本地 API 代理", _apiProxy.IsRunning ? "正常" : "需要处理", _apiProxy.IsRunning ? Paint("#16A36A") : Paint("#D97706"), _apiProxy.IsRunning ? "已启动：" + _apiProxy.LocalBaseUrl : "启动失败：" + _apiProxy.ErrorMessage, 4));
            core.Child = sCore;
            p.Children.Add(core);

            Border optional = Card(new Thickness(0, 18, 0, 0));
            optional.Padding = new Thickness(20);
            StackPanel sOptional = new StackPanel();
            sOptional.Children.Add(SectionTitle("增强能力"));
            sOptional.Children.Add(DiagnosticRow("手机端服务", _mobile.IsRunning ? "正常" : "需要处理", _mobile.IsRunning ? Paint("#16A36A") : Paint("#D97706"), _mobile.IsRunning ? "手机访问地址：" + _mobile.LocalAddress + "；配对码：" + _mobile.PairingCode : "手机端服务未启动：" + _mobile.ErrorMessage, 5));
            sOptional.Children.Add(DiagnosticRow("云同步", _cloud.IsConfigured ? "正常" : "可选未配置", _cloud.IsConfigured ? Paint("#16A36A") : Paint("#6D5CE7"), _cloud.StatusText, 5));
            sOptional.Children.Add(DiagnosticRow("飞书推送", _automation.FeishuConfigured ? "正常" : "可选未配置", _automation.FeishuConfigured ? Paint("#16A36A") : Paint("#6D5CE7"), _automation.FeishuConfigured ? "Webhook 已配置；" + _automation.StatusText : "未配置飞书 Webhook。需要晚报时再配置。", 5));
            // Green if either the preheat or the nightly report is enabled. The detail lists the
            // configured time only for the parts that are enabled.
            sOptional.Children.Add(DiagnosticRow("工作预热/晚报", _automation.Settings.PreheatEnabled || _automation.Settings.NightlyReportEnabled ? "已启用" : "可选未启用", _automation.Settings.PreheatEnabled || _automation.Settings.NightlyReportEnabled ? Paint("#16A36A") : Paint("#6D5CE7"), "预热：" + (_automation.Settings.PreheatEnabled ? _automation.Settings.PreheatTime : "未启用") + "；晚报：" + (_automation.Settings.NightlyReportEnabled ? _automation.Settings.NightlyReportTime : "未启用"), 5));
            sOptional.Children.Add(DiagnosticRow("外部服务商", enabledProviderCount > 0 ? "已配置" : "可选未配置", enabledProviderCount > 0 ? Paint("#16A36A") : Paint("#6D5CE7"), enabledProviderCount > 0 ? "已启用 " + enabledProviderCount + " 个服务商；可用保存并测试验证。" : "DeepSeek、千问、豆包都可以稍后配置，不影响 Codex。", 4));
            optional.Child = sOptional;
            p.Children.Add(optional);

            Border secure = Card(new Thickness(0, 18, 0, 0));
            secure.Padding = new Thickness(20);
            StackPanel sSecure = new StackPanel();
            sSecure.Children.Add(SectionTitle("隐私与安全"));
            // These three rows use constant statuses and colours; nothing in the current state
            // changes them.
            sSecure.Children.Add(DiagnosticRow("只读 Codex 数据", "正常", Paint("#16A36A"), "软件只读取统计记录，不修改 Codex 文件。", 5));
            sSecure.Children.Add(DiagnosticRow("API Key", "本机保存", Paint("#16A36A"), "服务商 API Key 只保存在本机配置，不上传云端。", 4));
            sSecure.Children.Add(DiagnosticRow("云端数据", "摘要同步", Paint("#16A36A"), "云端只保存统计数字、Agent 名称、模型名称、项目展示名和时间。", 5));
            secure.Child = sSecure;
            p.Children.Add(secure);
            return page;
        }

        /// <summary>
        /// A three-column grid: a fixed 54-pixel badge column, a star column for the wrapping text
        /// and an auto-sized button column. The badge shows number, and ok picks both the badge
        /// colours and the status line colour.
        /// </summary>
        private UIElement GuideStep(string number, string title, string body, string status, bool ok, int targetPage, string buttonText)
        {
            Border card = Card(new Thickness(0, 14, 0, 0));
            card.Padding = new Thickness(18);
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Border badge = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(14), Background = ok ? Paint("#E8F8EF") : PrimarySoft, Child = CenterText(number, 15, ok ? Paint("#16A36A") : Paint("#4E3FC0"), FontWeights.Bold) };
            grid.Children.Add(badge);
            StackPanel text = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            text.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = body, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) });
            text.Children.Add(new TextBlock { Text = status, Foreground = ok ? Paint("#16A36A") : Paint("#6D5CE7"), FontSize = 11, Margin = new Thickness(0, 7, 0, 0), TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            Button btn = SmallActionButton(buttonText, false);
            btn.VerticalAlignment = VerticalAlignment.Center;
            // targetPage is captured per card. _page is assigned before SelectNav and Render run,
            // so both calls happen after the index has changed.
            btn.Click += (_, __) => { _page = targetPage; SelectNav(); Render(false); };
            Grid.SetColumn(btn, 2);
            grid.Children.Add(btn);
            card.Child = grid;
            return card;
        }

        /// <summary>
        /// The top border and margin draw a divider above each row, so stacked rows are separated
        /// by lines. Title and status are joined with " · " and drawn in the caller's brush, and
        /// the detail wraps beneath them in muted text.
        /// </summary>
        private UIElement DiagnosticRow(string title, string status, Brush color, string detail, int targetPage)
        {
            Border row = new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 13, 0, 0), Margin = new Thickness(0, 13, 0, 0) };
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel text = new StackPanel();
            text.Children.Add(new TextBlock { Text = title + " · " + status, Foreground = color, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = detail, Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) });
            grid.Children.Add(text);
            Button btn = SmallActionButton("查看", false);
            btn.VerticalAlignment = VerticalAlignment.Center;
            // Same navigation sequence as GuideStep: set _page, then SelectNav, then
            // Render(false).
            btn.Click += (_, __) => { _page = targetPage; SelectNav(); Render(false); };
            Grid.SetColumn(btn, 1);
            grid.Children.Add(btn);
            row.Child = grid;
            return row;
        }

        /// <summary>
        /// Counts providers that are enabled, have a non-blank ApiKey and have a real DefaultModel.
        /// Any exception from Load or the loop is swallowed and the count reached so far is
        /// returned, so an unreadable settings file yields 0.
        /// </summary>
        private int EnabledApiProviderCount()
        {
            int count = 0;
            try
            {
                var providers = ApiProxyProviderSettings.Load();
                foreach (var provider in providers.Providers)
                {
                    // A model that is blank or starts with the "请填写" placeholder prefix is treated
                    // as not configured.
                    bool configured = !string.IsNullOrWhiteSpace(provider.DefaultModel) && !provider.DefaultModel.StartsWith("请填写", StringComparison.OrdinalIgnoreCase);
                    if (provider.Enabled && !string.IsNullOrWhiteSpace(provider.ApiKey) && configured) count++;
                }
            }
            catch { }
            return count;
        }

        /// <summary>
        /// Projects come from ProjectUsageByRange for the selected _costRange. The first item is
        /// used both as the top project and as the bar scale for the detail rows. Values in USD and
        /// CNY are derived from the summed usage of all listed projects.
        /// </summary>
        private UIElement ProjectReportPage()
        {
            ScrollViewer page = Page();
            StackPanel p = (StackPanel)page.Content;
            p.Children.Add(Header("项目成本报表", "按项目看 Token 消耗和 API 等价价值", true));
            List<ProjectUsage> items = ProjectUsageByRange(_costRange);
            TokenUsage total = SumProjectUsage(items);
            double usd = EstimateUsd(total);
            ProjectUsage top = items.Count == 0 ? null : items[0];
            Border summary = Card(new Thickness(0, 22, 0, 0));
            summary.Padding = new Thickness(20);
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            StackPanel head = new StackPanel();
            head.Children.Add(SectionTitle(CostRangeTitle(_costRange) + "项目成本总览"));
            head.Children.Add(Hint("用于回答：哪个项目最耗 Token、等价 API 成本多少、是否值得复盘。"));
            StackPanel tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 6) };
            // Tab indices 0 to 3 correspond to today, last 7 days, this month and all time,
            // matching the labels passed alongside them.
            tabs.Children.Add(CostTabButton("今日", 0));
            tabs.Children.Add(CostTabButton("近7天", 1));
            tabs.Children.Add(CostTabButton("本月", 2));
            tabs.Children.Add(CostTabButton("历史累计", 3));
            head.Children.Add(tabs);
            head.Children.Add(Hint(CostRangeNote(_costRange)));
            head.Children.Add(Setting("最高消耗项目", top == null ? "暂无项目数据" : ProjectNameFormatter.Display(top.Name) + " · " + Number(top.Usage.Total) + " Token"));
            grid.Children.Add(head);
            UIElement usdBlock = PriceValue("美元", "$" + usd.ToString("N2", CultureInfo.InvariantCulture), CostRangeTitle(_costRange) + "项目估算");
            Grid.SetColumn(usdBlock, 1);
            grid.Children.Add(usdBlock);
            // The CNY value is usd times UsdToCny, formatted with zh-CN grouping; usd 10 at a rate
            // of 7.1 shows ¥71.00. The rate itself is printed with four decimals. USD uses the
            // invariant culture with N2, so it has comma grouping and two decimals.
            UIElement cnyBlock = PriceValue("人民币", "¥" + (usd * UsdToCny).ToString("N2", CultureInfo.GetCultureInfo("zh-CN")), "按 1 USD ≈ ¥" + UsdToCny.ToString("0.0000"));
            Grid.SetColumn(cnyBlock, 2);
            grid.Children.Add(cnyBlock);
            summary.Child = grid;
            p.Children.Add(summary);

            Border reportActions = Card(new Thickness(0, 18, 0, 0));
            reportActions.Padding = new Thickness(20);
            StackPanel actionPanel = new StackPanel();
            actionPanel.Children.Add(SectionTitle("导出与汇报"));
            actionPanel.Children.Add(Hint("先提供轻量复制能力：可直接粘贴到飞书、微信、文档或表格。后续再做真正 Excel/PDF 导出。"));
            WrapPanel actionRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            Button copySummary = SmallActionButton("复制报表摘要", true);
            // items is the list built for this render, while _costRange is read when the button is
            // clicked. The second argument of ProjectReportText selects summary text (false) or
            // CSV (true).
            copySummary.Click += (_, __) => { Clipboard.SetText(ProjectReportText(items, _costRange, false)); MessageBox.Show("已复制项目成本摘要。", "Token用量助手"); };
            actionRow.Children.Add(copySummary);
            Button copyCsv = SmallActionButton("复制 CSV", false);
            copyCsv.Margin = new Thickness(10, 0, 0, 0);
            copyCsv.Click += (_, __) => { Clipboard.SetText(ProjectReportText(items, _costRange, true)); MessageBox.Show("已复制 CSV，可粘贴到 Excel 或表格。", "Token用量助手"); };
            actionRow.Children.Add(copyCsv);
            actionPanel.Children.Add(actionRow);
            reportActions.Child = actionPanel;
            p.Children.Add(reportActions);

            Border detail = Card(new Thickness(0, 18, 0, 0));
            detail.Padding = new Thickness(20);
            StackPanel list = new StackPanel();
            list.Children.Add(SectionTitle("项目明细"));
            list.Children.Add(Hint("成本按 GPT-5.5 标准 API 单价估算，不代表 Codex 或 ChatGPT 实际扣费。"));
            // The scale is the first item's total, floored at 1, so the value passed to
            // ProjectCostRow is never zero; an empty list also gives 1.
            long max = items.Count == 0 ? 1 : Math.Max(1, items[0].Usage.Total);
            int index = 1;
            // Only the first 20 projects are drawn, ranked from 1 in list order.
            foreach (ProjectUsage item in items.Take(20))
            {
                list.Children.Add(ProjectCostRow(item, index, max));
                index++;
            }
            // The empty placeholder is shown only when there are no items at all.
            if (items.Count == 0) list.Children.Add(Empty("当前范围暂无项目数据"));
            detail.Child = list;
            p.Children.Add(detail);
            return page;
        }

        /// <summary>
        /// With no alerts, a single fixed all-clear row is shown. All rows, including that one,
        /// navigate to page index 7.
        /// </summary>
        private UIElement AlertsPanel()
        {
            var alerts = BuildAlerts();
            Border c = Card(new Thickness(0, 18, 0, 0));
            c.Padding = new Thickness(20);
            StackPanel p = new StackPanel();
            p.Children.Add(SectionTitle("异常提醒"));
            p.Children.Add(Hint("主动发现可能需要处理的消耗异常、额度风险和配置问题。"));
            if (alerts.Count == 0)
            {
                p.Children.Add(DiagnosticRow("当前状态", "暂无明显异常", Paint("#16A36A"), "今日消耗、项目集中度和额度状态未触发提醒。", 7));
            }
            else
            {
                foreach (string[] alert in alerts)
                {
                    // The severity must match "high" or "medium" exactly. Any other value,
                    // including "low", gets the third brush.
                    Brush color = alert[0] == "high" ? Paint("#DC2626") : alert[0] == "medium" ? Paint("#D97706") : Paint("#6D5CE7");
                    p.Children.Add(DiagnosticRow(alert[1], alert[2], color, alert[3], 7));
                }
            }
            c.Child = p;
            return c;
        }

        /// <summary>
        /// Each alert is a four-element array: severity, title, status and detail, in the order
        /// AlertsPanel reads them. A null _data gives an empty list, which AlertsPanel shows as the
        /// all-clear row.
        /// </summary>
        private List<string[]> BuildAlerts()
        {
            var result = new List<string[]>();
            if (_data == null) return result;

            // 85 or more is high and 70 or more is medium, and the else-if keeps it to one alert
            // per limit. A reading of 72 gives medium and 90 gives only high. The secondary limit
            // below follows the same pattern.
            if (_data.PrimaryLimit != null && _data.PrimaryLimit.UsedPercent >= 85)
            {
                result.Add(new[] { "high", "5 小时额度", "接近上限", "Codex 返回已用约 " + _data.PrimaryLimit.UsedPercent.ToString("0") + "%；恢复时间：" + Countdown(_data.PrimaryLimit.ResetsAt) });
            }
            else if (_data.PrimaryLimit != null && _data.PrimaryLimit.UsedPercent >= 70)
            {
                result.Add(new[] { "medium", "5 小时额度", "建议关注", "Codex 返回已用约 " + _data.PrimaryLimit.UsedPercent.ToString("0") + "%；恢复时间：" + Countdown(_data.PrimaryLimit.ResetsAt) });
            }

            if (_data.SecondaryLimit != null && _data.SecondaryLimit.UsedPercent >= 85)
            {
                result.Add(new[] { "high", "每周额度", "接近上限", "Codex 返回已用约 " + _data.SecondaryLimit.UsedPercent.ToString("0") + "%；恢复时间：" + Countdown(_data.SecondaryLimit.ResetsAt) });
            }
            else if (_data.SecondaryLimit != null && _data.SecondaryLimit.UsedPercent >= 70)
            {
                result.Add(new[] { "medium", "每周额度", "建议关注", "Codex 返回已用约 " + _data.SecondaryLimit.UsedPercent.ToString("0") + "%；恢复时间：" + Countdown(_data.SecondaryLimit.ResetsAt) });
            }

            // A missing Today counts as 0. The spike rule needs today above 100,000, a non-zero
            // yesterday and today at least twice yesterday. Today 240,000 against yesterday
            // 110,000 (doubled to 220,000) triggers it, while any today of 100,000 or less never
            // does.
            long today = _data.Today == null ? 0 : _data.Today.Total;
            long yesterday = DailyTotal(DateTime.Today.AddDays(-1));
            if (today > 100000 && yesterday > 0 && today >= yesterday * 2)
            {
                result.Add(new[] { "medium", "今日消耗突增", "比昨天高很多", "今天 " + Number(today) + " Token，昨天 " + Number(yesterday) + " Token；建议查看项目报表确认来源。" });
            }

            // Needs at least one project and today above 50,000, and treats the first entry in
            // TodayProjects as the top project. Its share is top * 100 / today; 40,000 of 60,000
            // is 66.7%, which passes the 65% rule and is shown as "67%".
            if (_data.TodayProjects != null && _data.TodayProjects.Count > 0 && today > 50000)
            {
                ProjectUsage top = _data.TodayProjects[0];
                double percent = today <= 0 ? 0 : top.Usage.Total * 100.0 / today;
                if (percent >= 65)
                {
                    result.Add(new[] { "medium", "项目消耗集中", "单项目占比过高", ProjectNameFormatter.Display(top.Name) + " 占今日约 " + percent.ToString("0") + "%；如果是客户项目，可单独核算成本。" });
                }
            }

            // Raised only when an observation time exists and is more than two hours old. With no
            // observation time, no staleness alert is added.
            if (_data.LimitObservedAt.HasValue && DateTime.Now - _data.LimitObservedAt.Value > TimeSpan.FromHours(2))
            {
                result.Add(new[] { "low", "额度数据", "可能过期", "Codex 额度状态来自 " + _data.LimitObservedAt.Value.ToString("M/d HH:mm") + "；产生新请求后会更新。" });
            }

            return result;
        }

        /// <summary>
        /// A linear scan that compares only the date parts and returns the first matching entry. A
        /// missing day, a null Daily list or a null Usage gives 0, and a 0 for yesterday disables
        /// the spike alert in BuildAlerts.
        /// </summary>
        private long DailyTotal(DateTime day)
        {
            if (_data == null || _data.Daily == null) return 0;
            foreach (DailyUsage d in _data.Daily)
            {
                if (d.Day.Date == day.Date) return d.Usage == null ? 0 : d.Usage.Total;
            }
            return 0;
        }
    }
}
