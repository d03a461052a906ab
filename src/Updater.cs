/*
 * Runs winget upgrades one install at a time for apps that have a winget id, and returns one
 * status line per install, which is also logged. Apps updated by the Store or currently open are
 * reported and skipped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace FreeDesktop {
    static class Updater {
        const int NoUpdate = -1978335189;        /* winget's APPINSTALLER_CLI_ERROR_UPDATE_NOT_APPLICABLE */

        public static List<string> Run(List<Install> installs, ICollection<string> openAppIds) {
            List<string> lines = new List<string>();
            foreach (Install c in installs) {
                if (c.App.WingetId == null) {
                    lines.Add(c.App.Title + ": updated by the Microsoft Store");
                    continue;
                }
                if (openAppIds.Contains(c.App.Id)) {
                    lines.Add(c.App.Title + ": open, updated when it is closed");
                    continue;
                }
                int code;
                // A Win32Exception means winget.exe could not be started; the loop carries on with
                // the next install.
                try { code = Winget(c.App.WingetId); }
                catch (Win32Exception) { lines.Add(c.App.Title + ": winget is not available on this PC"); continue; }
                // Exit code 0 and the not-applicable code both count as success; a timeout shows
                // as winget -1.
                lines.Add(c.App.Title + ": " + (code == 0 ? "updated or already up to date"
                         : code == NoUpdate ? "up to date" : "update failed (winget " + code + ")"));
            }
            Program.Log("Updates: " + string.Join("; ", lines));
            return lines;
        }

        static int Winget(string id) {
            ProcessStartInfo psi = new ProcessStartInfo("winget.exe",
                "upgrade --id " + id + " --exact --silent --accept-package-agreements --accept-source-agreements --disable-interactivity");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi)) {
                // Both outputs are drained asynchronously so winget cannot block on a full pipe
                // during the wait.
                p.OutputDataReceived += delegate { };
                p.ErrorDataReceived += delegate { };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Waits up to 15 minutes, then kills winget and returns -1.
                if (!p.WaitForExit(900000)) {
                    try { p.Kill(); } catch (Exception) { }
                    return -1;
                }
                return p.ExitCode;
            }
        }
    }
}
