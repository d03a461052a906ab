/*
 * Copies tool-server definitions from the main profile's settings into one copy's settings, adding
 * only names the copy lacks. CopyFromMain finds the first existing source file and, by the app's
 * McpKind, picks a JSON merge under a given key or a line-based TOML merge. Both merges return how
 * many servers were added and leave the target file untouched when that is zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace FreeDesktop {
    static class Mcp {
        /// <summary>
        /// Captures the server name of an [mcp_servers.NAME] header, quoted or bare; subtables such
        /// as [mcp_servers.NAME.env] give the same name.
        /// </summary>
        static readonly Regex TomlServer = new Regex(@"^\s*\[mcp_servers\.(""[^""]+""|[^.\]\s]+)",
                                                     RegexOptions.Multiline);

        /* copies any MCP servers the copy does not define yet; they never overwrite its own */
        public static int CopyFromMain(Install c, Profile p) {
            // -1 means nothing applies: a main profile, no configured file, no existing source, or
            // an unknown kind.
            if (p.IsMain || c.App.McpFile == null) return -1;
            // McpFile lists alternatives separated by bars; the first that expands and exists is
            // the source.
            string src = c.App.McpFile.Split('|').Select(x => AppFiles.Expand(x, c)).FirstOrDefault(x => x != null && File.Exists(x));
            if (src == null) return -1;
            switch (c.App.McpKind) {
                case "claude": return MergeJson(src, Path.Combine(AppFiles.UserData(c, p), "claude_desktop_config.json"), "mcpServers");
                case "opencode": return MergeJson(src, Path.Combine(p.Dir, "config", "opencode", "opencode.json"), "mcp");
                case "codex": return MergeToml(src, Path.Combine(Launcher.CodexHome(p), "config.toml"));
            }
            return -1;
        }

        static int MergeJson(string src, string dest, string key) {
            JavaScriptSerializer js = new JavaScriptSerializer();
            Dictionary<string, object> s = js.DeserializeObject(File.ReadAllText(src)) as Dictionary<string, object>;
            object raw;
            // A source without an object under the key contributes nothing.
            if (s == null || !s.TryGetValue(key, out raw) || !(raw is Dictionary<string, object>)) return 0;
            Dictionary<string, object> d = File.Exists(dest)
                ? js.DeserializeObject(File.ReadAllText(dest)) as Dictionary<string, object> : null;
            if (d == null) d = new Dictionary<string, object>();
            object outer;
            Dictionary<string, object> target = d.TryGetValue(key, out outer) ? outer as Dictionary<string, object> : null;
            // A missing or non-object key in the target is replaced by a new empty object.
            if (target == null) { target = new Dictionary<string, object>(); d[key] = target; }
            int added = 0;
            foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)raw) {
                if (!target.ContainsKey(kv.Key)) { target[kv.Key] = kv.Value; added++; }
            }
            if (added > 0) {
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // The whole target object is written back as JSON in UTF-8 without a byte-order
                // mark.
                File.WriteAllText(dest, js.Serialize(d), new UTF8Encoding(false));
            }
            return added;
        }

        static int MergeToml(string src, string dest) {
            string[] lines = File.ReadAllLines(src);
            string existing = File.Exists(dest) ? File.ReadAllText(dest) : "";
            HashSet<string> defined = new HashSet<string>(TomlServer.Matches(existing).Cast<Match>().Select(m => m.Groups[1].Value));
            StringBuilder copy = new StringBuilder();
            HashSet<string> added = new HashSet<string>();
            string current = null;
            foreach (string line in lines) {
                string trimmed = line.TrimStart();
                // Each table header decides whether the following lines are copied: a server not
                // yet defined starts copying, any other header stops it, and lines before the
                // first header are never copied. Example: [mcp_servers.a], its lines and
                // [mcp_servers.a.env] with its lines are copied until [other] appears.
                if (trimmed.StartsWith("[")) {
                    Match m = TomlServer.Match(line);
                    current = m.Success && !defined.Contains(m.Groups[1].Value) ? m.Groups[1].Value : null;
                    if (current != null) added.Add(current);
                }
                if (current != null) copy.AppendLine(line);
            }
            if (added.Count == 0) return 0;
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // A newline is added first when the file does not end with one, so the blank line and
            // the comment start on their own lines.
            string sep = existing.Length == 0 || existing.EndsWith("\n") ? "" : Environment.NewLine;
            File.AppendAllText(dest, sep + Environment.NewLine +
                                     "# MCP servers copied from the main profile by FreeDesktop" + Environment.NewLine +
                                     copy, new UTF8Encoding(false));
            return added.Count;
        }
    }
}
