/*
 * Turns JSON-lines usage logs into lists of SessionUsage, each holding per-event token increments,
 * a running total and first and last timestamps. One reader scans several per-user folders for
 * session logs and yields one session per file. The other reads a single proxy log inside
 * DataFolder and groups its records by provider, model and local day. The settings classes load
 * and save a provider list file in that same folder; Load first writes a default file when none
 * exists, then adds any built-in provider whose id is absent.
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
    sealed class ClaudeCodeReader
    {
        /// <summary>
        /// Each file is parsed on its own, and the catch clauses drop only that file, so one locked
        /// or malformed log does not lose the others. Files that yield no tokens are left out.
        /// </summary>
        public List<SessionUsage> ReadSessions()
        {
            List<SessionUsage> sessions = new List<SessionUsage>();
            foreach (string path in DiscoverFiles())
            {
                try
                {
                    SessionUsage usage = ParseFile(path);
                    if (usage != null && usage.Total.Total > 0) sessions.Add(usage);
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
        /// Roots are tried in order, with the environment override first. A path reached through
        /// two roots is returned once, compared without regard to case.
        /// </summary>
        IEnumerable<string> DiscoverFiles()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            List<string> roots = new List<string>();
            string configured = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
            if (!string.IsNullOrWhiteSpace(configured)) roots.Add(Path.Combine(configured, "projects"));
            if (!string.IsNullOrWhiteSpace(home)) roots.Add(Path.Combine(home, ".claude", "projects"));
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
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string root in roots)
            {
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
                IEnumerable<string> files;
                // The listing is turned into a list inside the try because C# does not allow yield
                // return inside a try block that has catch clauses; listing it here also means
                // access errors met while walking subfolders are caught.
                try { files = Directory.EnumerateFiles(root, "*.jsonl", SearchOption.AllDirectories).ToList(); }
                catch (UnauthorizedAccessException) { continue; }
                catch (DirectoryNotFoundException) { continue; }

                foreach (string file in files)
                {
                    if (seen.Add(file)) yield return file;
                }
            }
        }

        /// <summary>
        /// Returns null when no line gives a positive token count. Id, project and model are
        /// overwritten by each counted line, so the last value seen wins.
        /// </summary>
        SessionUsage ParseFile(string path)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
            SessionUsage session = new SessionUsage
            {
                SourcePath = path,
                Id = "claude-" + Path.GetFileNameWithoutExtension(path),
                AgentName = "Claude Code",
                ProjectName = ProjectNameFromPath(path),
            };
            bool started = false;
            // The share flags let the file be read while another process still has it open for
            // writing or deletion.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(fs, Encoding.UTF8, true, 1 << 16))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Cheap text filter: a line without the word anywhere cannot hold usage data,
                    // so it is skipped before the costlier JSON parse.
                    if (line.IndexOf("usage", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Dictionary<string, object> obj;
                    try { obj = serializer.DeserializeObject(line) as Dictionary<string, object>; }
                    catch (ArgumentException) { continue; }
                    catch (InvalidOperationException) { continue; }
                    if (obj == null) continue;
                    // Lines with no parsable time are stamped with the current local time rather
                    // than dropped.
                    DateTime ts = ReadTimestamp(obj, "timestamp") ?? ReadTimestamp(obj, "created_at") ?? DateTime.Now;
                    string sessionId = ReadString(obj, "sessionId");
                    if (string.IsNullOrEmpty(sessionId)) sessionId = ReadString(obj, "session_id");
                    if (!string.IsNullOrEmpty(sessionId)) session.Id = "claude-" + sessionId;
                    string cwd = ReadString(obj, "cwd");
                    // Trailing separators are trimmed first, so a cwd ending in a separator still
                    // gives its last folder name; for example a cwd of work\demo\ gives demo.
                    if (!string.IsNullOrWhiteSpace(cwd)) session.ProjectName = Path.GetFileName(cwd.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

                    Dictionary<string, object> msg = AsMap(Read(obj, "message"));
                    Dictionary<string, object> usage = AsMap(Read(obj, "usage"));
                    // Usage may sit at the top level of the record or inside its message object;
                    // the top level is checked first.
                    if (usage == null && msg != null) usage = AsMap(Read(msg, "usage"));
                    if (usage == null) continue;

                    string model = msg == null ? null : ReadString(msg, "model");
                    if (string.IsNullOrWhiteSpace(model)) model = ReadString(obj, "model");
                    if (!string.IsNullOrWhiteSpace(model)) session.ModelName = model;
                    TokenUsage increment = ReadClaudeUsage(usage);
                    if (increment.Total <= 0) continue;

                    session.Total.Add(increment);
                    session.Events.Add(new UsageEvent { Timestamp = ts, Increment = increment });
                    // StartedAt takes the time of the first counted line and is not compared with
                    // later lines, so it assumes lines come in time order.
                    if (!started || session.StartedAt == default(DateTime)) session.StartedAt = ts;
                    session.UpdatedAt = ts;
                    started = true;
                }
            }
            if (!started) return null;
            if (string.IsNullOrWhiteSpace(session.ProjectName)) session.ProjectName = "Claude Code";
            return session;
        }

        /// <summary>
        /// Cache creation and cache reads are counted inside Input, and also as CachedInput.
        /// Reasoning is kept apart and left out of Total. Example: input 100, cache creation 20,
        /// cache read 300, output 50, thinking 10 gives Input 420, CachedInput 320, Output 50,
        /// Reasoning 10, Total 470.
        /// </summary>
        static TokenUsage ReadClaudeUsage(Dictionary<string, object> usage)
        {
            long uncachedInput = ReadLong(usage, "input_tokens");
            long cacheCreation = ReadLong(usage, "cache_creation_input_tokens");
            long cacheRead = ReadLong(usage, "cache_read_input_tokens");
            long output = ReadLong(usage, "output_tokens");
            long reasoning = ReadLong(usage, "thinking_tokens") + ReadLong(usage, "reasoning_tokens");
            return new TokenUsage
            {
                Input = uncachedInput + cacheCreation + cacheRead,
                CachedInput = cacheCreation + cacheRead,
                Output = output,
                Reasoning = reasoning,
                Total = uncachedInput + cacheCreation + cacheRead + output,
            };
        }

        /// <summary>
        /// Takes the parent folder name, drops one leading dash, splits on dashes and keeps the
        /// last piece; a folder named -C--work-demo splits into C, work, demo and gives demo. The
        /// cwd field in the log, when present, replaces this guess.
        /// </summary>
        static string ProjectNameFromPath(string path)
        {
            try
            {
                string encodedProject = Path.GetFileName(Path.GetDirectoryName(path));
                if (string.IsNullOrWhiteSpace(encodedProject)) return "Claude Code";
                if (encodedProject.StartsWith("-", StringComparison.Ordinal)) encodedProject = encodedProject.Substring(1);
                string[] parts = encodedProject.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                return parts.Length == 0 ? encodedProject : parts[parts.Length - 1];
            }
            catch (ArgumentException) { return "Claude Code"; }
        }

        static object Read(Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value : null;
        }

        static Dictionary<string, object> AsMap(object value)
        {
            return value as Dictionary<string, object>;
        }

        static string ReadString(Dictionary<string, object> map, string key)
        {
            object value = Read(map, key);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Numbers from the serializer arrive as boxed int, long, double or decimal; doubles and
        /// decimals are cut toward zero. Other values go through text parsing with
        /// NumberStyles.Any, so a string such as 1,234 becomes 1234. Missing or unparsable values
        /// count as zero.
        /// </summary>
        static long ReadLong(Dictionary<string, object> map, string key)
        {
            object value = Read(map, key);
            if (value == null) return 0;
            if (value is int) return (int)value;
            if (value is long) return (long)value;
            if (value is double) return (long)(double)value;
            if (value is decimal) return (long)(decimal)value;
            long parsed;
            return long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        }

        /// <summary>
        /// Times with no offset are read as UTC, then shifted to local time so they line up with
        /// DateTime.Now fallbacks.
        /// </summary>
        static DateTime? ReadTimestamp(Dictionary<string, object> map, string key)
        {
            string value = ReadString(map, key);
            if (string.IsNullOrWhiteSpace(value)) return null;
            DateTime parsed;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
                return parsed.ToLocalTime();
            return null;
        }
    }

    sealed class ApiProxyUsageReader
    {
        /// <summary>
        /// Shared folder for the proxy log and the provider settings file.
        /// </summary>
        public static string DataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexMeter"); }
        }

        public static string UsageLogPath
        {
            get { return Path.Combine(DataFolder, "api-proxy-usage.jsonl"); }
        }

        /// <summary>
        /// One session is made per provider, model and local calendar day. The key ignores case, so
        /// records differing only in letter case share a session. Records that fail to parse are
        /// skipped one by one.
        /// </summary>
        public List<SessionUsage> ReadSessions()
        {
            Dictionary<string, SessionUsage> sessions = new Dictionary<string, SessionUsage>(StringComparer.OrdinalIgnoreCase);
            string path = UsageLogPath;
            if (!File.Exists(path)) return new List<SessionUsage>();

            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 32 };
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 1 << 16))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        Dictionary<string, object> obj = serializer.DeserializeObject(line) as Dictionary<string, object>;
                        if (obj == null) continue;
                        DateTime time = ReadTime(obj, "timestamp") ?? DateTime.Now;
                        string provider = ReadString(obj, "provider");
                        // Missing provider and model get fixed fallback labels, so such records
                        // still group together instead of being dropped.
                        if (string.IsNullOrWhiteSpace(provider)) provider = "API 代理";
                        string model = ReadString(obj, "model");
                        if (string.IsNullOrWhiteSpace(model)) model = "未知模型";
                        // The day part is also used in the session Id, so each day of the same
                        // provider and model shows as its own session.
                        string day = time.ToLocalTime().ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                        string key = provider + "|" + model + "|" + day;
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
                                StartedAt = time,
                                UpdatedAt = time
                            };
                            sessions[key] = session;
                        }

                        TokenUsage usage = new TokenUsage
                        {
                            Input = ReadLong(obj, "input"),
                            CachedInput = ReadLong(obj, "cachedInput"),
                            Output = ReadLong(obj, "output"),
                            Reasoning = ReadLong(obj, "reasoning"),
                            Total = ReadLong(obj, "total")
                        };
                        // When total is missing or not positive, it is rebuilt from input plus
                        // output; input 1000 and output 200 with no total give 1200. A record that
                        // still comes to zero is skipped.
                        if (usage.Total <= 0) usage.Total = usage.Input + usage.Output;
                        if (usage.Total <= 0) continue;

                        session.Events.Add(new UsageEvent { Timestamp = time, Increment = usage });
                        session.Total.Add(usage);
                        // Both ends are widened by comparison, so records out of time order still
                        // give the true first and last times.
                        if (time < session.StartedAt) session.StartedAt = time;
                        if (time > session.UpdatedAt) session.UpdatedAt = time;
                    }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                    catch (FormatException) { }
                }
            }

            return new List<SessionUsage>(sessions.Values);
        }

        /// <summary>
        /// Lowercases letters and digits and turns each run of other characters into one dash,
        /// trimmed at both ends. Example: My Model/v2.5 gives my-model-v2-5. Input with no letters
        /// or digits gives unknown.
        /// </summary>
        static string SafeId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "unknown";
            StringBuilder builder = new StringBuilder();
            foreach (char ch in value)
            {
                if (char.IsLetterOrDigit(ch)) builder.Append(char.ToLowerInvariant(ch));
                else if (builder.Length == 0 || builder[builder.Length - 1] != '-') builder.Append('-');
            }
            string result = builder.ToString().Trim('-');
            return string.IsNullOrEmpty(result) ? "unknown" : result;
        }

        /// <summary>
        /// An empty string fails TryParse, so a missing key returns null and the caller falls back
        /// to the current time.
        /// </summary>
        static DateTime? ReadTime(Dictionary<string, object> map, string key)
        {
            string value = ReadString(map, key);
            DateTime parsed;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
                return parsed.ToLocalTime();
            return null;
        }

        /// <summary>
        /// Unlike the session log reader, missing keys give an empty string, not null.
        /// </summary>
        static string ReadString(Dictionary<string, object> map, string key)
        {
            if (map == null) return "";
            object value;
            return map.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Convert.ToInt64 rounds fractional numbers and parses numeric strings; anything it cannot
        /// convert counts as zero.
        /// </summary>
        static long ReadLong(Dictionary<string, object> map, string key)
        {
            if (map == null) return 0;
            object value;
            if (!map.TryGetValue(key, out value) || value == null) return 0;
            try { return Convert.ToInt64(value, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }
    }

    sealed class ApiProxyProviderSetting
    {
        public string Id;
        public string DisplayName;
        public bool Enabled;
        public string BaseUrl;
        public string ApiKey;
        public string DefaultModel;
        public List<string> ModelPrefixes = new List<string>();
        /// <summary>
        /// True when a key with at least one non-space character is set.
        /// </summary>
        public bool HasApiKey { get { return !string.IsNullOrWhiteSpace(ApiKey); } }
    }

    sealed class ApiProxyProviderSettings
    {
        /// <summary>
        /// Used when the file gives no value; Save also writes this id back when the field is
        /// blank.
        /// </summary>
        public string DefaultProvider = "deepseek";
        public List<ApiProxyProviderSetting> Providers = new List<ApiProxyProviderSetting>();

        public static string ConfigPath
        {
            get { return Path.Combine(ApiProxyUsageReader.DataFolder, "api-proxy-providers.json"); }
        }

        /// <summary>
        /// Any failure, such as unreadable file, bad JSON, a root that is not an object or a
        /// providers value that is not an array, returns the built-in defaults instead. Entries
        /// without an id are dropped. Built-in providers missing from the file are added after the
        /// file's own entries.
        /// </summary>
        public static ApiProxyProviderSettings Load()
        {
            EnsureSampleConfig();
            ApiProxyProviderSettings settings = new ApiProxyProviderSettings();
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
                Dictionary<string, object> root = serializer.DeserializeObject(File.ReadAllText(ConfigPath, Encoding.UTF8)) as Dictionary<string, object>;
                if (root == null) return CreateDefault();
                // A missing key gives an empty string here; Save turns a blank value back into the
                // default id.
                settings.DefaultProvider = ReadString(root, "defaultProvider");
                object value; object[] items = root.TryGetValue("providers", out value) ? value as object[] : null;
                if (items == null) return CreateDefault();
                foreach (object raw in items)
                {
                    Dictionary<string, object> map = raw as Dictionary<string, object>;
                    if (map == null) continue;
                    ApiProxyProviderSetting item = new ApiProxyProviderSetting
                    {
                        Id = ReadString(map, "id"),
                        DisplayName = ReadString(map, "displayName"),
                        Enabled = ReadBool(map, "enabled"),
                        BaseUrl = ReadString(map, "baseUrl"),
                        ApiKey = ReadString(map, "apiKey"),
                        DefaultModel = ReadString(map, "defaultModel")
                    };
                    object[] prefixes = map.TryGetValue("modelPrefixes", out value) ? value as object[] : null;
                    if (prefixes != null)
                    {
                        foreach (object p in prefixes)
                        {
                            string text = Convert.ToString(p, CultureInfo.InvariantCulture);
                            if (!string.IsNullOrWhiteSpace(text)) item.ModelPrefixes.Add(text);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(item.Id)) settings.Providers.Add(item);
                }
                EnsureDefaultProviders(settings);
                return settings;
            }
            catch { return CreateDefault(); }
        }

        /// <summary>
        /// Writes the whole list each time, replacing nulls with empty strings, as indented UTF-8
        /// without a byte order mark. The folder is created first so the first save on a new
        /// machine does not fail.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(ApiProxyUsageReader.DataFolder);
            List<object> providers = new List<object>();
            foreach (ApiProxyProviderSetting p in Providers)
            {
                providers.Add(new Dictionary<string, object>
                {
                    { "id", p.Id ?? "" }, { "displayName", p.DisplayName ?? "" }, { "enabled", p.Enabled },
                    { "baseUrl", p.BaseUrl ?? "" }, { "apiKey", p.ApiKey ?? "" }, { "defaultModel", p.DefaultModel ?? "" },
                    { "modelPrefixes", p.ModelPrefixes.ToArray() }
                });
            }
            Dictionary<string, object> root = new Dictionary<string, object>
            {
                { "defaultProvider", string.IsNullOrWhiteSpace(DefaultProvider) ? "deepseek" : DefaultProvider },
                { "providers", providers.ToArray() }
            };
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
            File.WriteAllText(ConfigPath, PrettyJson(serializer.Serialize(root)), new UTF8Encoding(false));
        }

        /// <summary>
        /// Ids compare without regard to case; the first match in list order is returned, or null.
        /// </summary>
        public ApiProxyProviderSetting Find(string id)
        {
            foreach (ApiProxyProviderSetting p in Providers)
                if (string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        /// <summary>
        /// An entry with a matching id keeps its place and object, and only its fields are
        /// overwritten. ModelPrefixes takes the caller's list itself, so later changes to that list
        /// show in these settings.
        /// </summary>
        public void Upsert(ApiProxyProviderSetting provider)
        {
            ApiProxyProviderSetting existing = Find(provider.Id);
            if (existing == null)
            {
                Providers.Add(provider);
                return;
            }
            existing.DisplayName = provider.DisplayName;
            existing.Enabled = provider.Enabled;
            existing.BaseUrl = provider.BaseUrl;
            existing.ApiKey = provider.ApiKey;
            existing.DefaultModel = provider.DefaultModel;
            existing.ModelPrefixes = provider.ModelPrefixes;
        }

        /// <summary>
        /// Writes the defaults only when no file exists, so an existing file is never replaced
        /// here.
        /// </summary>
        public static void EnsureSampleConfig()
        {
            Directory.CreateDirectory(ApiProxyUsageReader.DataFolder);
            if (File.Exists(ConfigPath)) return;
            CreateDefault().Save();
        }

        /// <summary>
        /// All built-in providers start disabled with empty keys, so nothing is used until a key is
        /// entered and the entry enabled.
        /// </summary>
        static ApiProxyProviderSettings CreateDefault()
        {
            return new ApiProxyProviderSettings
            {
                Providers =
                {
                    new ApiProxyProviderSetting { Id = "deepseek", DisplayName = "DeepSeek", Enabled = false, BaseUrl = "https://api.deepseek.com/v1", ApiKey = "", DefaultModel = "deepseek-v4-pro", ModelPrefixes = new List<string>{"deepseek"} },
                    new ApiProxyProviderSetting { Id = "qwen", DisplayName = "通义千问", Enabled = false, BaseUrl = "https://dashscope.aliyuncs.com/compatible-mode/v1", ApiKey = "", DefaultModel = "qwen-plus", ModelPrefixes = new List<string>{"qwen", "qwq"} },
                    new ApiProxyProviderSetting { Id = "doubao", DisplayName = "豆包", Enabled = false, BaseUrl = "https://ark.cn-beijing.volces.com/api/v3", ApiKey = "", DefaultModel = "请填写 ep- 开头的接入点 ID", ModelPrefixes = new List<string>{"doubao", "ep-"} }
                }
            };
        }

        /// <summary>
        /// Only ids not already present are added, so entries the user edited are kept as they are.
        /// </summary>
        static void EnsureDefaultProviders(ApiProxyProviderSettings settings)
        {
            ApiProxyProviderSettings defaults = CreateDefault();
            foreach (ApiProxyProviderSetting p in defaults.Providers)
                if (settings.Find(p.Id) == null) settings.Providers.Add(p);
        }

        /// <summary>
        /// Adds line breaks after braces, brackets and commas outside strings, indents two spaces
        /// per level, and puts a space after each colon. Example: {"a":[1]} becomes five lines,
        /// with "a": [ indented two spaces and 1 indented four. An empty [] spans lines. Quotes
        /// preceded by a backslash do not toggle the in-string flag, and Math.Max keeps indentation
        /// from going negative.
        /// </summary>
        static string PrettyJson(string compact)
        {
            StringBuilder sb = new StringBuilder();
            int indent = 0; bool inString = false;
            for (int i = 0; i < compact.Length; i++)
            {
                char ch = compact[i];
                if (ch == '"' && (i == 0 || compact[i - 1] != '\\')) inString = !inString;
                if (!inString && (ch == '{' || ch == '[')) { sb.Append(ch).AppendLine(); indent++; sb.Append(new string(' ', indent * 2)); continue; }
                if (!inString && (ch == '}' || ch == ']')) { sb.AppendLine(); indent--; sb.Append(new string(' ', Math.Max(0, indent) * 2)).Append(ch); continue; }
                if (!inString && ch == ',') { sb.Append(ch).AppendLine(); sb.Append(new string(' ', indent * 2)); continue; }
                if (!inString && ch == ':') { sb.Append(": "); continue; }
                sb.Append(ch);
            }
            return sb.ToString();
        }

        static string ReadString(Dictionary<string, object> map, string key)
        {
            if (map == null) return "";
            object value; return map.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Missing, null or unconvertible values read as false, so an entry without a valid enabled
        /// flag loads as disabled.
        /// </summary>
        static bool ReadBool(Dictionary<string, object> map, string key)
        {
            object value; if (map == null || !map.TryGetValue(key, out value) || value == null) return false;
            try { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); } catch { return false; }
        }
    }
}
