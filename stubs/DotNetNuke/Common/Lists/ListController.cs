// Stand-in for the host platform's lists (DotNetNuke): named lists of entries such as countries,
// regions and profile data types, kept in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DotNetNuke.Common.Lists
{
    public class ListEntryInfo
    {
        public int EntryID { get; set; }

        public string ListName { get; set; }

        public string Value { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// The parent entry as "ListName.Value", such as "Country.US" for a region.
        /// </summary>
        public string ParentKey { get; set; } = "";
    }

    public class ListController
    {
        private static readonly ConcurrentDictionary<int, ListEntryInfo> Entries = new ConcurrentDictionary<int, ListEntryInfo>();
        private static int lastId;

        public int AddListEntry(ListEntryInfo entry)
        {
            entry.EntryID = Interlocked.Increment(ref lastId);
            Entries[entry.EntryID] = entry;
            return entry.EntryID;
        }

        public ListEntryInfo GetListEntryInfo(int entryId)
        {
            return Entries.TryGetValue(entryId, out var entry) ? entry : null;
        }

        /// <summary>
        /// The entries of a list in the order they were added; with a parent key, only its children.
        /// </summary>
        public IEnumerable<ListEntryInfo> GetListEntryInfoItems(string listName, string parentKey = "")
        {
            return Entries.Values
                .Where(e => string.Equals(e.ListName, listName, StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrEmpty(parentKey) || string.Equals(e.ParentKey, parentKey, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(e => e.EntryID)
                .ToList();
        }
    }
}
