using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Licenses
{
    /// <summary>
    /// A licence offered by a suggestion field: its name with the primary product, the count of
    /// licences, how many are still free and the start of validity. ItemId is the assignment the
    /// suggestion stands for, when it is one (an object's licence).
    /// </summary>
    public class SuggestLicenseModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>Name of the icon shown with the suggestion.</summary>
        public string Icon { get; set; }
        public string PrimaryProduct { get; set; }
        public int Count { get; set; }
        public int AvailableLicenses { get; set; }
        public DateTime? ValidFrom { get; set; }
        public int? ItemId { get; set; }
        public string InventoryNumber { get; set; }

        public SuggestLicenseModel()
        {
        }

        public SuggestLicenseModel(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public SuggestLicenseModel(int id, string name, int count, DateTime? validFrom)
            : this(id, name)
        {
            Count = count;
            ValidFrom = validFrom;
        }

        public SuggestLicenseModel(int id, string name, string icon, string primaryProduct, int count, int availableLicenses, DateTime? validFrom, int? itemId = null, string inventoryNumber = null)
            : this(id, name, count, validFrom)
        {
            Icon = icon;
            PrimaryProduct = primaryProduct;
            AvailableLicenses = availableLicenses;
            ItemId = itemId;
            InventoryNumber = inventoryNumber;
        }
    }
}
