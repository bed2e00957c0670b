/*
 * Builds the window's reusable controls and its startup and shutdown wiring. Style brushes are
 * parsed once from hex strings into static fields, and small factory methods stack labels, inputs,
 * hints and cards into panels. The WeChat editor copies its inputs into `_automation.Settings` and
 * persists them before it saves or sends a test. Loading the window starts the services and
 * refreshes every 30 seconds, and closing it stops the timers before the services are disposed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CodexMeter {
    internal sealed partial class MainWindow : Window {
        /// <summary>
        /// Each brush is built once when the type initializes, through `Paint`, and every control
        /// made below shares it.
        /// </summary>
        static readonly Brush Bg = Paint("#F6F6FA");
        static readonly Brush CardBg = Paint("#FFFFFF");
        static readonly Brush Text = Paint("#191922");
        static readonly Brush Muted = Paint("#747481");
        static readonly Brush Line = Paint("#E7E6EE");
        static readonly Brush Primary = Paint("#6D5CE7");
        static readonly Brush PrimarySoft = Paint("#ECE9FF");

        /// <summary>
        /// Builds the alert settings section. The text boxes start from the saved settings, and
        /// nothing is written back until one of the two buttons is clicked.
        /// </summary>
        UIElement WeChatEditor() {
            var panel = new StackPanel { Margin = new Thickness(0, 24, 0, 0) };
            panel.Children.Add(SectionTitle("微信报警推送"));
            panel.Children.Add(Hint("通过 Server酱 Turbo 推送到你的微信。软件仅发送额度百分比、恢复时间和 Token 汇总，不发送对话正文、代码或 API Key。"));
            var sendKeyBox = FormBox(panel, "微信推送 SendKey", _automation.Settings.WeChatSendKey,
                "在 sct.ftqq.com 用微信登录后复制 SendKey；它相当于本机的推送钥匙，请勿发给别人。 ");
            var thresholdBox = FormBox(panel, "额度报警阈值（剩余百分比）", _automation.Settings.WeChatRemainingThreshold.ToString(),
                "剩余量小于或等于此值时报警。默认 20，范围 1-99。 ");
            var enabled = new CheckBox {
                Content = "启用微信报警（额度不足、今日消耗异常）",
                IsChecked = _automation.Settings.WeChatAlertEnabled,
                Margin = new Thickness(0, 12, 0, 0)
            };
            panel.Children.Add(enabled);
            panel.Children.Add(Hint("同一种报警 60 分钟内只发一次，避免刷屏；今日 Token 至少 20 万且达到昨天 2 倍时视为消耗异常。"));
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            var save = SmallActionButton("保存微信报警", true);
            // A threshold that does not parse as an integer falls back to 20, so an input such as
            // "abc" is saved as 20.
            save.Click += delegate {
                if (!int.TryParse(thresholdBox.Text.Trim(), out int threshold)) threshold = 20;
                _automation.Settings.WeChatSendKey = sendKeyBox.Text.Trim();
                _automation.Settings.WeChatRemainingThreshold = threshold;
                _automation.Settings.WeChatAlertEnabled = enabled.IsChecked == true;
                _automation.Save();
                MessageBox.Show(
                    "微信报警设置已保存。额度低于阈值或消耗异常时会自动推送。",
                    "Token用量助手");
                // Rebuilds the current view so that it shows the newly saved settings.
                Render(false);
            };
            actions.Children.Add(save);
            var test = SmallActionButton("发送微信测试", false);
            test.Margin = new Thickness(10, 0, 0, 0);
            // Stores and saves the typed values before sending, so the test uses the key and
            // threshold now on screen rather than older saved ones. The string that
            // `SendWeChatTest` returns for the current `_data` is shown as the message.
            test.Click += delegate {
                if (!int.TryParse(thresholdBox.Text.Trim(), out int threshold)) threshold = 20;
                _automation.Settings.WeChatSendKey = sendKeyBox.Text.Trim();
                _automation.Settings.WeChatRemainingThreshold = threshold;
                _automation.Settings.WeChatAlertEnabled = enabled.IsChecked == true;
                _automation.Save();
                MessageBox.Show(_automation.SendWeChatTest(_data), "Token用量助手");
                Render(false);
            };
            actions.Children.Add(test);
            panel.Children.Add(actions);
            return panel;
        }

        /// <summary>
        /// Adds a bold label, a text box preset to `value`, and a hint to `panel`, in that order.
        /// The tip appears both as the box's tooltip and as the hint below it, and the box is
        /// returned so the caller can read its text later.
        /// </summary>
        TextBox FormBox(StackPanel panel, string label, string value, string tip) {
            panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0) });
            var box = new TextBox {
                Text = value,
                Height = 34,
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(10, 6, 10, 6),
                BorderBrush = Line,
                ToolTip = tip
            };
            panel.Children.Add(box);
            panel.Children.Add(Hint(tip));
            return box;
        }

        /// <summary>
        /// Same layout as `FormBox`, but with a `PasswordBox` that starts empty because it has no
        /// value parameter; the caller reads what is typed from the returned box.
        /// </summary>
        PasswordBox PasswordFormBox(StackPanel panel, string label, string tip) {
            panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0) });
            var box = new PasswordBox {
                Height = 34,
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(10, 6, 10, 6),
                BorderBrush = Line,
                ToolTip = tip
            };
            panel.Children.Add(box);
            panel.Children.Add(Hint(tip));
            return box;
        }

        /// <summary>
        /// A primary button gets the solid accent background with white text, and any other button
        /// gets the soft accent background with darker accent text.
        /// </summary>
        static Button SmallActionButton(string label, bool primary) {
            return new Button {
                Content = label,
                Background = primary ? Primary : PrimarySoft,
                Foreground = primary ? Brushes.White : Paint("#4E3FC0"),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(14, 7, 14, 7),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// The label sits in a fixed 145-pixel first column so that setting rows line up. The value
        /// fills the remaining width and wraps.
        /// </summary>
        UIElement Setting(string label, string value) {
            var grid = new Grid { Margin = new Thickness(0, 15, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(145) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold });
            var valueText = new TextBlock { Text = value, Foreground = Muted, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(valueText, 1);
            grid.Children.Add(valueText);
            return grid;
        }

        /// <summary>
        /// The title stack takes the star column. When `refresh` is true, a button in the
        /// auto-sized second column calls `Refresh` on each click.
        /// </summary>
        UIElement Header(string title, string subtitle, bool refresh) {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = title, FontSize = 28, FontWeight = FontWeights.Bold });
            text.Children.Add(new TextBlock { Text = subtitle, Foreground = Muted, FontSize = 13, Margin = new Thickness(0, 5, 0, 0) });
            grid.Children.Add(text);
            if (refresh) {
                var button = new Button { Content = "↻  刷新", Background = PrimarySoft, Foreground = Paint("#4E3FC0"), BorderThickness = new Thickness(0), Padding = new Thickness(16, 9, 16, 9), FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand };
                button.Click += (s, e) => Refresh();
                Grid.SetColumn(button, 1);
                grid.Children.Add(button);
            }
            return grid;
        }

        /// <summary>
        /// The large number is shortened by `Number`, while the tooltip shows the exact count with
        /// culture group separators. For example, 1234567 shows as "1.23百万" with the tooltip
        /// "1,234,567 Token" under an en-US culture.
        /// </summary>
        Border Metric(string label, long rawValue, string icon, string color, string soft) {
            var card = Card(new Thickness(0, 0, 14, 0));
            card.Padding = new Thickness(16);
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(13), Background = Paint(soft), Child = CenterText(icon, 20, Paint(color), FontWeights.Normal) });
            var values = new StackPanel { Margin = new Thickness(13, 1, 0, 0) };
            values.Children.Add(new TextBlock { Text = label, Foreground = Muted, FontSize = 12 });
            values.Children.Add(new TextBlock { Text = Number(rawValue), ToolTip = rawValue.ToString("N0", CultureInfo.CurrentCulture) + " Token", FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 0, 0) });
            stack.Children.Add(values);
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// The caller adds its content to the inner StackPanel, and vertical scrolling appears only
        /// when that content overflows.
        /// </summary>
        static ScrollViewer Page() {
            return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new StackPanel { Margin = new Thickness(28, 26, 28, 40) } };
        }

        static Border Card(Thickness margin) {
            return new Border { Background = CardBg, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18), Margin = margin };
        }
        static TextBlock SectionTitle(string value) { return new TextBlock { Text = value, FontSize = 16, FontWeight = FontWeights.SemiBold }; }
        static TextBlock Hint(string value) { return new TextBlock { Text = value, Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) }; }
        static TextBlock Empty(string value) { return new TextBlock { Text = value, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(20) }; }
        static TextBlock CenterText(string value, double size, Brush brush, FontWeight weight) {
            return new TextBlock { Text = value, FontSize = size, Foreground = brush, FontWeight = weight, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        static void Add(Grid grid, UIElement element, int column) { Grid.SetColumn(element, column); grid.Children.Add(element); }

        /// <summary>
        /// Picks the largest unit the value reaches and shows two decimals in the lower part of
        /// each unit's range and one decimal above it. For example, 123456789 gives "1.23亿", 56789
        /// gives "5.68万", 123456 gives "12.3万" and 1500 gives "1.5千". Values below 1000, negatives
        /// included, are printed whole. Decimal formatting follows the current culture.
        /// </summary>
        static string Number(long value) {
            if (value >= 100000000) return (value / 100000000.0).ToString(value >= 1000000000 ? "0.0" : "0.00") + "亿";
            if (value >= 1000000) return (value / 1000000.0).ToString(value >= 10000000 ? "0.0" : "0.00") + "百万";
            if (value >= 10000) return (value / 10000.0).ToString(value >= 100000 ? "0.0" : "0.00") + "万";
            if (value >= 1000) return (value / 1000.0).ToString("0.0") + "千";
            return value.ToString(CultureInfo.CurrentCulture);
        }
        /// <summary>
        /// Null or empty returns "未知". Longer ids keep only their last six characters, so
        /// "abcdef1234" becomes "ef1234".
        /// </summary>
        static string ShortId(string value) { return string.IsNullOrEmpty(value) ? "未知" : (value.Length <= 6 ? value : value.Substring(value.Length - 6)); }
        /// <summary>
        /// Measures against local `DateTime.Now`. A target in the past or at the present moment
        /// returns "即将恢复". Spans of a day or more show whole days plus the hour component, so 1 day
        /// 5 h 30 min gives "1天 5小时". Shorter spans show truncated total hours plus minutes, so 3 h
        /// 20 min gives "3小时 20分钟".
        /// </summary>
        static string Countdown(DateTime? target) {
            if (!target.HasValue) return "未知";
            var span = target.Value - DateTime.Now;
            if (span.TotalSeconds <= 0) return "即将恢复";
            if (span.TotalDays >= 1) return ((int)span.TotalDays) + "天 " + span.Hours + "小时";
            return ((int)span.TotalHours) + "小时 " + span.Minutes + "分钟";
        }
        static void OpenUrl(string url) {
            try {
                // `UseShellExecute` lets the shell open the URL with its registered handler. Any
                // exception is shown to the user instead of being thrown.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            } catch (Exception ex) {
                MessageBox.Show("打开失败：" + ex.Message, "Token用量助手");
            }
        }
        /// <summary>
        /// Parses a color string such as "#RRGGBB" with WPF's `BrushConverter`.
        /// </summary>
        static Brush Paint(string value) { return (Brush)new BrushConverter().ConvertFromString(value); }

        /// <summary>
        /// Settings and the quota cache load before anything runs. The cloud endpoint, token and
        /// device-token callback are handed to `_mobile` before it starts, so it has them from the
        /// first moment.
        /// </summary>
        void OnWindowLoaded(object sender, RoutedEventArgs e) {
            _automation.Load();
            LoadWorkQuotaCache();
            _mobile.SetCloudConfig(_cloud.Endpoint, _cloud.Token);
            _mobile.SetCloudDeviceTokenProvider((deviceId, deviceName) => _cloud.GetOrCreateDeviceToken(deviceId, deviceName));
            _mobile.Start();
            _apiProxy.Start();
            // Refreshes once immediately rather than waiting for the first 30-second tick.
            Refresh();
            _timer.Interval = TimeSpan.FromSeconds(30);
            _timer.Tick += (s, args) => Refresh();
            _timer.Start();
            // The capture timer's interval and handler are set here, but this method does not
            // start it; once started, it runs `CaptureWorkUsage` every 500 ms.
            _workCaptureTimer.Interval = TimeSpan.FromMilliseconds(500);
            _workCaptureTimer.Tick += (s, args) => CaptureWorkUsage();
        }

        /// <summary>
        /// The timers stop first so that no Tick can call `Refresh` or `CaptureWorkUsage` while the
        /// services below are being disposed.
        /// </summary>
        void OnWindowClosed(object sender, EventArgs e) {
            _timer.Stop();
            _workCaptureTimer.Stop();
            _appServer.Dispose();
            _tunnel.Dispose();
            _mobile.Dispose();
            _apiProxy.Dispose();
        }
    }
}
