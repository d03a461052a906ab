/*
 * Stand-in for the coding-agent command-line tools (Claude Code, Codex, OpenCode), which need their
 * makers' servers. stubs/lay.sh puts it where the program looks for each. It takes the arguments
 * the program gives each kind, reads the request (the prompt's first paragraph), prints its
 * progress in that kind's format (Claude Code's stream-json lines, plain text for the others),
 * writes Main.cs, an extension whose page shows the request, into its working folder, and exits 0.
 * An empty request fails with an error result.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

static class Agent {
    static string kind;

    static int Main(string[] args) {
        kind = args.Length > 0 && args[0] == "exec" ? "codex" : args.Length > 0 && args[0] == "run" ? "opencode" : "claude";
        int p = Array.IndexOf(args, "-p");
        string prompt = kind == "claude" ? (p >= 0 && p + 1 < args.Length ? args[p + 1] : "") : args.LastOrDefault() ?? "";
        string request = Regex.Split(prompt.Trim(), @"\r?\n\s*\r?\n")[0].Trim();
        if (request.Length == 0 || request.StartsWith("-")) {
            Say(new { type = "result", is_error = true, result = "The request is empty." }, "Error: the request is empty.");
            return 1;
        }
        Say(new { type = "system", subtype = "init", model = "stand-in" }, kind + " stand-in, working in " + Environment.CurrentDirectory);
        Thread.Sleep(500);
        string name = "Extension";
        if (File.Exists("extension.json")) {
            var m = new JavaScriptSerializer().DeserializeObject(File.ReadAllText("extension.json")) as System.Collections.Generic.Dictionary<string, object>;
            if (m != null && m.ContainsKey("name")) name = m["name"].ToString();
        }
        string file = Path.Combine(Environment.CurrentDirectory, "Main.cs");
        Say(new { type = "assistant", message = new { content = new object[] {
            new { type = "text", text = "I write an extension with a page that shows the request." },
            new { type = "tool_use", name = "Write", input = new { file_path = file } } } } }, "Writing Main.cs");
        File.WriteAllText(file, "using System.Windows.Forms;\nusing FreeDesktop;\n\npublic class Made {\n" +
            "    public void Start(Api api) {\n" +
            "        api.AddPage(" + Literal(name) + ", new Label { Text = " + Literal(request) + " });\n" +
            "    }\n}\n");
        Thread.Sleep(500);
        Say(new { type = "result", is_error = false, result = "Wrote Main.cs." }, "Done: wrote Main.cs.");
        return 0;
    }

    static void Say(object json, string text) {
        Console.WriteLine(kind == "claude" ? new JavaScriptSerializer().Serialize(json) : text);
        Console.Out.Flush();
    }

    static string Literal(string s) {
        return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
    }
}
