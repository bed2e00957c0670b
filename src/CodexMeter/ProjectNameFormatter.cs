/*
 * Maps a raw workspace name to a display label by trying rules in a fixed order. The order is user
 * aliases, then the built-in table, then prefix rules, then names with CJK characters kept as they
 * are, then word prettifying. Aliases are read once from project-aliases.json under the local
 * application data folder, and both lookup tables ignore case.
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
    internal static class ProjectNameFormatter
    {
        private static readonly Dictionary<string, string> BuiltIn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"wo-x", "Codex 用量监控"}, {"new-chat", "新对话"}, {"zh", "中文工作区"}, {"ban", "BAN 工作区"}
        };

        /// <summary>
        /// Filled once, when the class is first used, so later edits to the alias file are not seen
        /// by this process.
        /// </summary>
        private static readonly Dictionary<string, string> Custom = LoadCustom();

        public static string Display(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "未命名工作区";
            string value;
            // A user alias wins over the built-in table. An alias whose value is blank is skipped,
            // and the lookup falls through to the later rules.
            if (Custom.TryGetValue(raw, out value) && !string.IsNullOrWhiteSpace(value)) return value.Trim();
            if (BuiltIn.TryGetValue(raw, out value)) return value;
            if (raw.StartsWith("files-mentioned-by-the-user-", StringComparison.OrdinalIgnoreCase))
            {
                var remainder = raw.Substring("files-mentioned-by-the-user-".Length);
                // A remainder over 18 characters, or one made only of hex digits, gets the generic
                // label. An empty remainder also counts as all hex. For example "…-3fa9" gives the
                // generic label, while "…-notes" gives "用户文件 · Notes".
                if (remainder.Length > 18 || remainder.All(Uri.IsHexDigit)) return "用户文件 · 临时资料";
                return "用户文件 · " + PrettyWords(remainder);
            }
            if (raw.StartsWith("skill-git-clone-", StringComparison.OrdinalIgnoreCase)) return "GitHub 技能项目";
            if (raw.StartsWith("github-skills-", StringComparison.OrdinalIgnoreCase))
            {
                // Takes the last hyphen-separated part. "github-skills-pdf" gives "pdf", which
                // becomes "GitHub 技能 · PDF", and a trailing hyphen leaves only the bare label.
                var suffix = raw.Split('-').LastOrDefault();
                return "GitHub 技能" + (string.IsNullOrWhiteSpace(suffix) ? "" : " · " + PrettyWords(suffix));
            }
            // Any character in U+4E00–U+9FFF keeps the raw name unchanged.
            if (raw.Any(c => c >= '\u4e00' && c <= '\u9fff')) return raw;
            return PrettyWords(raw);
        }

        private static string PrettyWords(string raw)
        {
            // Hyphens and underscores become spaces. Results of four characters or fewer are
            // uppercased ("api" becomes "API"), and longer ones are title-cased ("my_tool-kit"
            // becomes "My Tool Kit").
            var value = raw.Replace('-', ' ').Replace('_', ' ').Trim();
            if (value.Length <= 4) return value.ToUpperInvariant();
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.ToLowerInvariant());
        }

        private static Dictionary<string, string> LoadCustom()
        {
            // Any failure while reading, parsing or copying returns an empty table, so Display
            // falls back to the other rules.
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexMeter", "project-aliases.json");
                if (!File.Exists(path)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var json = File.ReadAllText(path, Encoding.UTF8);
                var values = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(json);
                // Re-keys with a case-insensitive comparer to match BuiltIn. Keys that differ only
                // by case throw here, and the catch then discards the whole file.
                return new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
