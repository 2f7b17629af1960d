/*
 * Carries the outcome of deleting software licenses: the items listed with their original and
 * upgrade names, plus a flag saying the license was not deleted.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseItem
    {
        public int Id { get; set; }
        public string OriginalName { get; set; }
        public string UpgradeName { get; set; }
    }

    public class SoftwareLicenseDeleteResult
    {
        /// <summary>
        /// Starts as an empty list, so callers can add to it or loop over it without checking for
        /// null.
        /// </summary>
        public List<SoftwareLicenseItem> UpgradedItems { get; set; } = new List<SoftwareLicenseItem>();
        public bool NotDeleted { get; set; }
    }
}
