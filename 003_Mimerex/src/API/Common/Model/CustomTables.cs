using System.Collections.Generic;

namespace Mimerex.API.Common.Model
{
    /// <summary>
    /// The tables of custom columns, each with the column that holds the id of its row's owner.
    /// </summary>
    public static class CustomTables
    {
        public static readonly IReadOnlyDictionary<string, string> KeyMapping = new Dictionary<string, string>
        {
            { "tHdTicketCust", "liHdTicketId" },
            { "tHdSectionCust", "liHdSectionId" },
            { "tPersonCust", "liPersonId" },
            { "tAccountCust", "liAccountId" },
            { "tSlaCust", "liSlaId" },
        };
    }
}
