/*
 * Builds a UsageSnapshot from Codex rollout JSONL files under CODEX_HOME (or .codex in the user
 * profile) and merges them with sessions from two other readers. ReadAll walks sessions and
 * archived_sessions and reuses a parsed file when its length and UTC write time are unchanged
 * since the previous call. Otherwise ParseFile turns the file into a session of per-call token
 * increments plus the last rate_limits block it saw. From the merged sessions it derives totals,
 * today's usage, a daily series, and per-project and per-agent rankings. It also reads the two
 * quota windows from whichever file saw rate_limits most recently. The parse cache is the only
 * state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace CodexMeter
{
    sealed class CodexReader
    {
        // One parsed rollout file: its session (null without tokens) and its newest rate_limits.
        sealed class ParsedFile
        {
            public long Length;
            public DateTime WriteTime;
            public SessionUsage Session;
            public Dictionary<string, object> Limits;
            public DateTime LimitsAt;
        }

        /// <summary>
        /// Replaced at the end of each ReadAll, so files no longer found or no longer readable drop
        /// out of it.
        /// </summary>
        Dictionary<string, ParsedFile> _cache = new Dictionary<string, ParsedFile>();

        public string CodexHome
        {
            get
            {
                string configured = Environment.GetEnvironmentVariable("CODEX_HOME");
                if (!string.IsNullOrWhiteSpace(configured)) return configured;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
            }
        }

        public UsageSnapshot ReadAll()
        {
            UsageSnapshot snapshot = new UsageSnapshot { GeneratedAt = DateTime.Now };
            Dictionary<string, ParsedFile> cache = new Dictionary<string, ParsedFile>();
            foreach (string path in DiscoverFiles())
            {
                try
                {
                    FileInfo info = new FileInfo(path);
                    ParsedFile file;
                    if (_cache.TryGetValue(path, out file) && file.Length == info.Length && file.WriteTime == info.LastWriteTimeUtc)
                    {
                        // Reused as is. A file that grew has a different length and is parsed
                        // again in full.
                        snapshot.FilesCached++;
                    }
                    else
                    {
                        file = ParseFile(path);
                        file.Length = info.Length;
                        file.WriteTime = info.LastWriteTimeUtc;
                        snapshot.FilesRead++;
                    }
                    cache[path] = file;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            _cache = cache;

            List<SessionUsage> sessions = cache.Values.Where(f => f.Session != null).Select(f => f.Session).ToList();
            // Codex events are kept apart because the quota windows are measured against Codex
            // traffic only.
            List<UsageEvent> codexEvents = sessions.SelectMany(s => s.Events).ToList();
            sessions.AddRange(new ClaudeCodeReader().ReadSessions());
            sessions.AddRange(new ApiProxyUsageReader().ReadSessions());

            DateTime today = snapshot.GeneratedAt.Date;
            // Pairs each of today's events with its session, so the project and agent breakdowns
            // both come from one list. Days are matched by date.
            var todays = sessions.SelectMany(s => s.Events.Where(e => e.Timestamp.Date == today).Select(e => new { Session = s, Event = e })).ToList();
            StringComparer nameComparer = StringComparer.CurrentCultureIgnoreCase;
            snapshot.Sessions = sessions.OrderByDescending(s => s.UpdatedAt).ToList();
            snapshot.Total = Sum(sessions.Select(s => s.Total));
            snapshot.Today = Sum(todays.Select(x => x.Event.Increment));
            snapshot.Daily = sessions.SelectMany(s => s.Events).GroupBy(e => e.Timestamp.Date).OrderBy(g => g.Key)
                .Select(g => new DailyUsage { Day = g.Key, Usage = Sum(g.Select(e => e.Increment)) }).ToList();
            // Project names are grouped ignoring case, so "App" and "app" merge under the key of
            // the group's first session.
            snapshot.Projects = sessions.GroupBy(s => s.ProjectName, nameComparer)
                .Select(g => new ProjectUsage { Name = g.Key, Usage = Sum(g.Select(s => s.Total)) }).OrderByDescending(p => p.Usage.Total).ToList();
            snapshot.TodayProjects = todays.GroupBy(x => x.Session.ProjectName, nameComparer)
                .Select(g => new ProjectUsage { Name = g.Key, Usage = Sum(g.Select(x => x.Event.Increment)) })
                .Where(p => p.Usage.Total > 0).OrderByDescending(p => p.Usage.Total).ToList();
            snapshot.Agents = sessions.GroupBy(s => s.AgentName).Select(g => new AgentUsage
            {
                Agent = g.Key,
                DisplayName = g.Key,
                Total = Sum(g.Select(s => s.Total)),
                Today = Sum(todays.Where(x => x.Session.AgentName == g.Key).Select(x => x.Event.Increment)),
                SessionCount = g.Count(),
                LastUpdatedAt = g.Max(s => s.UpdatedAt)
            }).OrderByDescending(a => a.Total.Total).ToList();

            // Only the newest rate_limits snapshot across all files counts, ordered by the time of
            // the line it came from. When none exist, both windows stay null.
            ParsedFile newestLimitsFile = cache.Values.Where(f => f.Limits != null).OrderByDescending(f => f.LimitsAt).FirstOrDefault();
            if (newestLimitsFile != null)
            {
                snapshot.PrimaryLimit = ReadWindow(Map(newestLimitsFile.Limits, "primary"), newestLimitsFile.LimitsAt, codexEvents, snapshot.GeneratedAt);
                snapshot.SecondaryLimit = ReadWindow(Map(newestLimitsFile.Limits, "secondary"), newestLimitsFile.LimitsAt, codexEvents, snapshot.GeneratedAt);
                snapshot.LimitObservedAt = newestLimitsFile.LimitsAt;
            }
            return snapshot;
        }

        IEnumerable<string> DiscoverFiles()
        {
            foreach (string folder in new[] { "sessions", "archived_sessions" })
            {
                string root = Path.Combine(CodexHome, folder);
                if (!Directory.Exists(root)) continue;
                string[] files;
                // Only files named rollout-*.jsonl are collected, at any depth. A folder that
                // fails to list is skipped, and the other folder is still searched.
                try { files = Directory.GetFiles(root, "rollout-*.jsonl", SearchOption.AllDirectories); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                foreach (string file in files) yield return file;
            }
        }

        static ParsedFile ParseFile(string path)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
            ParsedFile file = new ParsedFile();
            // The file name serves as id and a placeholder serves as project name until a
            // session_meta line replaces them.
            SessionUsage session = new SessionUsage { Id = Path.GetFileNameWithoutExtension(path), SourcePath = path, ProjectName = "未命名项目" };
            TokenUsage last = new TokenUsage();
            string model = null;
            // Opened with read-write and delete sharing, so a file that is still being written can
            // be read.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(fs, Encoding.UTF8, true, 1 << 16))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Dictionary<string, object> obj;
                    // Lines that are not a JSON object are skipped, and so are lines without a
                    // parsable timestamp or a payload object.
                    try { obj = serializer.DeserializeObject(line) as Dictionary<string, object>; }
                    catch (ArgumentException) { continue; }
                    catch (InvalidOperationException) { continue; }
                    DateTime? time = ReadTime(obj, "timestamp");
                    Dictionary<string, object> payload = Map(obj, "payload");
                    if (time == null || payload == null) continue;
                    // The time of the first usable line becomes the start time.
                    if (session.StartedAt == default(DateTime)) session.StartedAt = time.Value;

                    string type = ReadString(obj, "type");
                    if (type == "session_meta")
                    {
                        session.Id = ReadString(payload, "id") ?? session.Id;
                        string cwd = ReadString(payload, "cwd");
                        // Takes the last folder of the working directory after trimming trailing
                        // separators, so "C:\work\app\" becomes "app".
                        if (!string.IsNullOrWhiteSpace(cwd)) session.ProjectName = Path.GetFileName(cwd.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    }
                    else if (type == "turn_context")
                    {
                        // The most recent model seen is attached to each token event that follows.
                        model = ReadString(payload, "model") ?? model;
                    }
                    else if (type == "event_msg" && ReadString(payload, "type") == "token_count")
                    {
                        Dictionary<string, object> limits = Map(payload, "rate_limits");
                        if (limits != null)
                        {
                            file.Limits = limits;
                            file.LimitsAt = time.Value;
                        }
                        Dictionary<string, object> total = Map(Map(payload, "info"), "total_token_usage");
                        // The reported totals are cumulative, so a line creates an event only when
                        // its total rises past the last one. Totals of 100, 100 and 250 yield
                        // increments of 100 and 150.
                        if (total == null || ReadLong(total, "total_tokens") <= last.Total) continue;
                        TokenUsage current = new TokenUsage
                        {
                            Input = ReadLong(total, "input_tokens"),
                            CachedInput = ReadLong(total, "cached_input_tokens"),
                            Output = ReadLong(total, "output_tokens"),
                            Reasoning = ReadLong(total, "reasoning_output_tokens"),
                            Total = ReadLong(total, "total_tokens")
                        };
                        TokenUsage increment = new TokenUsage
                        {
                            Input = current.Input - last.Input,
                            CachedInput = current.CachedInput - last.CachedInput,
                            Output = current.Output - last.Output,
                            Reasoning = current.Reasoning - last.Reasoning,
                            Total = current.Total - last.Total
                        };
                        session.Events.Add(new UsageEvent { Timestamp = time.Value, Increment = increment, ModelName = model });
                        session.UpdatedAt = time.Value;
                        last = current;
                    }
                }
            }
            // The session total is the last cumulative total. A file with no token growth gives no
            // session but may still carry rate limits.
            session.Total = last;
            session.ModelName = model;
            if (last.Total > 0) file.Session = session;
            return file;
        }

        static RateWindow ReadWindow(Dictionary<string, object> map, DateTime observedAt, List<UsageEvent> codexEvents, DateTime now)
        {
            if (map == null) return null;
            RateWindow window = new RateWindow
            {
                UsedPercent = ReadDouble(map, "used_percent"),
                HasOfficialPercent = true,
                WindowMinutes = (int)ReadLong(map, "window_minutes"),
                ObservedAt = observedAt,
                DataSource = "codex-response",
                SourceLabel = "Codex 最近响应"
            };
            // resets_at is read as Unix seconds and turned into local time. Without it,
            // resets_in_seconds is counted from the observation time.
            if (Read(map, "resets_at") != null) window.ResetsAt = DateTimeOffset.FromUnixTimeSeconds(ReadLong(map, "resets_at")).LocalDateTime;
            else if (Read(map, "resets_in_seconds") != null) window.ResetsAt = observedAt.AddSeconds(ReadLong(map, "resets_in_seconds"));
            DateTime since = now.AddMinutes(-window.WindowMinutes);
            // Sums Codex increments from the last window length before now, for example the last
            // 300 minutes for a 300-minute window.
            window.WindowTokenUsage = codexEvents.Where(e => e.Timestamp > since).Sum(e => e.Increment.Total);
            // Extrapolates from the share already used: 30,000 tokens at 25% used gives 30,000 ×
            // 75 / 25 = 90,000 remaining. At 0% used the estimate is left unset.
            if (window.UsedPercent > 0) window.EstimatedRemainingTokens = (long)(window.WindowTokenUsage * (100 - window.UsedPercent) / window.UsedPercent);
            return window;
        }

        static TokenUsage Sum(IEnumerable<TokenUsage> items)
        {
            TokenUsage total = new TokenUsage();
            foreach (TokenUsage item in items) total.Add(item);
            return total;
        }

        static object Read(Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value : null;
        }

        static Dictionary<string, object> Map(Dictionary<string, object> map, string key)
        {
            return Read(map, key) as Dictionary<string, object>;
        }

        static string ReadString(Dictionary<string, object> map, string key)
        {
            return Read(map, key) as string;
        }

        static double ReadDouble(Dictionary<string, object> map, string key)
        {
            object value = Read(map, key);
            // JSON numbers arrive as int, long, decimal or double. Anything else, including a
            // numeric string or a missing key, reads as 0.
            return value is int || value is long || value is decimal || value is double ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : 0;
        }

        static long ReadLong(Dictionary<string, object> map, string key)
        {
            // Truncates toward zero, so 12.9 becomes 12.
            return (long)ReadDouble(map, key);
        }

        static DateTime? ReadTime(Dictionary<string, object> map, string key)
        {
            DateTimeOffset parsed;
            // A timestamp without an offset is taken as UTC. The result is converted to local
            // time, which is what the today grouping compares against.
            if (DateTimeOffset.TryParse(ReadString(map, key), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed)) return parsed.LocalDateTime;
            return null;
        }
    }
}
