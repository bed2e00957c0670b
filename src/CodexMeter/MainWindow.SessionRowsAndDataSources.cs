/*
 * Builds parts of the main window in code: one row per session, a project avatar colored from the
 * project's display name, relative conversation times, and the data source page. SessionRow lays
 * out the avatar, a title with a detail line, and right-aligned totals. DataSources stacks cards
 * for the local proxy, two agents looked up by name in _data.Agents, planned sources and the agent
 * ranking. Both rely on helpers of the window such as Card, Setting, Hint, Paint and Number.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CodexMeter
{
    internal sealed partial class MainWindow : Window
    {
        private UIElement SessionRow(SessionUsage session)
        {
            // Three columns: a fixed 48-pixel avatar slot, a stretching middle for name and
            // details, and an auto-sized amounts column.
            Grid row = new Grid { Margin = new Thickness(0, 8, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(ProjectAvatar(session.ProjectName));
            StackPanel middle = new StackPanel { Margin = new Thickness(4, 0, 0, 0) };
            // The title shows the formatted project name, while the tooltip keeps the raw folder
            // name.
            middle.Children.Add(new TextBlock { Text = ProjectNameFormatter.Display(session.ProjectName) + " · " + ConversationTime(session.UpdatedAt), FontWeight = FontWeights.SemiBold, FontSize = 14, ToolTip = "原始文件夹：" + session.ProjectName });
            middle.Children.Add(new TextBlock { Text = SessionMeta(session), Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 3, 0, 0) });
            Grid.SetColumn(middle, 1); row.Children.Add(middle);
            StackPanel amounts = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            amounts.Children.Add(new TextBlock { Text = Number(session.Total.Total), FontWeight = FontWeights.Bold, FontSize = 17, HorizontalAlignment = HorizontalAlignment.Right });
            amounts.Children.Add(new TextBlock { Text = "输入 " + Number(session.Total.Input) + "  输出 " + Number(session.Total.Output), Foreground = Muted, FontSize = 10 });
            Grid.SetColumn(amounts, 2); row.Children.Add(amounts);
            return row;
        }

        private static string SessionMeta(SessionUsage session)
        {
            // Tolerates a null session or blank fields: the agent falls back to a fixed name, the
            // model part is dropped and the call count becomes 0.
            string agent = session == null || string.IsNullOrWhiteSpace(session.AgentName) ? "Codex" : session.AgentName;
            string model = session == null || string.IsNullOrWhiteSpace(session.ModelName) ? "" : " · " + session.ModelName;
            // Calls are counted as the number of token events in the session.
            int calls = session == null || session.Events == null ? 0 : session.Events.Count;
            return agent + model + " · " + calls + " 次模型调用 · 编号 " + ShortId(session == null ? null : session.Id);
        }

        private static UIElement ProjectAvatar(string projectName)
        {
            string display = ProjectNameFormatter.Display(projectName);
            string avatarText = AvatarText(display);
            string[] backgrounds = { "#E9F2FF", "#E7F8EF", "#FFF2E1", "#F2EAFF", "#FFEAF1", "#E5F8FA", "#F5F0E8" };
            string[] foregrounds = { "#2F6FD1", "#15845F", "#C46A18", "#7445B7", "#C14368", "#147F86", "#7A5B2E" };
            string[] accents = { "#6D5CE7", "#19A87A", "#E98A28", "#8E5CF4", "#E35A86", "#20A5B2", "#B8873B" };
            int seed = 17;
            // A rolling hash of the display name that wraps on overflow, so the same name always
            // lands on the same color slot.
            foreach (char character in display) seed = seed * 31 + character;
            // Masking clears the sign bit, so the remainder is never negative. The index picks
            // matching entries from three parallel arrays, which must stay the same length.
            int index = (seed & int.MaxValue) % backgrounds.Length;
            Grid avatar = new Grid { Width = 46, Height = 46, ToolTip = display };
            // Drawn in layers: the colored tile, a translucent white inner tile, the letters, and
            // a small accent dot in the lower right.
            avatar.Children.Add(new Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(17), Background = Paint(backgrounds[index]), BorderBrush = Paint("#FFFFFF"), BorderThickness = new Thickness(2) });
            avatar.Children.Add(new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(13), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Background = Paint("#FFFFFF"), Opacity = 0.62 });
            // Two-character text gets a smaller font so that it fits the tile.
            avatar.Children.Add(CenterText(avatarText, avatarText.Length > 1 ? 13 : 17, Paint(foregrounds[index]), FontWeights.Bold));
            avatar.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = Paint(accents[index]), BorderBrush = Brushes.White, BorderThickness = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 1, 1) });
            return avatar;
        }

        private static string AvatarText(string displayName)
        {
            // Blank names fall back to a fixed one-character label.
            if (string.IsNullOrWhiteSpace(displayName)) return "项";
            string value = displayName.Trim();
            char first = value[0];
            // For a name that starts with an ASCII letter or digit, the label is whichever of the
            // first two characters are ASCII letters or digits. "my-app" gives "MY", and "a-b"
            // gives "A".
            if (first < 128 && char.IsLetterOrDigit(first))
            {
                string letters = new string(value.Take(2).Where(item => item < 128 && char.IsLetterOrDigit(item)).ToArray());
                return string.IsNullOrEmpty(letters) ? first.ToString().ToUpper(CultureInfo.CurrentCulture) : letters.ToUpper(CultureInfo.CurrentCulture);
            }
            // Other names take their first text element, so a surrogate pair or a base letter with
            // combining marks stays whole.
            return new StringInfo(value).SubstringByTextElements(0, 1).ToUpper(CultureInfo.CurrentCulture);
        }

        private static string ConversationTime(DateTime value)
        {
            // Compared by local date: today and yesterday get a word prefix, other dates this year
            // omit the year, and older dates show it.
            if (value.Date == DateTime.Today) return "今天 " + value.ToString("HH:mm") + " 的对话";
            if (value.Date == DateTime.Today.AddDays(-1)) return "昨天 " + value.ToString("HH:mm") + " 的对话";
            if (value.Year == DateTime.Today.Year) return value.ToString("M月d日 HH:mm") + " 的对话";
            return value.ToString("yyyy年M月d日 HH:mm") + " 的对话";
        }

        private UIElement DataSources()
        {
            // Page returns a scroll viewer whose content is a StackPanel, which this cast relies
            // on.
            ScrollViewer scroll = Page(); StackPanel panel = (StackPanel)scroll.Content;
            panel.Children.Add(Header("数据源中心", "把不同 AI Agent 的 Token 消耗分开统计", true));

            Border proxy = Card(new Thickness(0, 22, 0, 0));
            proxy.Padding = new Thickness(20);
            StackPanel proxyStack = new StackPanel();
            proxyStack.Children.Add(SectionTitle("模型服务商接入"));
            proxyStack.Children.Add(Setting("本地代理地址", _apiProxy.LocalBaseUrl));
            // Shows the proxy's error text when it is not running.
            proxyStack.Children.Add(Setting("代理状态", _apiProxy.IsRunning ? "已启动，可接入 DeepSeek / 通义千问 / 豆包" : "启动失败：" + _apiProxy.ErrorMessage));
            proxyStack.Children.Add(Setting("配置文件", _apiProxy.ConfigPath));
            proxyStack.Children.Add(Setting("用量日志", _apiProxy.UsageLogPath));
            proxyStack.Children.Add(Setting("接入方法", "在其他 Agent 中把 Base URL 改为本地代理地址，模型名保持 deepseek / qwen / doubao 对应模型"));
            proxyStack.Children.Add(Hint("v1.31 先支持 OpenAI 兼容的非流式请求统计；流式请求只有服务商返回 usage 时才能记录。API Key 只保存在本机配置文件，不上传云端。"));
            proxy.Child = proxyStack;
            panel.Children.Add(proxy);

            // Agents are matched by name ignoring case. When one is absent, its card shows
            // placeholder text instead of counts.
            AgentUsage codex = _data.Agents.FirstOrDefault(item => string.Equals(item.Agent, "Codex", StringComparison.CurrentCultureIgnoreCase));
            AgentUsage claude = _data.Agents.FirstOrDefault(item => string.Equals(item.Agent, "Claude Code", StringComparison.CurrentCultureIgnoreCase));
            Border codexCard = Card(new Thickness(0, 22, 0, 0));
            codexCard.Padding = new Thickness(20);
            StackPanel codexStack = new StackPanel();
            codexStack.Children.Add(SectionTitle("Codex"));
            codexStack.Children.Add(Setting("接入状态", "已接入，可稳定读取本机 Codex 用量记录"));
            codexStack.Children.Add(Setting("本机记录", codex == null ? "暂未发现" : codex.SessionCount + " 次会话，累计 " + Number(codex.Total.Total) + " Token"));
            codexStack.Children.Add(Setting("今日消耗", codex == null ? "0 Token" : Number(codex.Today.Total) + " Token"));
            codexStack.Children.Add(Hint("Codex 是当前主数据源；套餐剩余额度仍以 Codex 官方页面为准。"));
            codexCard.Child = codexStack;
            panel.Children.Add(codexCard);

            Border claudeCard = Card(new Thickness(0, 18, 0, 0));
            claudeCard.Padding = new Thickness(20);
            StackPanel claudeStack = new StackPanel();
            claudeStack.Children.Add(SectionTitle("Claude Code"));
            claudeStack.Children.Add(Setting("接入状态", claude == null ? "已内置检测，等待本机产生可读取记录" : "已检测到本机记录"));
            claudeStack.Children.Add(Setting("本机记录", claude == null ? "暂未发现" : claude.SessionCount + " 次会话，累计 " + Number(claude.Total.Total) + " Token"));
            claudeStack.Children.Add(Setting("显示规则", "一旦读取到 Claude Code 用量，会出现在 Agent 排行、会话明细和云端同步快照里"));
            claudeStack.Children.Add(Hint("不同工具的日志格式可能变化；接入结果需要以真实本机记录验证。"));
            claudeCard.Child = claudeStack;
            panel.Children.Add(claudeCard);

            Border planned = Card(new Thickness(0, 18, 0, 0));
            planned.Padding = new Thickness(20);
            StackPanel plannedStack = new StackPanel();
            plannedStack.Children.Add(SectionTitle("后续 Agent"));
            plannedStack.Children.Add(Setting("Gemini CLI", "计划接入；需要确认本机日志位置和 Token 字段"));
            plannedStack.Children.Add(Setting("其他 Agent", "按读取器方式扩展，不与 Codex 数据混在一起"));
            plannedStack.Children.Add(Setting("云端同步", "只上传统计摘要：Agent 名称、模型名称、Token 数字、项目展示名和时间"));
            plannedStack.Children.Add(Hint("这个页面的目标是把软件从 Codex 专用工具推进为通用 AI Agent 用量监控工具。"));
            planned.Child = plannedStack;
            panel.Children.Add(planned);

            Border agentsCard = Card(new Thickness(0, 18, 0, 0));
            agentsCard.Padding = new Thickness(20);
            // The last card reuses the window's agent ranking view.
            agentsCard.Child = Agents();
            panel.Children.Add(agentsCard);
            return scroll;
        }
    }
}
