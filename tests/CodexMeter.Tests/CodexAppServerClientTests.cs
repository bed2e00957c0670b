/*
 * Runs CodexAppServerClient.TryRead against a stub codex.cmd reached through PATH, with
 * CODEX_RATE_LIMITS_FILE naming a rate-limits.json that each test writes or deletes. The
 * constructor puts TestEnvironment.StubsFolder at the front of PATH and sets that variable.
 * Dispose restores PATH and clears the variable, because both are process-wide. Each test then
 * checks the two rate windows returned and the status text.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CodexMeter.Tests
{
    public class CodexAppServerClientTests : IDisposable
    {
        private readonly TestEnvironment _env = new TestEnvironment();
        /// <summary>
        /// PATH as it was at construction, so Dispose can put it back.
        /// </summary>
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");
        private readonly string _limits;

        public CodexAppServerClientTests()
        {
            _limits = Path.Combine(_env.Root, "rate-limits.json");
            Environment.SetEnvironmentVariable("PATH", TestEnvironment.StubsFolder + Path.PathSeparator + _path);
            Environment.SetEnvironmentVariable("CODEX_RATE_LIMITS_FILE", _limits);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
            Environment.SetEnvironmentVariable("CODEX_RATE_LIMITS_FILE", null);
            _env.Dispose();
        }

        // Refresh() calls TryRead on a worker thread with no synchronization context; do the same here.
        private static bool Read(out RateWindow primary, out RateWindow secondary, out string status)
        {
            // Out parameters cannot be captured by a lambda, so the worker fills these locals, and
            // they are copied out once Result has waited for it.
            RateWindow p = null, s = null; string text = null;
            bool ok = Task.Run(() =>
            {
                using (CodexAppServerClient client = new CodexAppServerClient())
                    return client.TryRead(out p, out s, out text);
            }).Result;
            primary = p; secondary = s; status = text;
            return ok;
        }

        [Fact]
        public void ReadsTheFiveHourAndWeeklyWindowsThroughTheAppServer()
        {
            // The entry holds the 10080-minute window under primary and the 300-minute one under
            // secondary. The assertions expect the 300-minute window as primary and the weekly one
            // as secondary, whichever field held them.
            File.WriteAllText(_limits, "{\"rateLimitsByLimitId\":{\"codex\":{\"limitId\":\"codex\",\"limitName\":\"Codex\"," +
                "\"primary\":{\"usedPercent\":55.5,\"windowDurationMins\":10080,\"resetsAt\":1800500000}," +
                "\"secondary\":{\"usedPercent\":30,\"windowDurationMins\":300,\"resetsAt\":1800000000}}}}");
            RateWindow primary, secondary; string status;
            Assert.True(Read(out primary, out secondary, out status), status);
            Assert.Equal(300, primary.WindowMinutes);
            Assert.Equal(30, primary.UsedPercent);
            // resetsAt is Unix seconds, turned into local time.
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1800000000).LocalDateTime, primary.ResetsAt);
            Assert.Equal(10080, secondary.WindowMinutes);
            Assert.Equal(55.5, secondary.UsedPercent);
            Assert.Equal("codex-app-server", secondary.DataSource);
            Assert.Equal("已通过 Codex 官方服务自动同步", status);
        }

        [Fact]
        public void FailsWithoutTheCodexLimitsOrWhenTheServerAnswersAnError()
        {
            RateWindow primary, secondary; string status;
            // Only a limit with another limitId is present, so TryRead fails.
            File.WriteAllText(_limits, "{\"rateLimits\":{\"limitId\":\"other\",\"primary\":{\"usedPercent\":1,\"windowDurationMins\":300,\"resetsAt\":0}}}");
            Assert.False(Read(out primary, out secondary, out status));
            Assert.Contains("未找到 Codex 主套餐额度", status);

            // With no limits file TryRead reports the error text and leaves primary null.
            File.Delete(_limits);
            Assert.False(Read(out primary, out secondary, out status));
            Assert.Contains("Codex 返回额度查询错误", status);
            Assert.Null(primary);
        }

        [Fact]
        public void FailsWhenCodexIsNotOnThePath()
        {
            // PATH now holds only the test root, which has no codex.cmd.
            Environment.SetEnvironmentVariable("PATH", _env.Root);
            RateWindow primary, secondary; string status;
            Assert.False(Read(out primary, out secondary, out status));
            Assert.Contains("未找到 codex.cmd", status);
        }
    }
}
