/*
 * Runs the extension page's agent buttons end to end on the shared UI thread. Each test opens a
 * Window, picks an agent in the page's combo box, and queues a worker that fills in and submits
 * the agent's dialog. Only then does it press the page button that opens that dialog. Results are
 * read back from the bar's tabs, the page's multiline output box, the extension list and the
 * extension folder on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FreeDesktop.Tests {
    public class AgentTests {
        /// <summary>
        /// Reading Here.Repo makes Here's static constructor run before anything else, so the test
        /// settings and data folders are in place before the program reads its paths.
        /// </summary>
        public AgentTests() { Assert.NotNull(Here.Repo); }

        // Answers the agent dialog of that title with the texts, in the order of its boxes.
        static void Answer(string title, params string[] texts) {
            // Polls from a pool thread every 50 ms for up to 600 tries, about 30 seconds, because
            // the dialog only appears after the page button is pressed.
            ThreadPool.QueueUserWorkItem(delegate {
                for (int i = 0; i < 600; i++, Thread.Sleep(50)) {
                    bool done = Here.Ui(() => {
                        // Only a visible form whose title equals the given one counts; until it
                        // shows, the try returns false and the loop sleeps again.
                        Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
                        if (dialog == null) return false;
                        var boxes = new System.Collections.Generic.List<TextBox>();
                        // Each pass takes the first text box in depth-first control order that is
                        // not taken yet, so the texts go into the dialog's boxes in control order:
                        // with two texts, the first two boxes.
                        for (int n = 0; n < texts.Length; n++) boxes.Add(Here.Find<TextBox>(dialog, t => !boxes.Contains(t)));
                        for (int n = 0; n < texts.Length; n++) boxes[n].Text = texts[n];
                        Here.Find<Button>(dialog, b => b.Text == "Run agent").PerformClick();
                        return true;
                    });
                    if (done) return;
                }
            });
        }

        /// <summary>
        /// Shows the Extensions tab and selects the agent whose Title equals the given text. First
        /// throws when no agent matches, which fails the test, and the agent list must be the first
        /// combo box found in the page.
        /// </summary>
        static ExtensionsPage Page(Window w, string agent) {
            return Here.Ui(() => {
                var page = w.ShowExtensions();
                var agents = Here.Find<ComboBox>(page, c => true);
                agents.SelectedItem = agents.Items.Cast<Agent>().First(a => a.Title == agent);
                return page;
            });
        }

        static void Press(ExtensionsPage page, string button) { Here.Ui(() => Here.Find<Button>(page, b => b.Text == button).PerformClick()); }

        /// <summary>
        /// The page's first multiline text box holds the agent's output.
        /// </summary>
        static string Output(ExtensionsPage page) { return Here.Ui(() => Here.Find<TextBox>(page, t => t.Multiline).Text); }

        [Fact]
        public void A_new_extension_is_written_by_the_agent_and_runs() {
            using (var w = new Window()) {
                var page = Page(w, "Claude Code");
                // Queued before the press, so the worker is already polling when the dialog opens.
                Answer("New extension", "Greeter", "Show a greeting");
                Press(page, "New extension...");
                // The Greeter tab appears only once the written extension is loaded, so this waits
                // out the whole agent run.
                Here.Until(() => w.Bar.Items.Any(t => t.Text == "Greeter"));
                string output = Output(page);
                Assert.Contains("Claude Code started (stand-in).", output);
                Assert.Contains("> Writing Main.cs", output);
                Assert.Contains("Done. The extension is loaded again.", output);
                // Single also checks that exactly one entry has the id "greeter", which here
                // belongs to the name "Greeter".
                var entry = Extensions.All.Single(e => e.Id == "greeter");
                Assert.True(entry.Running);
                Assert.Equal("1.0.0", entry.Version);
                Assert.Equal(Environment.UserName, entry.Author);
            }
        }

        [Fact]
        public void A_change_keeps_a_backup_that_undo_puts_back() {
            // Lays down a loaded Greeter extension whose page is titled Old, so the change shows
            // as the tab title going from Old to Greeter.
            string dir = Here.Extension("greeter", "public class Old { public void Start(Api api) { api.AddPage(\"Old\", new Label()); } }",
                "{\"name\":\"Greeter\",\"version\":\"1.0.0\"}");
            using (var w = new Window()) {
                Here.Until(() => w.Bar.Items.Any(t => t.Text == "Old"));
                var page = Page(w, "Codex · ChatGPT (main)");
                Answer("Change Greeter", "Show a farewell");
                Press(page, "Change...");
                Here.Until(() => w.Bar.Items.Any(t => t.Text == "Greeter"));
                Assert.DoesNotContain(Here.Ui(() => w.Bar.Items.ToList()), t => t.Text == "Old");
                Assert.Contains("Writing Main.cs", Output(page));
                Assert.True(File.Exists(Path.Combine(dir, ".backup", "Main.cs")));

                Press(page, "Undo change");
                // Undo reloads the old code, so the bar holds the two built-in tabs and Old again,
                // and the .backup folder is removed.
                Assert.Equal(new[] { "Profiles", "Extensions", "Old" }, Here.Ui(() => w.Bar.Items.Select(t => t.Text).ToList()));
                Assert.False(Directory.Exists(Path.Combine(dir, ".backup")));
                Assert.Contains("class Old", File.ReadAllText(Path.Combine(dir, "Main.cs")));
            }
        }

        [Fact]
        public void A_cancelled_agent_is_ended_and_nothing_is_loaded() {
            using (var w = new Window()) {
                var page = Page(w, "OpenCode · OpenCode (main)");
                Answer("New extension", "Slow", "Take your time");
                Press(page, "New extension...");
                // Pressed right after the start, while the agent for the slow task is still at
                // work.
                Press(page, "Cancel");
                Here.Until(() => Output(page).Contains("nothing was loaded"));
                Assert.False(Directory.Exists(Path.Combine(Extensions.Dir, "slow")));
                Assert.DoesNotContain(Here.Ui(() => w.Bar.Items.ToList()), t => t.Text == "Slow");
            }
        }
    }
}
