/*
 * Builds the main window's settings page and runs the cloud-account and automation buttons on it.
 * Settings builds a stack of cards from the current state of the reader, scan data, API proxy,
 * mobile server, cloud client and automation settings, so the values shown are fixed when the page
 * is built and change only when it is rebuilt. Cloud buttons disable themselves, call the cloud
 * client on a thread-pool thread, and return through the Dispatcher to re-enable the button and
 * show the outcome. After a credential rotation or recovery, the mobile server is given the cloud
 * client's current endpoint and token, so both use the same credential.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CodexMeter
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the page from Page, whose Content is cast directly to StackPanel and so must be
        /// one. Cards are appended in display order, so reordering the Add calls reorders the page.
        /// </summary>
        private UIElement Settings()
        {
            var page = Page();
            var panel = (StackPanel)page.Content;
            panel.Children.Add(Header("设置", "数据源与隐私", false));
            var card = Card(new Thickness(0, 22, 0, 0));
            card.Padding = new Thickness(20);
            var content = new StackPanel();
            content.Children.Add(SectionTitle("本地数据源"));
            content.Children.Add(Setting("Codex 数据目录", _reader.CodexHome));
            content.Children.Add(Setting("自动刷新", "每 30 秒；未变化文件使用内存缓存"));
            content.Children.Add(Setting("数据更新时间", _data.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss")));
            // Shows files parsed in the last scan against files served from the in-memory cache;
            // for example, 3 and 40 render as "3 个读取，40 个命中缓存".
            content.Children.Add(Setting("本次扫描", _data.FilesRead + " 个读取，" + _data.FilesCached + " 个命中缓存"));
            // When the proxy is not running, its error message replaces the local URL, so the row
            // shows exactly one of the two.
            content.Children.Add(Setting("API 代理", _apiProxy.IsRunning ? "已启动：" + _apiProxy.LocalBaseUrl : "启动失败：" + _apiProxy.ErrorMessage));
            card.Child = content;
            panel.Children.Add(card);

            var priceCard = Card(new Thickness(0, 18, 0, 0));
            priceCard.Padding = new Thickness(20);
            var price = new StackPanel();
            price.Children.Add(SectionTitle("价值估算标准"));
            price.Children.Add(Setting("价格模型", "GPT-5.5 标准 API（单次上下文低于 272K）"));
            price.Children.Add(Setting("Token 单价", "普通输入 $5、缓存输入 $0.50、输出 $30 / 百万 Token"));
            // UsdToCny is printed with four decimals; for example, 7.2 renders as 7.2000.
            price.Children.Add(Setting("换算汇率", "1 USD ≈ ¥" + UsdToCny.ToString("0.0000") + "（离线估算）"));
            price.Children.Add(Hint("此数值仅用于理解 Token 的 API 等价价值，不代表实际账单或套餐费用。"));
            priceCard.Child = price;
            panel.Children.Add(priceCard);

            var mobileCard = Card(new Thickness(0, 18, 0, 0));
            mobileCard.Padding = new Thickness(20);
            var mobilePanel = new StackPanel();
            mobilePanel.Children.Add(SectionTitle("手机端连接"));
            mobilePanel.Children.Add(Hint("手机与电脑连接同一个 Wi-Fi，然后在手机浏览器打开下面地址。"));
            mobilePanel.Children.Add(Setting("手机访问地址", _mobile.LocalAddress));
            mobilePanel.Children.Add(Setting("6 位配对码", _mobile.PairingCode));
            // The error text is shown only when the mobile server reports it is not running.
            mobilePanel.Children.Add(Setting("服务状态", _mobile.IsRunning ? "已启动" : "启动失败：" + _mobile.ErrorMessage));
            mobilePanel.Children.Add(Hint("第一次访问时，Windows 可能询问防火墙权限，只允许专用网络即可。"));
            mobileCard.Child = mobilePanel;
            panel.Children.Add(mobileCard);

            var cloudCard = Card(new Thickness(0, 18, 0, 0));
            cloudCard.Padding = new Thickness(20);
            var cloudPanel = new StackPanel();
            cloudPanel.Children.Add(SectionTitle("云端同步"));
            cloudPanel.Children.Add(Setting("状态", _cloud.StatusText));
            cloudPanel.Children.Add(Setting("上传频率", "每 2 分钟上传一次安全统计快照"));
            // The endpoint is shown only once IsConfigured is true; before that, fixed placeholder
            // text is shown instead.
            cloudPanel.Children.Add(Setting("云端地址", _cloud.IsConfigured ? _cloud.Endpoint : "部署后自动生成"));
            cloudPanel.Children.Add(Setting("手机读取规则", "优先连接电脑；连接不到时读取云端最后一次同步数据"));
            cloudPanel.Children.Add(Hint("电脑关机后，手机仍可查看最后一次成功同步的数据；云端只保存统计数字，不上传对话正文或代码内容。"));
            cloudPanel.Children.Add(Setting("账号安全", "v1.49 支持更换主凭据和一次性恢复文件；手机仍使用独立只读凭据"));
            cloudPanel.Children.Add(CloudAccountActions());
            cloudCard.Child = cloudPanel;
            panel.Children.Add(cloudCard);

            var agentCard = Card(new Thickness(0, 18, 0, 0));
            agentCard.Padding = new Thickness(20);
            var agentPanel = new StackPanel();
            agentPanel.Children.Add(SectionTitle("Agent 支持"));
            // Falls back to a fixed label when there is no data or no agents. Otherwise it joins
            // each agent's display name, using the raw Agent value when DisplayName is null; two
            // agents where the second has no display name render as "Name1、agent2".
            var names = _data != null && _data.Agents.Count > 0
                ? string.Join("、", _data.Agents.Select(item => item.DisplayName ?? item.Agent).ToArray())
                : "Codex";
            agentPanel.Children.Add(Setting("当前已接入", names));
            agentPanel.Children.Add(Setting("数据结构", "已升级为多 Agent 通用格式"));
            agentPanel.Children.Add(Setting("Claude Code", "读取器已内置；检测到本机用量记录后会自动显示"));
            agentPanel.Children.Add(Setting("下一步", "继续验证 Claude Code，并补 Gemini CLI 等更多 Agent 读取器"));
            agentPanel.Children.Add(Hint("后续新增 Agent 时会增加独立读取器，不会再把不同来源的数据混在一起。"));
            agentCard.Child = agentPanel;
            panel.Children.Add(agentCard);

            var automationCard = Card(new Thickness(0, 18, 0, 0));
            automationCard.Padding = new Thickness(20);
            var automationPanel = new StackPanel();
            automationPanel.Children.Add(SectionTitle("工作预热、晚报与飞书"));
            // The stored time string is shown verbatim when the feature is enabled; FeishuEditor
            // below edits the same settings object.
            automationPanel.Children.Add(Setting("上班前预热", _automation.Settings.PreheatEnabled ? _automation.Settings.PreheatTime + " 自动打开 Codex 并检查额度" : "未启用"));
            automationPanel.Children.Add(Setting("晚间日报", _automation.Settings.NightlyReportEnabled ? _automation.Settings.NightlyReportTime + " 生成今日 Token 总结" : "未启用"));
            automationPanel.Children.Add(Setting("飞书状态", _automation.FeishuConfigured ? "已配置机器人 Webhook" : "未配置；粘贴 Webhook 后可推送"));
            automationPanel.Children.Add(Setting("飞书加签", _automation.FeishuSigned ? "已启用" : "未启用；普通机器人可留空"));
            automationPanel.Children.Add(Setting("后台计划", "自动创建 Windows 当前用户计划任务；允许电池运行，系统支持时尝试唤醒电脑"));
            automationPanel.Children.Add(Setting("运行状态", _automation.StatusText));
            automationPanel.Children.Add(Hint("预热不会自动发送 Codex 请求，也不会额外消耗 Token；它只负责打开 Codex、检查额度并提醒。"));
            automationPanel.Children.Add(Hint("限制说明：电脑关机或未登录 Windows 不会执行；睡眠时会尝试唤醒，但是否成功取决于 Windows 电源设置和硬件支持。安卓端只负责查看数据。"));
            automationPanel.Children.Add(FeishuEditor());
            automationPanel.Children.Add(WeChatEditor());
            automationCard.Child = automationPanel;
            panel.Children.Add(automationCard);

            var privacyCard = Card(new Thickness(0, 18, 0, 0));
            privacyCard.Padding = new Thickness(20);
            var privacy = new StackPanel();
            privacy.Children.Add(SectionTitle("隐私"));
            privacy.Children.Add(Setting("只读模式", "不修改任何 Codex 文件"));
            privacy.Children.Add(Setting("不会读取", "auth.json、提示词、回复正文、项目文件"));
            // Switches between the synced-fields text and a waiting text on the same IsConfigured
            // flag as the cloud card.
            privacy.Children.Add(Setting("手机同步", _cloud.IsConfigured ? "已启用；同步统计数字、Agent 名称、模型名称和文件夹展示名" : "等待云端部署"));
            privacyCard.Child = privacy;
            panel.Children.Add(privacyCard);

            var aboutCard = Card(new Thickness(0, 18, 0, 0));
            aboutCard.Padding = new Thickness(20);
            var about = new StackPanel();
            about.Children.Add(SectionTitle("关于软件"));
            about.Children.Add(Setting("软件名称", "Token用量助手"));
            about.Children.Add(Setting("版本", "1.49.0"));
            about.Children.Add(Setting("开发者", "lorriren"));
            about.Children.Add(Setting("工作室", "量序数字工作室（SelveLio Studio）"));
            about.Children.Add(Setting("开发方式", "AI 辅助开发"));
            about.Children.Add(Setting("发行方式", "商用准备版 / 内测"));
            about.Children.Add(Setting("商用状态", "还未正式上架；已开始按正式软件标准整理"));
            about.Children.Add(Hint("独立个人项目，用于查看 Codex 用量；与 OpenAI 无隶属关系，也不代表 OpenAI 官方产品。"));
            aboutCard.Child = about;
            panel.Children.Add(aboutCard);

            return page;
        }

        /// <summary>
        /// Builds the wrapping row of account buttons. Only the status button passes true to
        /// SmallActionButton, and each later button gets a 10-unit left margin to space them when
        /// they share a line.
        /// </summary>
        private UIElement CloudAccountActions()
        {
            var panel = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var status = SmallActionButton("查看账号状态", true);
            // Status goes through RunCloudAction with no success callback, so the string the cloud
            // client returns is shown directly under the action title.
            status.Click += delegate
            {
                RunCloudAction(status, delegate { return _cloud.GetAccountSummary(); }, "云端账号", null);
            };
            panel.Children.Add(status);
            var devices = SmallActionButton("管理授权设备", false);
            devices.Margin = new Thickness(10, 0, 0, 0);
            // Device management, rotation and recovery use their own handlers because they need
            // dialogs or windows before or after the cloud call.
            devices.Click += delegate { OpenCloudDeviceManager(devices); };
            panel.Children.Add(devices);
            var rotate = SmallActionButton("更换主凭据", false);
            rotate.Margin = new Thickness(10, 0, 0, 0);
            rotate.Click += delegate { RotateCloudOwnerCredential(rotate); };
            panel.Children.Add(rotate);
            var recover = SmallActionButton("使用恢复文件", false);
            recover.Margin = new Thickness(10, 0, 0, 0);
            recover.Click += delegate { RecoverCloudOwnerCredential(recover); };
            panel.Children.Add(recover);
            var export = SmallActionButton("导出本人数据", false);
            export.Margin = new Thickness(10, 0, 0, 0);
            export.Click += delegate
            {
                // The exported JSON reaches this callback on the UI thread, so the save dialog can
                // open here; cancelling it drops the export without any message.
                RunCloudAction(export, delegate { return _cloud.ExportAccountData(); }, "导出云端数据", delegate(string json)
                {
                    var dialog = new SaveFileDialog();
                    // The default file name carries today's date as yyyyMMdd.
                    dialog.FileName = "Token用量助手-云端数据-" + DateTime.Now.ToString("yyyyMMdd") + ".json";
                    dialog.Filter = "JSON 文件 (*.json)|*.json";
                    if (dialog.ShowDialog(this) == true)
                    {
                        // UTF8Encoding(false) writes no byte-order mark. A write failure is
                        // reported in a message box instead of propagating out of the dispatched
                        // callback.
                        try { File.WriteAllText(dialog.FileName, json, new UTF8Encoding(false)); MessageBox.Show("导出完成：\n" + dialog.FileName, "Token用量助手"); }
                        catch (Exception ex) { MessageBox.Show("导出失败：" + ex.Message, "Token用量助手"); }
                    }
                });
            };
            panel.Children.Add(export);
            var delete = SmallActionButton("删除云端统计", false);
            delete.Margin = new Thickness(10, 0, 0, 0);
            delete.Click += delegate
            {
                // Confirmation comes before RunCloudAction, so declining never disables the button
                // or contacts the cloud.
                if (MessageBox.Show("这会删除当前账号的云端统计快照和历史记录。电脑本地数据不会删除，是否继续？", "确认删除云端数据", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                RunCloudAction(delete, delegate { return _cloud.DeleteAccountData(); }, "删除云端数据", null);
            };
            panel.Children.Add(delete);
            return panel;
        }

        /// <summary>
        /// Replaces the owner credential. It checks configuration, asks for confirmation, and then
        /// asks for a recovery-file path before any cloud call, so no dialog has to open from the
        /// worker thread. The worker rotates the credential and writes the returned package to that
        /// path. All UI updates go back through the Dispatcher.
        /// </summary>
        private void RotateCloudOwnerCredential(Button source)
        {
            if (!_cloud.IsConfigured) { MessageBox.Show("云端同步尚未配置，暂时不能更换主凭据。", "账号安全"); return; }
            if (MessageBox.Show("更换后，电脑当前使用的旧主凭据会立即失效；手机的独立只读凭据不会失效。\n\n软件会把新的主凭据自动保存到本机，并要求您另存一份一次性恢复文件。是否继续？", "更换主凭据", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            var dialog = new SaveFileDialog();
            dialog.FileName = "Token用量助手-账号恢复文件-" + DateTime.Now.ToString("yyyyMMdd") + ".json";
            dialog.Filter = "Token用量助手恢复文件 (*.json)|*.json";
            dialog.Title = "选择账号恢复文件的保存位置";
            // Cancelling the save dialog stops before anything changes, so rotation never runs
            // without a place to put the recovery package.
            if (dialog.ShowDialog(this) != true) return;
            string path = dialog.FileName;
            source.IsEnabled = false;
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                try
                {
                    // Rotation runs first; if it throws, nothing is written and the outer catch
                    // reports the failure.
                    string package = _cloud.RotateOwnerCredential();
                    string saved = "恢复文件已保存到：\n" + path + "\n\n请妥善保管，不要发送给他人。";
                    // A failed file write does not undo the rotation, so the package text is
                    // placed in the message, where the user can copy it from the message box.
                    try { File.WriteAllText(path, package, new UTF8Encoding(false)); }
                    catch (Exception ex) { saved = "但恢复文件未能保存（" + ex.Message + "）。请按 Ctrl+C 复制本提示，妥善保存以下恢复内容，不要发送给他人：\n" + package; }
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        source.IsEnabled = true;
                        // Runs on the UI thread after success, so the mobile server gets the
                        // endpoint and token the cloud client now holds.
                        _mobile.SetCloudConfig(_cloud.Endpoint, _cloud.Token);
                        MessageBox.Show("主凭据已更换，旧主凭据已失效。\n\n" + saved, "账号安全");
                    }));
                }
                catch (Exception ex)
                {
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        source.IsEnabled = true;
                        MessageBox.Show("更换失败：" + ex.Message, "账号安全");
                    }));
                }
            });
        }

        /// <summary>
        /// Exchanges a recovery package for a new owner credential and a new package, then writes
        /// the new package over the same file. The file is read on the UI thread before
        /// confirmation, so a read error ends the flow before the cloud is contacted; the exchange
        /// itself runs on a pool thread.
        /// </summary>
        private void RecoverCloudOwnerCredential(Button source)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = "Token用量助手恢复文件 (*.json)|*.json|所有文件 (*.*)|*.*";
            dialog.Title = "选择账号恢复文件";
            if (dialog.ShowDialog(this) != true) return;
            string path = dialog.FileName;
            string recoveryPackage;
            try
            {
                recoveryPackage = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法读取恢复文件：" + ex.Message, "账号安全");
                return;
            }
            // Confirmation comes after a successful read, so a file that can't be read never
            // reaches this prompt.
            if (MessageBox.Show("使用成功后，这份恢复码会立即失效，软件会把新的恢复码写回同一个文件。是否继续？", "恢复云端账号", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            source.IsEnabled = false;
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                try
                {
                    string newPackage = _cloud.RecoverOwnerCredential(recoveryPackage);
                    string saved = "恢复文件也已更新，旧恢复码不能再次使用。";
                    // Overwrites the file just read. If this fails, the old code is already spent,
                    // so the new package is put into the message text instead.
                    try { File.WriteAllText(path, newPackage, new UTF8Encoding(false)); }
                    catch (Exception ex) { saved = "旧恢复码已失效，但新恢复码未能写回恢复文件（" + ex.Message + "）。请按 Ctrl+C 复制本提示，妥善保存以下恢复内容：\n" + newPackage; }
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        source.IsEnabled = true;
                        // Recovery also changes the cloud credential, so the mobile server is
                        // updated just as after rotation.
                        _mobile.SetCloudConfig(_cloud.Endpoint, _cloud.Token);
                        MessageBox.Show("云端账号已恢复，新主凭据已保存到本机。\n" + saved, "账号安全");
                    }));
                }
                catch (Exception ex)
                {
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        source.IsEnabled = true;
                        MessageBox.Show("恢复失败：" + ex.Message, "账号安全");
                    }));
                }
            });
        }

        /// <summary>
        /// Fetches the device list off the UI thread and opens the manager window only after the
        /// fetch succeeds. The window is built and shown on the UI thread through the Dispatcher,
        /// and a failure only shows a message.
        /// </summary>
        private void OpenCloudDeviceManager(Button source)
        {
            if (!_cloud.IsConfigured) { MessageBox.Show("云端同步尚未配置。", "授权设备"); return; }
            source.IsEnabled = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    List<CloudDeviceInfo> devices = _cloud.GetDevices();
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        source.IsEnabled = true;
                        ShowCloudDeviceManager(devices);
                    }));
                }
                catch (Exception ex)
                {
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        source.IsEnabled = true;
                        MessageBox.Show("读取设备失败：" + ex.Message, "授权设备");
                    }));
                }
            });
        }

        /// <summary>
        /// Shows a modal window owned by the main window, listing each device with a revoke button;
        /// ShowDialog blocks until it closes. A null or empty list shows a single status row
        /// instead.
        /// </summary>
        private void ShowCloudDeviceManager(List<CloudDeviceInfo> devices)
        {
            var window = new Window();
            window.Owner = this;
            window.Title = "授权设备";
            window.Width = 580;
            window.Height = 460;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.Background = Bg;
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(SectionTitle("已授权手机设备"));
            panel.Children.Add(Hint("每台手机使用独立只读凭据。撤销后，该手机不能再从云端读取数据；重新与电脑配对可再次授权。"));
            if (devices == null || devices.Count == 0)
            {
                panel.Children.Add(Setting("当前状态", "尚无独立设备；安装 v1.49 安卓端并连接电脑后会自动出现"));
            }
            else
            {
                foreach (CloudDeviceInfo device in devices)
                {
                    // Each device gets its own row, button and handler. Since C# 5 the foreach
                    // variable is fresh on each pass, so each revoke handler targets its own
                    // device and row.
                    Border row = new Border { Background = CardBg, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Margin = new Thickness(0, 10, 0, 0) };
                    DockPanel line = new DockPanel();
                    Button revoke = SmallActionButton("撤销设备", false);
                    revoke.Foreground = Paint("#BE3737");
                    // The revoke button is docked right and added before the text because
                    // DockPanel gives the last child the remaining space by default.
                    DockPanel.SetDock(revoke, Dock.Right);
                    line.Children.Add(revoke);
                    StackPanel text = new StackPanel();
                    // A null or whitespace-only name falls back to a generic phone label; a
                    // missing creation time shows as unknown.
                    text.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(device.Name) ? "Android 手机" : device.Name, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Text });
                    text.Children.Add(new TextBlock { Text = "设备编号：" + device.DeviceId + "\n授权时间：" + (string.IsNullOrWhiteSpace(device.CreatedAt) ? "未知" : device.CreatedAt), Margin = new Thickness(0, 5, 12, 0), FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap });
                    line.Children.Add(text);
                    row.Child = line;
                    panel.Children.Add(row);
                    revoke.Click += delegate {
                        // The prompt falls back to the device id only when Name is null, so a
                        // whitespace-only name still appears here, unlike the row title.
                        if (MessageBox.Show("撤销“" + (device.Name ?? device.DeviceId) + "”的云端访问权限？", "确认撤销设备", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                        revoke.IsEnabled = false;
                        ThreadPool.QueueUserWorkItem(delegate {
                            try {
                                string message = _cloud.RevokeDevice(device.DeviceId);
                                // The row is removed only after the cloud call returns, and its
                                // button is never re-enabled because the row is gone. On failure
                                // the button is re-enabled so the user can retry.
                                Dispatcher.BeginInvoke(new Action(delegate { panel.Children.Remove(row); MessageBox.Show(message, "授权设备"); }));
                            } catch (Exception ex) { Dispatcher.BeginInvoke(new Action(delegate { revoke.IsEnabled = true; MessageBox.Show("撤销失败：" + ex.Message, "授权设备"); })); }
                        });
                    };
                }
            }
            // The ScrollViewer keeps long device lists reachable inside the fixed 580 by 460
            // window.
            ScrollViewer scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            window.Content = scroll;
            window.ShowDialog();
        }

        /// <summary>
        /// Runs any cloud call that returns a string. If the cloud is not configured, it shows a
        /// message and stops. Otherwise it disables the button and runs the action on a pool
        /// thread. Back on the UI thread it re-enables the button and passes the result to success,
        /// or shows the result under the title when success is null. An exception from the action
        /// becomes an error message under the same title.
        /// </summary>
        private void RunCloudAction(Button button, Func<string> action, string title, Action<string> success)
        {
            if (!_cloud.IsConfigured) { MessageBox.Show("云端同步尚未配置。", title); return; }
            button.IsEnabled = false;
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                try
                {
                    string result = action();
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        button.IsEnabled = true;
                        if (success != null) success(result);
                        else MessageBox.Show(result, title);
                    }));
                }
                catch (Exception ex)
                {
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        button.IsEnabled = true;
                        MessageBox.Show("操作失败：" + ex.Message, title);
                    }));
                }
            });
        }

        /// <summary>
        /// Builds text boxes prefilled from the automation settings, plus save, test and folder
        /// buttons. Both save and test copy the trimmed box values back into the shared settings
        /// object and persist them before acting.
        /// </summary>
        private UIElement FeishuEditor()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            var preheatBox = FormBox(panel, "上班前预热时间", _automation.Settings.PreheatTime, "格式为 HH:mm，例如 08:30。电脑需开机并已登录。 ");
            var nightlyBox = FormBox(panel, "晚间日报时间", _automation.Settings.NightlyReportTime, "格式为 HH:mm，例如 22:30。到点后会读取最新统计并推送。 ");
            var webhookBox = FormBox(panel, "飞书机器人 Webhook", _automation.Settings.FeishuWebhookUrl, "飞书群 → 添加机器人 → 自定义机器人 → 复制 Webhook。 ");
            var secretBox = FormBox(panel, "飞书加签密钥（可选）", _automation.Settings.FeishuSecret, "如果机器人开启了签名校验，把 Secret 粘贴到这里；未开启可留空。 ");
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            Button save = SmallActionButton("保存自动化设置", true);
            save.Click += delegate {
                // Save also recreates the scheduled tasks so they use the new times. Render(false)
                // then rebuilds the page so the summary rows above show the saved values, and any
                // exception in this chain is reported in one message.
                try { _automation.Settings.PreheatTime = preheatBox.Text.Trim(); _automation.Settings.NightlyReportTime = nightlyBox.Text.Trim(); _automation.Settings.FeishuWebhookUrl = webhookBox.Text.Trim(); _automation.Settings.FeishuSecret = secretBox.Text.Trim(); _automation.Save(); _automation.EnsureScheduledTasks(true); MessageBox.Show("自动化设置已保存，Windows 计划任务会按新时间执行，并已允许电池运行/尝试唤醒电脑。", "Token用量助手"); Render(false); } catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message, "Token用量助手"); }
            };
            row.Children.Add(save);
            Button test = SmallActionButton("发送飞书测试", false);
            test.Margin = new Thickness(10, 0, 0, 0);
            // Test saves the current box values first, so it sends with what is typed rather than
            // the last saved values; it does not update the scheduled tasks.
            test.Click += delegate { _automation.Settings.PreheatTime = preheatBox.Text.Trim(); _automation.Settings.NightlyReportTime = nightlyBox.Text.Trim(); _automation.Settings.FeishuWebhookUrl = webhookBox.Text.Trim(); _automation.Settings.FeishuSecret = secretBox.Text.Trim(); _automation.Save(); MessageBox.Show(_automation.SendTest(_data), "Token用量助手"); Render(false); };
            row.Children.Add(test);
            Button folder = SmallActionButton("打开配置文件夹", false);
            folder.Margin = new Thickness(10, 0, 0, 0);
            // Opening the folder needs no settings, so this button saves nothing.
            folder.Click += delegate { _automation.OpenConfigFolder(); };
            row.Children.Add(folder);
            panel.Children.Add(row);
            panel.Children.Add(Hint("飞书支持普通 Webhook 和加签 Webhook。若发送测试失败，先检查机器人是否限制关键词、签名或 IP 白名单。"));
            return panel;
        }
    }
}
