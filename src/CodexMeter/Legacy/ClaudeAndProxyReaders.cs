/*
 * Collects token usage from two JSON Lines sources and returns it as lists of SessionUsage.
 * ClaudeCodeReader searches several project folders for .jsonl transcripts and turns each file
 * into one session built from the lines that carry a usage object. ApiProxyUsageReader reads one
 * log under the local application data folder and groups its records into one session per
 * provider, model and local day. Both open files with shared read, write and delete access so a
 * writer can keep appending, and both skip lines that fail to parse instead of aborting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace CodexMeter
{
    internal sealed class ClaudeCodeReader
    {
        /// <summary>
        /// Each discovered file is parsed on its own, and the listed exceptions discard only that
        /// file. A session is kept only when its summed total is above zero; ParseFile already
        /// returns null when no line counted.
        /// </summary>
        public List<SessionUsage> ReadSessions()
        {
            var sessions = new List<SessionUsage>();
            foreach (var file in DiscoverFiles())
            {
                try
                {
                    var session = ParseFile(file);
                    if (session != null && session.Total.Total > 0)
                        sessions.Add(session);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (FormatException) { }
            }
            return sessions;
        }

        /// <summary>
        /// Roots are tried in a fixed order: CLAUDE_CONFIG_DIR first, then the user profile's
        /// .claude folder, then the roaming and local variants. Files are yielded lazily, and the
        /// same path text (compared ignoring case) is yielded only once across roots.
        /// </summary>
        private IEnumerable<string> DiscoverFiles()
        {
            var roots = new List<string>();
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var configured = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
            if (!string.IsNullOrWhiteSpace(configured))
                roots.Add(Path.Combine(configured, "projects"));
            if (!string.IsNullOrWhiteSpace(userProfile))
                roots.Add(Path.Combine(userProfile, ".claude", "projects"));
            if (!string.IsNullOrWhiteSpace(roaming))
            {
                roots.Add(Path.Combine(roaming, "Claude", "projects"));
                roots.Add(Path.Combine(roaming, "claude-code", "projects"));
            }
            if (!string.IsNullOrWhiteSpace(local))
            {
                roots.Add(Path.Combine(local, "Claude", "projects"));
                roots.Add(Path.Combine(local, "claude-code", "projects"));
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in roots)
            {
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
                IEnumerable<string> files;
                // C# forbids yield return inside a try that has catch clauses, and EnumerateFiles
                // throws lazily, so ToList pulls the whole recursive listing inside this try; an
                // unreadable root is then skipped as a whole.
                try { files = Directory.EnumerateFiles(root, "*.jsonl", SearchOption.AllDirectories).ToList(); }
                catch (UnauthorizedAccessException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                foreach (var file in files)
                {
                    if (!seen.Add(file)) continue;
                    yield return file;
                }
            }
        }

        /// <summary>
        /// The file name seeds the Id and ProjectName, but any line that passes the usage prefilter
        /// and parses can replace them. The last non-empty sessionId and the last cwd seen win.
        /// </summary>
        private SessionUsage ParseFile(string path)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
            var session = new SessionUsage
            {
                SourcePath = path,
                Id = "claude-" + Path.GetFileNameWithoutExtension(path),
                AgentName = "Claude Code",
                ProjectName = ProjectNameFromPath(path)
            };
            bool hasUsage = false;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 65536))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // A cheap text check before JSON parsing. Lines without "usage" anywhere, in
                    // any case, are never parsed, so their timestamp, sessionId or cwd are
                    // ignored.
                    if (line.IndexOf("usage", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Dictionary<string, object> map;
                    try { map = serializer.DeserializeObject(line) as Dictionary<string, object>; }
                    catch (ArgumentException) { continue; }
                    catch (InvalidOperationException) { continue; }
                    if (map == null) continue;
                    // A line with neither timestamp field is stamped with the current local time.
                    var ts = ReadTimestamp(map, "timestamp") ?? ReadTimestamp(map, "created_at") ?? DateTime.Now;
                    var sessionId = ReadString(map, "sessionId");
                    if (string.IsNullOrEmpty(sessionId)) sessionId = ReadString(map, "session_id");
                    // This and the cwd update run before the usage check, so a parsed line without
                    // a usage object still renames the session.
                    if (!string.IsNullOrEmpty(sessionId)) session.Id = "claude-" + sessionId;
                    var cwd = ReadString(map, "cwd");
                    if (!string.IsNullOrWhiteSpace(cwd))
                        session.ProjectName = Path.GetFileName(cwd.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    var message = AsMap(Read(map, "message"));
                    var usage = AsMap(Read(map, "usage"));
                    // A top-level usage object takes precedence over message.usage.
                    if (usage == null && message != null) usage = AsMap(Read(message, "usage"));
                    if (usage == null) continue;
                    // The model inside message is preferred over a top-level one, and the last
                    // model found in the file is what the session keeps.
                    var model = message == null ? null : ReadString(message, "model");
                    if (string.IsNullOrWhiteSpace(model)) model = ReadString(map, "model");
                    if (!string.IsNullOrWhiteSpace(model)) session.ModelName = model;
                    var parsed = ReadClaudeUsage(usage);
                    if (parsed.Total <= 0) continue;
                    session.Total.Add(parsed);
                    session.Events.Add(new UsageEvent { Timestamp = ts, Increment = parsed });
                    // StartedAt comes from the first counted line and UpdatedAt from the last one
                    // in file order, not from the earliest and latest times.
                    if (!hasUsage || session.StartedAt == default(DateTime)) session.StartedAt = ts;
                    session.UpdatedAt = ts;
                    hasUsage = true;
                }
            }
            if (!hasUsage) return null;
            if (string.IsNullOrWhiteSpace(session.ProjectName)) session.ProjectName = "Claude Code";
            return session;
        }
        /// <summary>
        /// Cache creation and cache read tokens are folded into Input and also reported as
        /// CachedInput; thinking and reasoning tokens are summed but left out of Total. Example:
        /// input 10, cache creation 200, cache read 300, output 50, thinking 20 gives Input 510,
        /// CachedInput 500, Output 50, Reasoning 20, Total 560.
        /// </summary>
        private static TokenUsage ReadClaudeUsage(Dictionary<string, object> usage)
        {
            long input = ReadLong(usage, "input_tokens");
            long cacheCreation = ReadLong(usage, "cache_creation_input_tokens");
            long cacheRead = ReadLong(usage, "cache_read_input_tokens");
            long output = ReadLong(usage, "output_tokens");
            long thinking = ReadLong(usage, "thinking_tokens") + ReadLong(usage, "reasoning_tokens");
            return new TokenUsage { Input = input + cacheCreation + cacheRead, CachedInput = cacheCreation + cacheRead, Output = output, Reasoning = thinking, Total = input + cacheCreation + cacheRead + output };
        }
        /// <summary>
        /// Takes the transcript's parent folder name, drops one leading dash, splits on dashes and
        /// keeps the last piece. Example: "-home-me-my-app" splits into home, me, my, app and
        /// returns "app". A name made only of dashes returns those dashes unchanged. Invalid path
        /// characters fall back to the fixed label.
        /// </summary>
        private static string ProjectNameFromPath(string path)
        {
            try
            {
                var parent = Path.GetFileName(Path.GetDirectoryName(path));
                if (string.IsNullOrWhiteSpace(parent)) return "Claude Code";
                if (parent.StartsWith("-", StringComparison.Ordinal)) parent = parent.Substring(1);
                var pieces = parent.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (pieces.Length > 0) return pieces[pieces.Length - 1];
                return parent;
            }
            catch (ArgumentException) { return "Claude Code"; }
        }
        private static object Read(Dictionary<string, object> map, string key)
        {
            if (map == null) return null;
            object value;
            return map.TryGetValue(key, out value) ? value : null;
        }
        private static Dictionary<string, object> AsMap(object value)
        {
            return value as Dictionary<string, object>;
        }
        private static string ReadString(Dictionary<string, object> map, string key)
        {
            var value = Read(map, key);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Whole numbers come back as int or long; double and decimal values are truncated toward
        /// zero. Any other type is parsed from its invariant string with NumberStyles.Any, and a
        /// missing or unparsable value yields 0.
        /// </summary>
        private static long ReadLong(Dictionary<string, object> map, string key)
        {
            var value = Read(map, key);
            if (value == null) return 0;
            if (value is int) return (int)value;
            if (value is long) return (long)value;
            if (value is double) return (long)(double)value;
            if (value is decimal) return (long)(decimal)value;
            long parsed;
            return long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        }
        /// <summary>
        /// A string with no offset is read as UTC and then converted to local time. An empty or
        /// unparsable value returns null so the caller can try the next field.
        /// </summary>
        private static DateTime? ReadTimestamp(Dictionary<string, object> map, string key)
        {
            var raw = ReadString(map, key);
            if (string.IsNullOrWhiteSpace(raw)) return null;
            DateTime parsed;
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed)) return parsed.ToLocalTime();
            return null;
        }
    }
    internal sealed class ApiProxyUsageReader
    {
        public static string DataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexMeter"); }
        }
        public static string UsageLogPath
        {
            get { return Path.Combine(DataFolder, "api-proxy-usage.jsonl"); }
        }
        /// <summary>
        /// Records are grouped under the key provider|model|local day, compared ignoring case.
        /// Provider and model spellings differing only in case therefore share one session, which
        /// keeps the labels of the first record seen. Only parse errors are caught per line; errors
        /// from opening or reading the file reach the caller.
        /// </summary>
        public List<SessionUsage> ReadSessions()
        {
            var sessions = new Dictionary<string, SessionUsage>(StringComparer.OrdinalIgnoreCase);
            var path = UsageLogPath;
            if (!File.Exists(path)) return new List<SessionUsage>();
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 32 };
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 65536))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        var map = serializer.DeserializeObject(line) as Dictionary<string, object>;
                        if (map == null) continue;
                        // A missing or unparsable timestamp uses the current time, which puts the
                        // record in today's group.
                        var timestamp = ReadTime(map, "timestamp") ?? DateTime.Now;
                        var provider = ReadString(map, "provider");
                        if (string.IsNullOrWhiteSpace(provider)) provider = "API 代理";
                        var model = ReadString(map, "model");
                        if (string.IsNullOrWhiteSpace(model)) model = "未知模型";
                        // ReadTime and DateTime.Now both return local times, so this day is the
                        // local calendar day.
                        var day = timestamp.ToLocalTime().ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                        var key = provider + "|" + model + "|" + day;
                        SessionUsage session;
                        if (!sessions.TryGetValue(key, out session))
                        {
                            session = new SessionUsage
                            {
                                Id = "api-proxy-" + SafeId(provider) + "-" + SafeId(model) + "-" + day,
                                SourcePath = path,
                                ProjectName = "API代理 · " + provider,
                                AgentName = provider,
                                ModelName = model,
                                StartedAt = timestamp,
                                UpdatedAt = timestamp
                            };
                            sessions[key] = session;
                        }
                        var usage = new TokenUsage
                        {
                            Input = ReadLong(map, "input"),
                            CachedInput = ReadLong(map, "cachedInput"),
                            Output = ReadLong(map, "output"),
                            Reasoning = ReadLong(map, "reasoning"),
                            Total = ReadLong(map, "total")
                        };
                        // When total is missing or not positive, it is rebuilt as input plus
                        // output. A record that is still zero adds nothing.
                        if (usage.Total <= 0) usage.Total = usage.Input + usage.Output;
                        if (usage.Total <= 0) continue;
                        session.Events.Add(new UsageEvent { Timestamp = timestamp, Increment = usage });
                        session.Total.Add(usage);
                        // The minimum and maximum are taken here, so records logged out of order
                        // still widen the session's time range correctly.
                        if (timestamp < session.StartedAt) session.StartedAt = timestamp;
                        if (timestamp > session.UpdatedAt) session.UpdatedAt = timestamp;
                    }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                    catch (FormatException) { }
                }
            }
            return new List<SessionUsage>(sessions.Values);
        }
        /// <summary>
        /// Lowercases letters and digits, collapses each run of other characters into one dash, and
        /// trims dashes from the ends. Example: "Claude 3.5 Sonnet" becomes "claude-3-5-sonnet".
        /// Non-Latin letters count as letters and are kept. An empty result becomes "unknown".
        /// </summary>
        private static string SafeId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "unknown";
            var sb = new StringBuilder();
            foreach (var ch in value)
            {
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
                else if (sb.Length == 0 || sb[sb.Length - 1] != '-') sb.Append('-');
            }
            var id = sb.ToString().Trim('-');
            return string.IsNullOrEmpty(id) ? "unknown" : id;
        }
        /// <summary>
        /// An empty string fails TryParse, so a missing field returns null. Values without an
        /// offset are read as UTC and then converted to local time.
        /// </summary>
        private static DateTime? ReadTime(Dictionary<string, object> map, string key)
        {
            var raw = ReadString(map, key);
            DateTime parsed;
            return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed) ? parsed.ToLocalTime() : (DateTime?)null;
        }
        /// <summary>
        /// Unlike the Claude reader, this returns an empty string rather than null, which lets
        /// callers use plain whitespace checks.
        /// </summary>
        private static string ReadString(Dictionary<string, object> map, string key)
        {
            if (map == null) return "";
            object value;
            return map.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }
        /// <summary>
        /// Convert.ToInt64 rounds doubles to the nearest even integer, so 2.5 gives 2 and 3.5 gives
        /// 4, whereas the Claude reader truncates. Strings are parsed, and any conversion failure
        /// yields 0.
        /// </summary>
        private static long ReadLong(Dictionary<string, object> map, string key)
        {
            if (map == null) return 0;
            object value;
            if (!map.TryGetValue(key, out value) || value == null) return 0;
            try { return Convert.ToInt64(value, CultureInfo.InvariantCulture); } catch { return 0; }
        }
    }
}
