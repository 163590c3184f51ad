// Stand-in for the shared services library's list service (SelteRo.Common2), on the host
// stand-in's lists.
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Common.Lists;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lists.Models;

namespace SelteRo.Common2.Services.Dnn
{
    public interface IDnnListService
    {
        ListEntryInfo GetListEntryInfo(int entryId);

        IEnumerable<ListEntryInfo> GetListEntryInfoItems(string listName);

        IEnumerable<ListEntryInfo> GetListEntryInfoCollection(string listName, string parentKey);

        IEnumerable<ListItem> GetOptions(string listName, ActionContext context);
    }

    public class DnnListService : IDnnListService
    {
        public ListEntryInfo GetListEntryInfo(int entryId)
        {
            return new ListController().GetListEntryInfo(entryId);
        }

        public IEnumerable<ListEntryInfo> GetListEntryInfoItems(string listName)
        {
            return new ListController().GetListEntryInfoItems(listName);
        }

        public IEnumerable<ListEntryInfo> GetListEntryInfoCollection(string listName, string parentKey)
        {
            return new ListController().GetListEntryInfoItems(listName, parentKey);
        }

        /// <summary>
        /// The entries of the list as options: the text, the value and the entry id as path.
        /// </summary>
        public IEnumerable<ListItem> GetOptions(string listName, ActionContext context)
        {
            return GetListEntryInfoItems(listName).Select(entry => new ListItem { Text = entry.Text, Value = entry.Value, Path = entry.EntryID.ToString() });
        }
    }
}
