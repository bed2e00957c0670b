/*
 * Builds session logs under a TestEnvironment's CodexHome, ClaudeHome and DataFolder, then checks
 * what CodexReader.ReadAll aggregates from them. Line wraps a payload with a UTC timestamp and a
 * type, and Meta, Model and Count build session_meta, turn_context and token_count records through
 * it. Json swaps single quotes for double quotes so the JSON can be written inline. Count writes
 * cumulative totals, and the assertions expect per-event increments to be the differences between
 * successive counts. The tests cover aggregation across sources, the file cache reused by a second
 * ReadAll on the same reader, and skipping of broken lines.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace CodexMeter.Tests
{
    public class CodexReaderTests
    {
        // Whole seconds, so that times survive the round trip through the files.
        static DateTime Second(DateTime time)
        {
            // Drops the sub-second ticks, e.g. 12:00:05.734 becomes 12:00:05, matching the
            // whole-second timestamps Line writes.
            return time.AddTicks(-(time.Ticks % TimeSpan.TicksPerSecond));
        }

        static string Json(string text)
        {
            return text.Replace('\'', '"');
        }

        static string Line(DateTime at, string type, string payload)
        {
            // Written in UTC with a Z suffix and whole seconds, so the reader has to turn them
            // back into local times to match the assertions.
            return Json("{'timestamp':'" + at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + "','type':'" + type + "','payload':" + payload + "}");
        }

        static string Meta(DateTime at, string id, string cwd)
        {
            return Line(at, "session_meta", "{'id':'" + id + "','cwd':'" + cwd + "'}");
        }

        static string Model(DateTime at, string model)
        {
            return Line(at, "turn_context", "{'model':'" + model + "'}");
        }

        static string Count(DateTime at, long input, long cached, long output, long reasoning, string limits = "null")
        {
            // total_tokens is input + output, with cached and reasoning not added, e.g. Count(t,
            // 300, 100, 50, 10) gives 350; the same cumulative figures fill both total_token_usage
            // and last_token_usage.
            string usage = "{'input_tokens':" + input + ",'cached_input_tokens':" + cached + ",'output_tokens':" + output
                + ",'reasoning_output_tokens':" + reasoning + ",'total_tokens':" + (input + output) + "}";
            return Line(at, "event_msg", "{'type':'token_count','info':{'total_token_usage':" + usage + ",'last_token_usage':" + usage + "},'rate_limits':" + limits + "}");
        }

        static string Write(string folder, string name, params string[] lines)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void ReadAllSumsCodexClaudeAndProxyUsage()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                DateTime now = DateTime.Now;
                // Five minutes ago, or today's midnight if five minutes ago falls on the previous
                // day, so t is always today.
                DateTime t = Second(now.AddMinutes(-5).Date == now.Date ? now.AddMinutes(-5) : now.Date);
                // Noon yesterday lies on another day and at least 12 hours before t, so it is
                // outside the 300-minute window.
                DateTime yesterday = DateTime.Today.AddDays(-1).AddHours(12);
                long resetsAt = DateTimeOffset.Now.AddHours(2).ToUnixTimeSeconds();
                // The repeated count at yesterday + 1 minute carries the same cumulative totals,
                // and the model switch before the last count sets the session's model name; the
                // old limits here reset at Unix second 1.
                Write(Path.Combine(env.CodexHome, "sessions", "2025", "01", "02"), "rollout-a.jsonl",
                    Meta(yesterday, "sess-a", "/work/alpha"),
                    Model(yesterday, "gpt-5.5"),
                    Count(yesterday, 100, 40, 20, 5, "{'primary':{'used_percent':90,'window_minutes':300,'resets_at':1}}"),
                    Count(yesterday.AddMinutes(1), 100, 40, 20, 5),
                    Model(t, "gpt-5.6"),
                    Count(t, 300, 100, 50, 10));
                // The cwd ends in a slash, yet the project is still named beta. These limits are
                // the newest seen, so they become PrimaryLimit and SecondaryLimit.
                Write(Path.Combine(env.CodexHome, "archived_sessions"), "rollout-b.jsonl",
                    Meta(t, "sess-b", "/work/beta/"),
                    Model(t, "gpt-5.5"),
                    Count(t.AddMinutes(1), 800, 0, 200, 0, "{'primary':{'used_percent':25.0,'window_minutes':300,'resets_at':" + resetsAt
                        + "},'secondary':{'used_percent':50,'window_minutes':10080,'resets_at':" + resetsAt + "}}"));
                // 10 input, 5 cache-read and 5 output make this session count as 20 in every total
                // below.
                Write(Path.Combine(env.ClaudeHome, "projects", "-home-u-gamma"), "c1.jsonl", Json("{'timestamp':'" + t.AddMinutes(2).ToUniversalTime().ToString("o")
                    + "','sessionId':'c1','cwd':'/home/u/gamma','message':{'model':'claude-x','usage':{'input_tokens':10,'cache_read_input_tokens':5,'output_tokens':5}}}"));
                Write(env.DataFolder, "api-proxy-usage.jsonl", Json("{'timestamp':'" + t.AddMinutes(3).ToUniversalTime().ToString("o")
                    + "','provider':'DeepSeek','model':'deepseek-chat','input':30,'output':10,'total':40}"));

                UsageSnapshot s = new CodexReader().ReadAll();

                // Sessions run newest update first: proxy at t+3, c1 at t+2, sess-b at t+1, sess-a
                // at t. The proxy id joins the lowercased provider and the model with t's date.
                Assert.Equal(new[] { "api-proxy-deepseek-deepseek-chat-" + t.ToString("yyyyMMdd"), "claude-c1", "sess-b", "sess-a" }, s.Sessions.Select(x => x.Id));
                SessionUsage a = s.Sessions[3];
                Assert.Equal(new object[] { "alpha", "Codex", "gpt-5.6", yesterday, t, 300L, 100L, 50L, 10L, 350L },
                    new object[] { a.ProjectName, a.AgentName, a.ModelName, a.StartedAt, a.UpdatedAt, a.Total.Input, a.Total.CachedInput, a.Total.Output, a.Total.Reasoning, a.Total.Total });
                // One event per change: 120 at yesterday, then 350 - 120 = 230 at t; the repeated
                // count adds no event.
                Assert.Equal(new[] { "gpt-5.5:120", "gpt-5.6:230" }, a.Events.Select(e => e.ModelName + ":" + e.Increment.Total));
                TokenUsage step = a.Events[1].Increment;
                // Each field is a difference of cumulative counts: 300-100, 100-40, 50-20 and
                // 10-5.
                Assert.Equal(new[] { 200L, 60L, 30L, 5L }, new[] { step.Input, step.CachedInput, step.Output, step.Reasoning });
                Assert.Equal(new[] { yesterday, t }, a.Events.Select(e => e.Timestamp));

                // 350 + 1000 + 20 + 40 = 1410 in all; today leaves out sess-a's 120 from
                // yesterday, giving 1290.
                Assert.Equal(1410, s.Total.Total);
                Assert.Equal(1290, s.Today.Total);
                Assert.Equal(new[] { yesterday.Date + ":120", t.Date + ":1290" }, s.Daily.Select(d => d.Day + ":" + d.Usage.Total));
                // Projects sort by total, highest first; for today alpha keeps only its 230.
                Assert.Equal(new[] { "beta:1000", "alpha:350", "API代理 · DeepSeek:40", "gamma:20" }, s.Projects.Select(p => p.Name + ":" + p.Usage.Total));
                Assert.Equal(new[] { "beta:1000", "alpha:230", "API代理 · DeepSeek:40", "gamma:20" }, s.TodayProjects.Select(p => p.Name + ":" + p.Usage.Total));
                // The first agent entry sums both rollout sessions: 350 + 1000 = 1350 in all and
                // 230 + 1000 = 1230 today, last updated at t+1.
                Assert.Equal(new[] { "Codex/Codex:1350/1230/2/" + t.AddMinutes(1), "DeepSeek/DeepSeek:40/40/1/" + t.AddMinutes(3), "Claude Code/Claude Code:20/20/1/" + t.AddMinutes(2) },
                    s.Agents.Select(x => x.Agent + "/" + x.DisplayName + ":" + x.Total.Total + "/" + x.Today.Total + "/" + x.SessionCount + "/" + x.LastUpdatedAt));

                RateWindow p5 = s.PrimaryLimit, week = s.SecondaryLimit;
                Assert.Equal(t.AddMinutes(1), s.LimitObservedAt);
                // 1230 is the rollout-file tokens inside the 300-minute window; at 25% used the
                // remaining estimate is 1230 × 75 / 25 = 3690.
                Assert.Equal(new object[] { 25.0, true, 300, DateTimeOffset.FromUnixTimeSeconds(resetsAt).LocalDateTime, t.AddMinutes(1), "codex-response", "Codex 最近响应", 1230L, 3690L },
                    new object[] { p5.UsedPercent, p5.HasOfficialPercent, p5.WindowMinutes, p5.ResetsAt, p5.ObservedAt, p5.DataSource, p5.SourceLabel, p5.WindowTokenUsage, p5.EstimatedRemainingTokens });
                // The weekly window also takes yesterday's 120, so 1350 used at 50% leaves 1350 ×
                // 50 / 50 = 1350; the 60 tokens from the other two logs are not counted.
                Assert.Equal(new object[] { 50.0, 10080, 1350L, 1350L }, new object[] { week.UsedPercent, week.WindowMinutes, week.WindowTokenUsage, week.EstimatedRemainingTokens });
                // FilesRead is 2, although four log files were written.
                Assert.Equal(2, s.FilesRead);
            }
        }

        [Fact]
        public void UnchangedFilesComeFromTheCache()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                DateTime t = Second(DateTime.Now.AddHours(-1));
                string folder = Path.Combine(env.CodexHome, "sessions");
                string path = Write(folder, "rollout-1.jsonl", Meta(t, "one", "/p/one"), Count(t, 10, 0, 5, 0));
                Write(folder, "rollout-2.jsonl", Meta(t, "two", "/p/two"), Count(t, 20, 0, 5, 0));
                CodexReader reader = new CodexReader();
                // The first pass reads both files and fills the reader's cache.
                reader.ReadAll();

                UsageSnapshot again = reader.ReadAll();
                // On the second pass nothing is read and both files come from the cache: 15 + 25 =
                // 40.
                Assert.Equal(new long[] { 0, 2, 40 }, new long[] { again.FilesRead, again.FilesCached, again.Total.Total });

                // The appended count changes this file, so only it is read again; its cumulative
                // total rises to 40, giving 40 + 25 = 65.
                File.AppendAllText(path, Count(t.AddMinutes(1), 30, 0, 10, 0) + "\n");
                UsageSnapshot changed = reader.ReadAll();
                Assert.Equal(new long[] { 1, 1, 65 }, new long[] { changed.FilesRead, changed.FilesCached, changed.Total.Total });
            }
        }

        [Fact]
        public void BrokenLinesAreSkippedAndResetsInSecondsCountsFromTheLine()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                DateTime t = Second(DateTime.Now.AddMinutes(-30));
                // The unparsable line and the counts with null or empty info add no tokens, and
                // the id on the meta line without a timestamp is not used, so the session takes
                // the file name and only the last Count supplies 10 + 5 = 15.
                Write(Path.Combine(env.CodexHome, "sessions"), "rollout-x.jsonl",
                    "not json {",
                    Json("{'type':'session_meta','payload':{'id':'no-time'}}"),
                    Line(t, "event_msg", "{'type':'token_count','info':null,'rate_limits':{'primary':{'used_percent':40,'window_minutes':300,'resets_in_seconds':600}}}"),
                    Line(t, "event_msg", "{'type':'token_count','info':{}}"),
                    Count(t, 10, 0, 5, 0));
                // The empty file still counts as read, making FilesRead 2, but it yields no
                // session.
                File.WriteAllText(Path.Combine(env.CodexHome, "sessions", "rollout-empty.jsonl"), "");

                UsageSnapshot s = new CodexReader().ReadAll();

                Assert.Equal("rollout-x", s.Sessions.Single().Id);
                Assert.Equal("未命名项目", s.Sessions[0].ProjectName);
                Assert.Equal(15, s.Total.Total);
                // resets_in_seconds counts from the line's own timestamp: t + 600 s.
                Assert.Equal(t.AddSeconds(600), s.PrimaryLimit.ResetsAt);
                Assert.Null(s.SecondaryLimit);
                Assert.Equal(2, s.FilesRead);
            }
        }
    }
}
