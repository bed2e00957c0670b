/*
 * Three xUnit tests run the program's readers against a throwaway TestEnvironment, which points
 * the home, data and config folders at a fresh temp root. Each test writes its own input files
 * there and then calls the production code directly. The first test swaps a private static alias
 * table through reflection and restores it afterwards. The second checks how provider settings are
 * filled in and ordered. The third reads Claude Code session logs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace CodexMeter.Tests
{
    public class ReaderRulesTests
    {
        [Fact]
        public void ProjectNamesFollowTheDisplayRules()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                Directory.CreateDirectory(env.DataFolder);
                File.WriteAllText(Path.Combine(env.DataFolder, "project-aliases.json"), "{\"my-repo\":\" 我的仓库 \",\"zh\":\"中文资料\"}");
                // The aliases are read once per process; read them again from this test's data folder.
                FieldInfo custom = typeof(ProjectNameFormatter).GetField("Custom", BindingFlags.NonPublic | BindingFlags.Static);
                object before = custom.GetValue(null);
                // LoadCustom runs again now that the data folder holds the alias file, and its
                // result replaces Custom; the old value is kept so the finally block can restore
                // it for later tests.
                custom.SetValue(null, typeof(ProjectNameFormatter).GetMethod("LoadCustom", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
                try
                {
                    Assert.Equal("Codex 用量监控", ProjectNameFormatter.Display("wo-x"));
                    Assert.Equal("新对话", ProjectNameFormatter.Display("New-Chat"));
                    // The stored alias " 我的仓库 " is expected back trimmed, and the key my-repo must
                    // be found from MY-REPO.
                    Assert.Equal("我的仓库", ProjectNameFormatter.Display("MY-REPO"));
                    Assert.Equal("中文资料", ProjectNameFormatter.Display("zh"));
                    Assert.Equal("用户文件 · 临时资料", ProjectNameFormatter.Display("files-mentioned-by-the-user-0f3a9c"));
                    // A hex-like suffix and a multi-word suffix both fall back to the generic
                    // label, while meeting-notes below is kept and title-cased.
                    Assert.Equal("用户文件 · 临时资料", ProjectNameFormatter.Display("files-mentioned-by-the-user-quarterly-sales-report"));
                    Assert.Equal("用户文件 · Meeting Notes", ProjectNameFormatter.Display("files-mentioned-by-the-user-meeting-notes"));
                    Assert.Equal("GitHub 技能 · PDF", ProjectNameFormatter.Display("github-skills-anthropic-pdf"));
                    Assert.Equal("周报-draft", ProjectNameFormatter.Display("周报-draft"));
                    Assert.Equal("API", ProjectNameFormatter.Display("api"));
                    // The expected result shows underscores and hyphens both becoming spaces, with
                    // each word's casing normalised.
                    Assert.Equal("Token Meter App", ProjectNameFormatter.Display("token_meter-APP"));
                }
                finally { custom.SetValue(null, before); }
            }
        }

        [Fact]
        public void ProviderSettingsAlwaysHoldTheThreeProviders()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                string[] ids = { "deepseek", "qwen", "doubao" };
                // With no config file yet, Load yields these three providers in this order and
                // writes the file to ConfigPath.
                Assert.Equal(ids, ApiProxyProviderSettings.Load().Providers.Select(p => p.Id));
                Assert.True(File.Exists(ApiProxyProviderSettings.ConfigPath));

                File.WriteAllText(ApiProxyProviderSettings.ConfigPath, "{\"defaultProvider\":\"qwen\",\"providers\":["
                    + "{\"id\":\"qwen\",\"enabled\":true,\"apiKey\":\"sk-1\",\"modelPrefixes\":[\"qwen\"]},"
                    + "{\"id\":\"doubao\",\"enabled\":false,\"baseUrl\":\"http://127.0.0.1:9/v3\"}]}");
                ApiProxyProviderSettings settings = ApiProxyProviderSettings.Load();
                // The file lists qwen then doubao; deepseek, absent from the file, still appears
                // after the listed ones.
                Assert.Equal(new[] { "qwen", "doubao", "deepseek" }, settings.Providers.Select(p => p.Id));
                Assert.True(settings.Find("qwen").Enabled && settings.Find("qwen").HasApiKey);
                Assert.Equal("http://127.0.0.1:9/v3", settings.Find("doubao").BaseUrl);
                // deepseek is absent from the file, so it gets this base URL.
                Assert.Equal("https://api.deepseek.com/v1", settings.Find("deepseek").BaseUrl);
            }
        }

        [Fact]
        public void ClaudeCodeFilesCountCacheAsInputAndSkipAHalfWrittenLine()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // The folder name differs from the cwd in the log, and the project name is
                // expected to come from the cwd.
                string used = Path.Combine(env.ClaudeHome, "projects", "-home-me-old-name");
                string unused = Path.Combine(env.ClaudeHome, "projects", "-home-me-idle");
                Directory.CreateDirectory(used);
                Directory.CreateDirectory(unused);
                string ask = "{\"type\":\"user\",\"sessionId\":\"s1\",\"cwd\":\"/home/me/work/token-meter\",\"timestamp\":\"2025-05-01T10:00:00Z\",\"message\":{\"content\":\"hi\"}}";
                File.WriteAllLines(Path.Combine(used, "s1.jsonl"), new[] { ask,
                    "{\"type\":\"assistant\",\"sessionId\":\"s1\",\"cwd\":\"/home/me/work/token-meter\",\"timestamp\":\"2025-05-01T10:00:05Z\",\"message\":{\"model\":\"claude-sonnet-4\","
                    + "\"usage\":{\"input_tokens\":10,\"cache_creation_input_tokens\":200,\"cache_read_input_tokens\":3000,\"output_tokens\":50}}}",
                    "{\"type\":\"assistant\",\"message\":{\"usage\":{\"input_tok" });
                // The session file in this folder holds only a user message without usage, and
                // Assert.Single expects it to produce no session.
                File.WriteAllLines(Path.Combine(unused, "s2.jsonl"), new[] { ask.Replace("s1", "s2") });

                SessionUsage session = Assert.Single(new ClaudeCodeReader().ReadSessions());
                Assert.Equal("claude-s1", session.Id);
                Assert.Equal("token-meter", session.ProjectName);
                Assert.Equal("claude-sonnet-4", session.ModelName);
                // Input 3210 is 10 + 200 + 3000, cached 3200 is 200 + 3000, and the cut-off last
                // line adds nothing.
                Assert.Equal(new long[] { 3210, 3200, 50 }, new[] { session.Total.Input, session.Total.CachedInput, session.Total.Output });
            }
        }
    }
}
