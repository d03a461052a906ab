/*
 * Publishes the extension in a folder to a GitHub repository that serves as the store, using the
 * web API with the token of the locally signed-in gh tool. Publish reads the store's catalog file,
 * merges in an entry for this extension, and uploads the extension's .cs files followed by the
 * rewritten catalog. When the account may push to the repository, these commits go straight to the
 * default branch. Otherwise the account's fork gets a new branch, and a pull request from that
 * branch is opened against the store. Every request goes through Call, and Put skips files whose
 * stored bytes already match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace FreeDesktop {
    // Sends an extension to the public store as a pull request against its catalog file.
    internal static class Publisher {
        /// <summary>
        /// Read once, when the class is first used; later changes to the setting take effect only
        /// after a restart.
        /// </summary>
        static readonly string Repo = Settings.Get("store-repo", "store-owner/freedesktop");
        static readonly string GitHub = Settings.Get("store-api", "https://api.github.com/");
        const string Folder = "extensions/";   // every extension's folder inside the repository

        // gh already has to be installed and signed in to work on the store; the app reuses its token
        // instead of asking for one of its own.
        static string Token() {
            // The PATH comes first; the default install folder under Program Files is the
            // fallback.
            var gh = Agents.OnPath("gh.exe") ?? Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles), @"GitHub CLI\gh.exe");
            if (!File.Exists(gh))
                throw new InvalidOperationException("publishing needs the GitHub CLI. Install it (winget install GitHub.cli), " +
                    "sign in once with \"gh auth login\" and publish again.");
            var si = new System.Diagnostics.ProcessStartInfo(gh, "auth token") {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = System.Diagnostics.Process.Start(si)) {
                // Standard output is read to the end before waiting, so a full output pipe cannot
                // leave both processes waiting on each other.
                var t = p.StandardOutput.ReadToEnd().Trim(); p.WaitForExit();
                if (p.ExitCode != 0 || t.Length == 0)
                    throw new InvalidOperationException("you are not signed in to GitHub. Run \"gh auth login\" once and publish again.");
                return t;
            }
        }

        /// <summary>
        /// The serializer's default length limit could reject a large file's base64 content or a
        /// large catalog.
        /// </summary>
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        // Null only when the missing answer is expected (the file or repository does not exist).
        static Dictionary<string, object> Call(string token, string method, string path, object body, bool missingIsNull) {
            // Every path is relative to the API root, for example "repos/owner/name/contents/...".
            var req = (HttpWebRequest)WebRequest.Create(GitHub + path);
            req.Method = method; req.UserAgent = "FreeDesktop"; req.Accept = "application/vnd.github+json";
            // Reading the store needs no sign-in, so no token is sent then.
            if (token != null) req.Headers["Authorization"] = "Bearer " + token;
            req.Headers["X-GitHub-Api-Version"] = "2022-11-28";
            if (body != null) {
                var data = Encoding.UTF8.GetBytes(Json().Serialize(body));
                req.ContentType = "application/json";
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            try {
                using (var res = (HttpWebResponse)req.GetResponse())
                using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) {
                    var text = r.ReadToEnd();
                    // A body that is empty or not a JSON object gives an empty dictionary, so
                    // callers get null only from a 404 with missingIsNull set.
                    return text.Trim().StartsWith("{")
                        ? Json().DeserializeObject(text) as Dictionary<string, object>
                        : new Dictionary<string, object>();
                }
            } catch (WebException e) {
                var res = e.Response as HttpWebResponse;
                if (res != null && missingIsNull && res.StatusCode == HttpStatusCode.NotFound) { res.Close(); return null; }
                string msg = e.Message;
                if (res != null) try { using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) {
                        var m = Json().DeserializeObject(r.ReadToEnd()) as Dictionary<string, object>;
                        // Uses GitHub's own error text when the body has one, for example "422
                        // Reference already exists"; otherwise the WebException message is kept.
                        if (m != null && m.ContainsKey("message")) msg = (int)res.StatusCode + " " + m["message"];
                    } } catch (Exception) { }
                throw new InvalidOperationException("GitHub answered " + msg + " (" + method + " " + path + ")");
            }
        }

        // The entries of the catalog file as the contents API answered it; none when it is missing.
        static List<Dictionary<string, object>> Entries(Dictionary<string, object> cur) {
            var all = new List<Dictionary<string, object>>();
            if (cur != null) {
                // The contents API returns base64 split into lines, so the newlines are removed
                // before decoding.
                var text = Encoding.UTF8.GetString(Convert.FromBase64String(Str(cur, "content").Replace("\n", "")));
                var root = Json().DeserializeObject(text) as Dictionary<string, object>;
                if (root != null && root.ContainsKey("extensions"))
                    all.AddRange(((object[])root["extensions"]).OfType<Dictionary<string, object>>());
            }
            return all;
        }

        // ---- the store, read without signing in --------------------------------------------
        public static List<StoreItem> Catalog() {
            return Entries(Call(null, "GET", "repos/" + Repo + "/contents/extensions/index.json", null, true)).Select(x => new StoreItem {
                Id = Str(x, "id"), Name = Str(x, "name") ?? Str(x, "id"), Description = Str(x, "description") ?? "",
                Author = Str(x, "author") ?? "", Version = Str(x, "version") ?? "",
                Files = x.ContainsKey("files") && x["files"] is object[] ? ((object[])x["files"]).Select(f => f.ToString()).ToArray() : new string[0]
            }).Where(x => x.Id != null).ToList();
        }

        // Fetches each listed file into extensions/<id>/ and writes extension.json from the listing.
        public static string Install(StoreItem item) {
            string dir = Path.Combine(Extensions.Dir, item.Id);
            // The same names Publish uploads; anything else could reach outside the folder.
            if (!Regex.IsMatch(item.Id, @"^[\w.-]+$") || item.Id.Trim('.').Length == 0 || item.Files.Any(f => !Regex.IsMatch(f, @"^[\w.-]+\.cs$")))
                throw new InvalidOperationException("the store's entry for " + item.Id + " names files that cannot be installed.");
            var files = item.Files.ToDictionary(f => f, f => Convert.FromBase64String(
                Str(Call(null, "GET", "repos/" + Repo + "/contents/" + Folder + item.Id + "/" + f, null, false), "content").Replace("\n", "")));
            Directory.CreateDirectory(dir);
            foreach (var f in Directory.GetFiles(dir, "*.cs")) File.Delete(f);
            foreach (var f in files) File.WriteAllBytes(Path.Combine(dir, f.Key), f.Value);
            Extensions.WriteManifest(dir, new Dictionary<string, object> { { "name", item.Name }, { "description", item.Description },
                { "version", item.Version }, { "author", item.Author }, { "source", "store" } });
            return dir;
        }

        static string Str(Dictionary<string, object> m, string key) {
            object v; return m != null && m.TryGetValue(key, out v) && v != null ? v.ToString() : null;
        }

        /// <summary>
        /// "1.2.3" becomes "1.2.4"; "1.2" has Build -1 and becomes "1.2.1"; text that cannot be
        /// parsed becomes "1.0.1".
        /// </summary>
        static string Bump(string version) {
            Version v;
            if (!Version.TryParse(version, out v)) return "1.0.1";
            return v.Major + "." + Math.Max(0, v.Minor) + "." + (Math.Max(0, v.Build) + 1);
        }

        // ---- whole publish ---------------------------------------------------------------
        public static string Publish(ExtensionEntry e, Action<string> say) {
            // Adds TLS 1.2 to the allowed protocols without removing any others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;   // old .NET defaults elsewhere
            var token = Token();
            var login = Str(Call(token, "GET", "user", null, false), "login");
            // A 404 means the account cannot see the store repository.
            var repo = Call(token, "GET", "repos/" + Repo, null, true);
            if (repo == null)
                throw new InvalidOperationException("the store (" + Repo + ") does not take extensions from the GitHub account "
                    + login + " yet. Send the extension as a file instead (Export).");
            var def = Str(repo, "default_branch") ?? "main";
            var permissions = repo.ContainsKey("permissions") ? repo["permissions"] as Dictionary<string, object> : null;
            // Whether the account can push decides everything that follows: direct commits to the
            // default branch, or a fork, a branch and a pull request.
            bool direct = permissions != null && permissions.ContainsKey("push") && permissions["push"] is bool && (bool)permissions["push"];
            say("Signed in to GitHub as " + login + (direct
                ? ", who can publish to the store directly."
                : "; the extension goes to the store's owner as a pull request."));

            // ---- the catalog file, read fresh from the store ------------------------------
            var cur = Call(token, "GET", "repos/" + Repo + "/contents/extensions/index.json?ref=" + def, null, true);
            var all = Entries(cur);

            var man = Extensions.Manifest(e.Dir);
            string name = Str(man, "name") ?? e.Name;
            string author = Str(man, "author");
            // An author that is empty or equal to the local Windows user name is replaced by the
            // GitHub login.
            if (string.IsNullOrEmpty(author) || author == Environment.UserName) author = login;
            string version = Str(man, "version") ?? "1.0.0";

            var existing = all.FirstOrDefault(x => Str(x, "id") == e.Id);
            // Another author's id is refused only for accounts that cannot push; an account with
            // push rights replaces the entry.
            if (existing != null && !string.Equals(Str(existing, "author"), author, StringComparison.OrdinalIgnoreCase)
                    && !direct)
                throw new InvalidOperationException("the store already has an extension \"" + Str(existing, "name") + "\" by "
                    + Str(existing, "author") + " under the id " + e.Id + ". Build your own version as a new extension.");
            // When the local version is not newer than the store's, it is bumped from the store's
            // version: local 1.0.0 against store 1.2.3 publishes as 1.2.4.
            if (existing != null && !ExtensionsPage.Newer(version, Str(existing, "version"))) {
                version = Bump(Str(existing, "version"));
                say("The store has version " + Str(existing, "version") + "; this one is published as " + version + ".");
            }

            // The local manifest is saved with the final version and author before anything is
            // uploaded.
            man["version"] = version; man["author"] = author; Extensions.WriteManifest(e.Dir, man);
            // Only top-level .cs files whose names are letters, digits, underscores, dots or
            // hyphens are uploaded; they are sorted so the catalog lists them in a stable order.
            var files = Directory.GetFiles(e.Dir, "*.cs").Select(f => Path.GetFileName(f))
                                 .Where(f => Regex.IsMatch(f, @"^[\w.-]+\.cs$"))
                                 .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
            var entry = new Dictionary<string, object> { { "id", e.Id }, { "name", name },
                { "description", Str(man, "description") ?? "" }, { "author", author }, { "version", version }, { "files", files } };
            // An existing entry is replaced where it stands, so the catalog order does not change;
            // a new one is appended.
            int at = existing == null ? -1 : all.IndexOf(existing);
            if (at >= 0) all[at] = entry; else all.Add(entry);
            // Written without a byte-order mark, so Put's byte comparison against the stored file
            // matches when nothing has changed.
            var indexBytes = new UTF8Encoding(false).GetBytes(IndexJson(all));

            string message = (existing == null ? "Add extension " : "Update extension ") + name + " " + version;
            string targetRepo = Repo, branch = def;
            if (!direct) {
                say("Making a copy of the store for " + login + "...");
                var fork = Call(token, "POST", "repos/" + Repo + "/forks", new Dictionary<string, object> {
                    { "default_branch_only", true } }, false);
                targetRepo = Str(fork, "full_name");
                // The copy needs a moment before it can take commits.
                for (int i = 0; i < 30 && Call(token, "GET", "repos/" + targetRepo, null, true) == null; i++) System.Threading.Thread.Sleep(2000);
                // Syncing the fork is best effort; the new branch starts from the store's own head
                // in any case.
                try { Call(token, "POST", "repos/" + targetRepo + "/merge-upstream",
                           new Dictionary<string, object> { { "branch", def } }, false); } catch (Exception) { }
                var headRef = Call(token, "GET", "repos/" + Repo + "/git/ref/heads/" + def, null, false);
                string headSha = Str(headRef["object"] as Dictionary<string, object>, "sha");
                // For id "clock" and version 1.2.4 at 14:23:05 UTC this gives
                // "extension-clock-1-2-4-142305"; publishing again in a different second creates a
                // different branch.
                branch = "extension-" + e.Id + "-" + version.Replace('.', '-') + "-" + DateTime.UtcNow.ToString("HHmmss");
                Call(token, "POST", "repos/" + targetRepo + "/git/refs", new Dictionary<string, object> {
                    { "ref", "refs/heads/" + branch }, { "sha", headSha } }, false);
            }
            // The files are uploaded first and the catalog last, so the catalog never lists files
            // that have not been uploaded yet.
            foreach (var f in files) {
                say("Uploading " + f + "...");
                Put(token, targetRepo, branch, Folder + e.Id + "/" + f, File.ReadAllBytes(Path.Combine(e.Dir, f)), message);
            }
            say("Adding it to the store's list...");
            Put(token, targetRepo, branch, "extensions/index.json", indexBytes, message);

            if (direct) {
                // Only a direct publish marks the local copy as coming from the store.
                man["source"] = "store"; Extensions.WriteManifest(e.Dir, man);
                return "Published \"" + name + "\" " + version + ". It is in the Store for everyone in about a minute.";
            }
            // The head is given as "login:branch" because the branch exists in the fork, not in
            // the store.
            var pr = Call(token, "POST", "repos/" + Repo + "/pulls", new Dictionary<string, object> {
                { "title", message }, { "head", login + ":" + branch }, { "base", def },
                { "body", (Str(man, "description") ?? "") + "\n\nSent from FreeDesktop's Publish button. Files: " + string.Join(", ", files) + "." }
            }, false);
            var url = Str(pr, "html_url");
            return "Sent \"" + name + "\" " + version + " to the store's owner: " + url + "\nIt is in the Store once it is accepted.";
        }

        static void Put(string token, string repo, string branch, string path, byte[] content, string message) {
            // Each changed file becomes its own commit; a file whose stored bytes are identical is
            // skipped.
            var stored = Call(token, "GET", "repos/" + repo + "/contents/" + path + "?ref=" + branch, null, true);
            if (stored != null && Str(stored, "content") != null) {
                var storedBytes = Convert.FromBase64String(Str(stored, "content").Replace("\n", ""));
                if (storedBytes.SequenceEqual(content)) return;   // nothing to send
            }
            var body = new Dictionary<string, object> { { "message", message },
                { "content", Convert.ToBase64String(content) }, { "branch", branch } };
            // Replacing a file that already exists requires its current blob sha; a new file is
            // sent without one.
            if (stored != null) body["sha"] = Str(stored, "sha");
            Call(token, "PUT", "repos/" + repo + "/contents/" + path, body, false);
        }

        // Written by hand so every entry keeps one field per line.
        static string IndexJson(List<Dictionary<string, object>> entries) {
            var js = Json();
            return "{\n  \"extensions\": [\n" + string.Join(",\n", entries.Select(en =>
                "    {\n" + string.Join(",\n", en.Select(kv => "      " + js.Serialize(kv.Key) + ": " + js.Serialize(kv.Value))) + "\n    }"))
                + "\n  ]\n}\n";
        }
    }
}
