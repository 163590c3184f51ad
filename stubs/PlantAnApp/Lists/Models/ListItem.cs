// Stand-in for the application framework's list option (PlantAnApp).
namespace PlantAnApp.Lists.Models
{
    public class ListItem
    {
        public ListItem()
        {
        }

        public ListItem(string text, string value)
        {
            Text = text;
            Value = value;
        }

        public string Text { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Where the option comes from, such as the id of a host list entry.
        /// </summary>
        public string Path { get; set; }

        public string Filter { get; set; }
    }
}
