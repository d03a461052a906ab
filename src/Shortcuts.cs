/*
 * Creates and deletes one .lnk per profile on the user's Desktop and in a FreeDesktop folder under
 * the Start Menu programs, both listed by Folders. Create drives the WScript.Shell COM object by
 * late binding. Each link runs this executable with "--start <app id> \"<name>\"". Delete finds
 * links only through FileName, so both must build the same name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FreeDesktop
{
    // The Desktop and Start Menu shortcuts of a profile. They start this program, which then opens the profile.
    internal static class Shortcuts
    {
        public static string FileName(Profile p)
        {
            // For example "Work - " plus the app title plus ".lnk"; Check keeps names unique per
            // app, so each profile gets its own file.
            return p.Name + " - " + p.App.Title + ".lnk";
        }

        public static void Create(Profile p)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            try
            {
                foreach (string folder in Folders())
                {
                    // The Start Menu subfolder may not exist yet; for an existing folder this does
                    // nothing.
                    Directory.CreateDirectory(folder);
                    object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell,
                        new object[] { Path.Combine(folder, FileName(p)) });
                    Type lt = link.GetType();
                    lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Application.ExecutablePath });
                    lt.InvokeMember("Arguments", BindingFlags.SetProperty, null, link,
                        new object[] { "--start " + p.App.Id + " \"" + p.Name + "\"" });
                    lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link,
                        new object[] { Path.GetDirectoryName(Application.ExecutablePath) });
                    // ",0" picks the first icon inside the executable.
                    lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { Application.ExecutablePath + ",0" });
                    lt.InvokeMember("Description", BindingFlags.SetProperty, null, link,
                        new object[] { p.App.Title + ", profile " + p.Name + " (FreeDesktop)" });
                    lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
                    Marshal.FinalReleaseComObject(link);
                }
            }
            finally
            {
                // Released in finally so the shell object is freed even when a call throws.
                Marshal.FinalReleaseComObject(shell);
            }
        }

        public static void Delete(Profile p)
        {
            foreach (string folder in Folders())
            {
                string file = Path.Combine(folder, FileName(p));
                // Missing files are skipped, so a profile whose links were removed by hand still
                // deletes.
                if (File.Exists(file)) File.Delete(file);
            }
        }

        public static IEnumerable<string> Folders()
        {
            yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "FreeDesktop");
        }
    }
}
