/*
 * Holds one extension's metadata and run state. Enabled is recomputed on every read from
 * Extensions.OffList, and HasBackup from whether a .backup folder exists in Dir, so neither
 * reflects a change until read again.
 */
using System;
using System.IO;

namespace FreeDesktop {
    // -----------------------------------------------------------------
    // ExtensionEntry
    //
    // One extension, as described by its extension.json. Kept apart from Extensions
    // (the class that finds and runs code) so that Api can refer to this type too.
    internal sealed class ExtensionEntry {
        public string Id, Dir, Name, Description, Version, Author, Source;
        public bool Running;
        public string Error;
        public int Failures;
        public object Instance;
        public Api Api;

        public bool Enabled { get { return !Extensions.OffList().Contains(Id); } }
        public bool HasBackup { get { return Directory.Exists(Path.Combine(Dir, ".backup")); } }
        public override string ToString() { return Name; }
    }
}
