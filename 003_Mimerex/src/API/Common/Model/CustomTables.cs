using System;
using System.Collections.Generic;

namespace Mimerex.API.Common.Model
{
    /// <summary>
    /// The tables that hold custom (user-defined) columns, each with the column that names the row
    /// of its owner (ticket, person, account, section, SLA, product, license, ticket state).
    /// </summary>
    public static class CustomTables
    {
        public static readonly IReadOnlyDictionary<string, string> KeyMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "tHdTicketCust", "liHdTicketId" },
            { "tPersonCust", "liPersonId" },
            { "tAccountCust", "liAccountId" },
            { "tHdSectionCust", "liHdSectionId" },
            { "tSlaCust", "liSlaId" },
            { "ProductCust", "ProductId" },
            { "LicHistCust", "LicHistId" },
            { "TicketStateCust", "TicketStateId" },
        };
    }
}
