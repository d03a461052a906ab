/*
 * Finds the coding agents installed on the machine and runs one as a child process on a prompt
 * inside a chosen folder. Find assembles the list from executables on the PATH and from the given
 * installs and profiles, using OnPath for every PATH lookup. Run builds a command line that
 * depends on the agent kind, starts the process with all output redirected, and sends each output
 * line through Describe before handing it to the caller's callback. Kill ends a running agent
 * together with any child processes it started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace FreeDesktop {
    /// <summary>
    /// One agent the user can pick; App and Account stay null when the executable was found only on
    /// the PATH, and ToString supplies the text a list control shows.
    /// </summary>
    internal sealed class Agent {
        public string Title; public string Kind; /* claude | codex | opencode */
        public string Exe;
        public Install App; public Profile Account;
        public override string ToString() { return Title; }
    }

    internal static class Agents {
        /// <summary>
        /// Returns the full path of the first match, or null when none exists; directories are the
        /// outer loop, so an earlier directory holding any of the names wins over a later one
        /// holding an earlier name.
        /// </summary>
        public static string OnPath(params string[] names) {
            var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(';').Where(d => d.Trim().Length > 0).ToList();
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // These two folders are appended after the PATH entries, so a copy found on the PATH
            // takes precedence.
            dirs.Add(Path.Combine(home, @".local\bin"));
            dirs.Add(Path.Combine(Paths.AppData, @"npm"));
            foreach (var d in dirs) foreach (var n in names) {
                // PATH entries may be wrapped in quotes; an entry with illegal path characters
                // makes Combine throw, and that entry is simply skipped.
                try { var p = Path.Combine(d.Trim().Trim('"'), n); if (File.Exists(p)) return p; }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Order of the result: the PATH "claude" agent first, then one entry per profile of each
        /// matching install, then PATH fallbacks for kinds that are still missing.
        /// </summary>
        public static List<Agent> Find(List<Install> installs, List<Profile> profiles) {
            var list = new List<Agent>();
            var claude = OnPath("claude.exe", "claude.cmd");
            if (claude != null) list.Add(new Agent { Title = "Claude Code", Kind = "claude", Exe = claude });

            foreach (var inst in installs) {
                // Only two apps map to a kind; every other install is ignored.
                var kind = inst.App == Apps.ChatGpt ? "codex" : inst.App == Apps.OpenCode ? "opencode" : null;
                if (kind == null) continue;
                var exe = Path.Combine(Path.GetDirectoryName(inst.Exe), "resources",
                    kind == "codex" ? "codex.exe" : "opencode-cli.exe");
                if (!File.Exists(exe)) continue;
                var name = kind == "codex" ? "Codex" : "OpenCode";
                // The main profile comes first, so one install with profiles main and "work" gives
                // titles such as "Codex · <app title> (main)" and then "Codex · <app title> ·
                // work"; an install with no profiles adds nothing.
                foreach (var a in profiles.Where(p => p.App == inst.App).OrderBy(p => p.IsMain ? 0 : 1))
                    list.Add(new Agent {
                        Title = name + " · " + inst.App.Title + (a.IsMain ? " (main)" : " · " + a.Name),
                        Kind = kind, Exe = exe, App = inst, Account = a
                    });
            }
            // The PATH fallback is used only when no install supplied this kind.
            if (!list.Any(a => a.Kind == "codex")) {
                var p = OnPath("codex.exe", "codex.cmd");
                if (p != null) list.Add(new Agent { Title = "Codex", Kind = "codex", Exe = p });
            }
            if (!list.Any(a => a.Kind == "opencode")) {
                var p = OnPath("opencode.exe", "opencode.cmd");
                if (p != null) list.Add(new Agent { Title = "OpenCode", Kind = "opencode", Exe = p });
            }
            return list;
        }

        // ---- running --------------------------------------------------------------------
        public static Process Run(Agent a, string dir, string prompt,
                                  Action<string> line, Action<int> exited) {
            string args;
            // "claude" may read and edit files but not run shell commands, and it reports progress
            // as one JSON object per line; the other kinds write plain text.
            if (a.Kind == "claude")
                args = "-p " + Quote(prompt) + " --permission-mode acceptEdits " +
                       "--allowedTools \"Read,Write,Edit,MultiEdit,Glob,Grep\" --disallowedTools \"Bash\" " +
                       "--output-format stream-json --verbose";
            else if (a.Kind == "codex")
                args = "exec --skip-git-repo-check --sandbox workspace-write --color never " + Quote(prompt);
            else
                args = "run --standalone --auto " + Quote(prompt);

            var si = new ProcessStartInfo();
            var ext = Path.GetExtension(a.Exe).ToLowerInvariant();
            // A .cmd or .bat shim cannot be started directly with UseShellExecute off, so it runs
            // through the command interpreter.
            if (ext == ".cmd" || ext == ".bat") {
                si.FileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
                // With /s the interpreter removes only the outermost pair of quotes, so the quoted
                // executable path and quoted prompt survive: cmd /d /s /c ""C:\x\codex.cmd" exec
                // ... "prompt"". The interpreter ends the command at a line break, so the prompt's
                // lines are joined by spaces.
                si.Arguments = "/d /s /c \"\"" + a.Exe + "\" " + Regex.Replace(args, "[\r\n]+", " ") + "\"";
            } else { si.FileName = a.Exe; si.Arguments = args; }
            si.WorkingDirectory = dir; si.UseShellExecute = false; si.CreateNoWindow = true;
            si.RedirectStandardOutput = si.RedirectStandardError = si.RedirectStandardInput = true;
            si.StandardOutputEncoding = System.Text.Encoding.UTF8;
            si.StandardErrorEncoding = System.Text.Encoding.UTF8;
            // Claude Code refuses to start a second session from inside one (CLAUDECODE is inherited).
            foreach (var v in new[] { "CLAUDECODE", "CLAUDE_CODE_ENTRYPOINT", "ELECTRON_RUN_AS_NODE" })
                si.EnvironmentVariables.Remove(v);
            // Asks the agent for uncoloured output; Describe strips any escape codes that still
            // get through.
            si.EnvironmentVariables["NO_COLOR"] = "1";
            // An agent tied to a profile runs against that profile's folders rather than the
            // default ones.
            if (a.Account != null) Launcher.UseProfileFolders(a.App, a.Account, si);

            var p = new Process { StartInfo = si, EnableRaisingEvents = true };
            // One handler serves both stdout and stderr; it runs on thread-pool threads, so the
            // line callback must be safe to call from a background thread.
            DataReceivedEventHandler h = (s, e) => {
                if (e.Data == null) return;
                var d = Describe(a.Kind, e.Data);
                if (d != null) line(d);
            };
            p.OutputDataReceived += h; p.ErrorDataReceived += h;
            // The parameterless WaitForExit also waits for the redirected streams to drain, so
            // exited fires only after the last output line has been delivered.
            p.Exited += (s, e) => { p.WaitForExit(); exited(p.ExitCode); };
            // Standard input is closed at once so an agent that reads stdin gets end-of-file
            // instead of waiting forever.
            p.Start(); p.StandardInput.Close();
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            return p;
        }

        // The prompt goes onto the command line as one argument; a quote inside it must not end that argument.
        static string Quote(string s) {
            // Double quotes become single quotes. Trailing backslashes are doubled so they do not
            // escape the closing quote: a prompt ending in C:\dir\ gives tail 1 and becomes
            // "C:\dir\\".
            s = (s ?? "").Replace('"', '\'');
            var tail = s.Length - s.TrimEnd('\\').Length;
            return "\"" + s + new string('\\', tail) + "\"";
        }

        /// <summary>
        /// Matches ANSI control sequences: escape, '[', parameter bytes, intermediate bytes, then
        /// one final byte.
        /// </summary>
        static readonly Regex Ansi = new Regex(@"\x1B\[[0-9;?]*[ -/]*[@-~]");

        // Codex and OpenCode print plain text, passed on as it is; Claude Code's JSON stream is summarised.
        static string Describe(string kind, string raw) {
            // Lines that are empty after stripping return null, and null lines are never passed to
            // the callback.
            var s = Ansi.Replace(raw, "").TrimEnd();
            if (kind != "claude") return s.Length == 0 ? null : s;
            // "claude" also writes non-JSON text, for example on stderr; that text is passed on
            // unchanged.
            if (!s.StartsWith("{")) return s.Length == 0 ? null : s;
            try {
                var msg = new JavaScriptSerializer().DeserializeObject(s) as Dictionary<string, object>;
                if (msg == null) return null;
                var type = msg.ContainsKey("type") ? msg["type"] as string : null;
                if (type == "system" && msg.ContainsKey("model")) return "Claude Code started (" + msg["model"] + ").";
                if (type == "result") {
                    var err = msg.ContainsKey("is_error") && msg["is_error"] is bool && (bool)msg["is_error"];
                    // A successful result returns null.
                    return err ? "Error: " + msg["result"] : null;  // success repeats the summary already said
                }
                if (type != "assistant" || !msg.ContainsKey("message")) return null;
                var message = msg["message"] as Dictionary<string, object>;
                var parts = message != null && message.ContainsKey("content") ? message["content"] as object[] : null;
                if (parts == null) return null;
                var lines = new List<string>();
                foreach (var part in parts) {
                    var o = part as Dictionary<string, object>; if (o == null) continue;
                    var blockType = o.ContainsKey("type") ? o["type"] as string : null;
                    // Text blocks of one assistant message are gathered together with its tool
                    // calls and joined into a single multi-line string.
                    if (blockType == "text") lines.Add(((string)o["text"]).Trim());
                    else if (blockType == "tool_use") {
                        var input = o.ContainsKey("input") ? o["input"] as Dictionary<string, object> : null;
                        var what = input == null ? "" :
                            input.ContainsKey("file_path") ? Path.GetFileName(input["file_path"].ToString()) :
                            input.ContainsKey("pattern") ? input["pattern"].ToString() : "";
                        var name = (string)o["name"];
                        name = name == "Read" ? "Reading" : name == "Write" ? "Writing" :
                               name == "Edit" || name == "MultiEdit" ? "Editing" : name;
                        lines.Add("> " + name + " " + what);
                    }
                }
                // Any parse error, or a cast that fails on an unexpected shape, falls to the catch
                // and drops the line.
                return lines.Count == 0 ? null : string.Join("\n", lines);
            } catch (Exception) { return null; }
        }

        public static void Kill(Process p) {
            try {
                if (p == null || p.HasExited) return;
                // The agent may run through cmd.exe; the whole process tree goes so that the shell
                // and what it spawned do not outlive a cancelled task.
                var k = new ProcessStartInfo("taskkill.exe", "/PID " + p.Id + " /T /F")
                    { CreateNoWindow = true, UseShellExecute = false };
                // The using only disposes the taskkill handle; it does not wait for the kill to
                // finish, and any failure is swallowed.
                using (Process.Start(k)) { }
            } catch (Exception) { }
        }
    }
}
