/*
 * Resolves the folders that hold a copy's data and packs them into a zip archive. Expand turns
 * stored patterns into paths, Folders picks the existing ones for a profile, and Export writes
 * them under numbered top-level names, while UserData tells other code where a profile's own
 * settings file lives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace FreeDesktop {
    static class AppFiles {
        public static string Expand(string pattern, Install c) {
            string pkg = c.FamilyName == null ? null :
                Path.Combine(Paths.LocalAppData, "Packages", c.FamilyName, "LocalCache");
            // Returns null for patterns that need the package folder on a classic install;
            // %PKGLOCAL% and %PKG% map to LocalCache Local and Roaming.
            if (pkg == null && pattern.Contains("%PKG")) return null;
            return pattern.Replace("%PKGLOCAL%", pkg == null ? "" : Path.Combine(pkg, "Local"))
                          .Replace("%PKG%", pkg == null ? "" : Path.Combine(pkg, "Roaming"))
                          .Replace("%APPDATA%", Paths.AppData)
                          .Replace("%LOCALAPPDATA%", Paths.LocalAppData)
                          .Replace("%USERPROFILE%", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        }

        /* the existing folders that hold one copy's data: for the main copy the app's own data folders,
           otherwise the profile folder and, on Store installs, its copies under LocalCache */
        public static List<string> Folders(Install c, Profile p) {
            List<string> raw = new List<string>();
            if (p.IsMain) {
                foreach (string pattern in c.App.MainData ?? new string[0]) {
                    string dir = Expand(pattern, c);
                    if (dir != null) raw.Add(dir);
                }
            } else {
                raw.Add(p.Dir);
                if (c.FamilyName != null) {
                    raw.Add(Launcher.PackageCopy(c, p.Dir));
                    raw.Add(Launcher.LocalCopy(c, p.Dir));
                }
            }
            // Missing folders are dropped and duplicates removed ignoring case, so the list can be
            // empty.
            return raw.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /* A file that cannot be read is skipped and counted instead of failing the whole export. */
        public static int Export(List<string> folders, string zip) {
            int skipped = 0;
            // Create mode cannot open an existing file, so an older archive is removed first.
            if (File.Exists(zip)) File.Delete(zip);
            using (ZipArchive ar = ZipFile.Open(zip, ZipArchiveMode.Create)) {
                for (int i = 0; i < folders.Count; i++) {
                    string dir = folders[i];
                    // Each folder gets a numbered top name because the profile folder and its
                    // LocalCache copies share one last name. Example: C:\p\work and its two copies
                    // yield 1-work, 2-work and 3-work.
                    AddTree(ar, @"\\?\" + Path.GetFullPath(dir),
                            (i + 1) + "-" + Path.GetFileName(dir.TrimEnd('\\')), ref skipped);
                }
            }
            return skipped;
        }

        static void AddTree(ZipArchive archive, string dir, string prefix, ref int skipped) {
            foreach (string f in Directory.GetFiles(dir)) {
                try { archive.CreateEntryFromFile(f, prefix + "/" + Path.GetFileName(f), CompressionLevel.Optimal); }
                catch (IOException) { skipped++; }
                catch (UnauthorizedAccessException) { skipped++; }
            }
            // Linked folders are not followed, and empty folders add no entries.
            foreach (string d in Directory.GetDirectories(dir)) {
                if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0)
                    AddTree(archive, d, prefix + "/" + Path.GetFileName(d), ref skipped);
            }
        }

        /* where the app keeps its own user data for this profile */
        public static string UserData(Install c, Profile p) {
            // The LocalCache Roaming copy is used when it exists, otherwise the profile folder.
            if (c.FamilyName != null && Directory.Exists(Launcher.PackageCopy(c, p.Dir)))
                return Launcher.PackageCopy(c, p.Dir);
            return p.Dir;
        }
    }
}
