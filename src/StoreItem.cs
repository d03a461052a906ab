/*
 * Describes one store listing: its identity, display text and the files it ships.
 */
using System;

namespace FreeDesktop {
    sealed class StoreItem {
        public string Id, Name, Description, Author, Version;
        public string[] Files;
    }
}
