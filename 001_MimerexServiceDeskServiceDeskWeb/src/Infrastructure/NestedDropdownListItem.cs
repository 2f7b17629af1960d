/*
 * Text/value pair for a dropdown entry that can hold child entries; NestedList stays null unless a
 * caller assigns it, because neither constructor creates it.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class NestedDropdownListItem
    {
        public NestedDropdownListItem()
        {
        }

        public NestedDropdownListItem(string value, string text)
        {
            Value = value;
            Text = text;
        }

        public string Text { get; set; }

        public string Value { get; set; }

        public List<NestedDropdownListItem> NestedList { get; set; }
    }
}
