/*
 * Stand-in for the store's web API (GitHub's REST API, the calls the program makes), on
 * 127.0.0.1. Usage: store.exe <folder> <port> [owner/name]. It keeps everything in <folder>:
 * "accounts" (lines of "<token> <login>"), and per repository repos/<owner>/<name>/ with repo.json
 * (default branch, upstream, collaborators), branches/<branch>/<files>, pulls/<n>.json; snapshots
 * of branches under snapshots/<sha>/. With owner/name it creates that repository, on branch main
 * with an empty extensions/index.json, when it is missing. Answers: user; repos/{o}/{n} with
 * permissions.push for the owner and collaborators; contents GET (base64 content and sha) and
 * PUT (create, or replace with the current sha); forks; merge-upstream; git/ref/heads/{b};
 * git/refs; pulls; 404 where a file or repository is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class Store {
    static string root;
    static int port;
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    sealed class Answer : Exception {
        public readonly int Status;
        public Answer(int status, string message) : base(message) { Status = status; }
    }

    static void Main(string[] args) {
        root = Path.GetFullPath(args[0]);
        port = int.Parse(args[1]);
        Directory.CreateDirectory(root);
        if (args.Length > 2 && !Directory.Exists(Repo(args[2]))) {
            string[] on = args[2].Split('/');
            Save(args[2], new Dictionary<string, object> { { "owner", on[0] }, { "default_branch", "main" }, { "collaborators", new string[0] } });
            string index = Path.Combine(Branch(args[2], "main"), "extensions", "index.json");
            Directory.CreateDirectory(Path.GetDirectoryName(index));
            File.WriteAllText(index, "{\n  \"extensions\": [\n  ]\n}\n");
        }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("store stand-in on http://127.0.0.1:" + port + "/");
        while (true) {
            HttpListenerContext c = listener.GetContext();
            int status = 200;
            object body;
            try {
                string text = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var input = text.Length > 0 ? Json.DeserializeObject(text) as Dictionary<string, object> : null;
                body = Serve(c.Request.HttpMethod, c.Request.Url.AbsolutePath.Trim('/'), c.Request.QueryString["ref"],
                    Login(c.Request.Headers["Authorization"]), input ?? new Dictionary<string, object>());
                // Only a new pull request answers 201 here; GitHub also answers 201 for a newly
                // created file or ref and 202 for a fork, where this stub answers 200.
                if (c.Request.HttpMethod != "GET" && c.Request.Url.AbsolutePath.EndsWith("/pulls")) status = 201;
            } catch (Answer a) {
                status = a.Status;
                body = new Dictionary<string, object> { { "message", a.Message } };
            } catch (Exception e) {
                status = 500;
                body = new Dictionary<string, object> { { "message", e.Message } };
            }
            byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(body));
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(data, 0, data.Length);
            c.Response.Close();
        }
    }

    // The account of the token, or null without one.
    static string Login(string authorization) {
        if (authorization == null) return null;
        string token = Regex.Replace(authorization, @"^(Bearer|token)\s+", "");
        string accounts = Path.Combine(root, "accounts");
        string line = File.Exists(accounts) ? File.ReadAllLines(accounts).FirstOrDefault(l => l.Split(' ')[0] == token) : null;
        if (line == null) throw new Answer(401, "Bad credentials");
        return line.Split(' ')[1];
    }

    static string Repo(string full) { return Path.Combine(root, "repos", full); }
    static string Branch(string full, string branch) { return Path.Combine(Repo(full), "branches", branch); }

    static Dictionary<string, object> Meta(string full) {
        string file = Path.Combine(Repo(full), "repo.json");
        if (!File.Exists(file)) throw new Answer(404, "Not Found");
        return (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(file));
    }

    static void Save(string full, Dictionary<string, object> meta) {
        Directory.CreateDirectory(Repo(full));
        File.WriteAllText(Path.Combine(Repo(full), "repo.json"), Json.Serialize(meta));
    }

    static bool MayPush(string full, string login) {
        var meta = Meta(full);
        return login != null && (login == (string)meta["owner"] || ((object[])meta["collaborators"]).Contains(login));
    }

    static string Sha(byte[] data) {
        using (var sha = SHA1.Create())
            return string.Concat(sha.ComputeHash(Encoding.ASCII.GetBytes("blob " + data.Length + "\0").Concat(data).ToArray()).Select(b => b.ToString("x2")));
    }

    static object Serve(string method, string path, string at, string login, Dictionary<string, object> input) {
        if (path == "user") {
            if (login == null) throw new Answer(401, "Requires authentication");
            return new Dictionary<string, object> { { "login", login } };
        }
        Match m = Regex.Match(path, @"^repos/([^/]+/[^/]+)(?:/(.*))?$");
        if (!m.Success) throw new Answer(404, "Not Found");
        string full = m.Groups[1].Value, rest = m.Groups[2].Value;
        var meta = Meta(full);
        string main = (string)meta["default_branch"];
        if (rest == "" && method == "GET")
            return new Dictionary<string, object> { { "full_name", full }, { "default_branch", main },
                { "permissions", new Dictionary<string, object> { { "push", MayPush(full, login) } } } };
        if (rest.StartsWith("contents/")) return Contents(method, full, rest.Substring(9), at ?? main, login, input);
        if (rest == "forks" && method == "POST") {
            if (login == null) throw new Answer(401, "Requires authentication");
            string fork = login + "/" + full.Split('/')[1];
            if (!Directory.Exists(Repo(fork))) {
                Save(fork, new Dictionary<string, object> { { "owner", login }, { "default_branch", main }, { "collaborators", new string[0] }, { "upstream", full } });
                // Only the default branch is copied into the fork, unlike GitHub, whose forks
                // carry all branches by default.
                Copy(Branch(full, main), Branch(fork, main));
            }
            return new Dictionary<string, object> { { "full_name", fork } };
        }
        if (rest == "merge-upstream" && method == "POST") {
            if (!MayPush(full, login) || !meta.ContainsKey("upstream")) throw new Answer(403, "Forbidden");
            string branch = (string)input["branch"];
            // Upstream's files are copied over the fork's branch, so files upstream no longer has
            // stay and no conflict is ever reported, unlike GitHub, which can answer 409.
            Copy(Branch((string)meta["upstream"], branch), Branch(full, branch));
            return new Dictionary<string, object> { { "message", "Successfully fetched and fast-forwarded from upstream" } };
        }
        Match head = Regex.Match(rest, @"^git/ref/heads/(.+)$");
        if (head.Success && method == "GET") {
            string branch = Branch(full, head.Groups[1].Value);
            if (!Directory.Exists(branch)) throw new Answer(404, "Not Found");
            return new Dictionary<string, object> { { "ref", "refs/heads/" + head.Groups[1].Value },
                { "object", new Dictionary<string, object> { { "sha", Snapshot(branch) }, { "type", "commit" } } } };
        }
        if (rest == "git/refs" && method == "POST") {
            if (!MayPush(full, login)) throw new Answer(403, "Forbidden");
            string name = Regex.Replace((string)input["ref"], "^refs/heads/", ""), sha = (string)input["sha"];
            if (Directory.Exists(Branch(full, name))) throw new Answer(422, "Reference already exists");
            string snapshot = Path.Combine(root, "snapshots", sha);
            if (!Directory.Exists(snapshot)) throw new Answer(422, "Object does not exist");
            Copy(snapshot, Branch(full, name));
            return new Dictionary<string, object> { { "ref", "refs/heads/" + name }, { "object", new Dictionary<string, object> { { "sha", sha } } } };
        }
        if (rest == "pulls" && method == "POST") {
            if (login == null) throw new Answer(401, "Requires authentication");
            string[] from = ((string)input["head"]).Split(':');
            string source = from[0] + "/" + full.Split('/')[1];
            if (!Directory.Exists(Branch(source, from[1])) || !Directory.Exists(Branch(full, (string)input["base"])))
                throw new Answer(422, "Validation Failed");
            string pulls = Path.Combine(Repo(full), "pulls");
            Directory.CreateDirectory(pulls);
            int number = Directory.GetFiles(pulls).Length + 1;
            input["number"] = number;
            input["user"] = login;
            input["html_url"] = "http://127.0.0.1:" + port + "/" + full + "/pull/" + number;
            File.WriteAllText(Path.Combine(pulls, number + ".json"), Json.Serialize(input));
            return input;
        }
        throw new Answer(404, "Not Found");
    }

    static object Contents(string method, string full, string path, string branch, string login, Dictionary<string, object> input) {
        if (method == "PUT") branch = input.ContainsKey("branch") ? (string)input["branch"] : branch;
        string dir = Branch(full, branch);
        if (!Directory.Exists(dir) || path.Split('/').Contains("..")) throw new Answer(404, "Not Found");
        string file = Path.Combine(dir, path);
        if (method == "GET") {
            // A folder path answers 404 here, where GitHub lists the folder's entries.
            if (!File.Exists(file)) throw new Answer(404, "Not Found");
            byte[] data = File.ReadAllBytes(file);
            // Base64 in lines of 60, as the real API sends it.
            string text = Regex.Replace(Convert.ToBase64String(data), ".{60}", "$0\n");
            return new Dictionary<string, object> { { "name", Path.GetFileName(path) }, { "path", path }, { "sha", Sha(data) },
                { "encoding", "base64" }, { "content", text } };
        }
        if (method != "PUT") throw new Answer(404, "Not Found");
        if (!MayPush(full, login)) throw new Answer(403, "Resource not accessible by integration");
        string given = input.ContainsKey("sha") ? (string)input["sha"] : null;
        if (File.Exists(file) && given != Sha(File.ReadAllBytes(file)))
            throw new Answer(given == null ? 422 : 409, given == null ? "Invalid request. \"sha\" wasn't supplied." : "does not match " + given);
        byte[] content = Convert.FromBase64String((string)input["content"]);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, content);
        return new Dictionary<string, object> { { "content", new Dictionary<string, object> { { "path", path }, { "sha", Sha(content) } } } };
    }

    // A branch's state, kept under the hash of its files so a new branch can start from it.
    static string Snapshot(string branch) {
        var files = Directory.GetFiles(branch, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToList();
        // The sha hashes the sorted paths and blob hashes of the files, not a commit as on GitHub,
        // so two branches with the same files give the same sha.
        string sha = Sha(Encoding.UTF8.GetBytes(string.Join("\n", files.Select(f => f.Substring(branch.Length) + " " + Sha(File.ReadAllBytes(f))))));
        string snapshot = Path.Combine(root, "snapshots", sha);
        if (!Directory.Exists(snapshot)) Copy(branch, snapshot);
        return sha;
    }

    static void Copy(string from, string to) {
        if (!Directory.Exists(from)) throw new Answer(404, "Not Found");
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
            string target = Path.Combine(to, f.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(f, target, true);
        }
    }
}
