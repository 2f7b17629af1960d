/*
 * Pairs a license relation type's numeric id with its display name.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class LicenseRelationTypesModel
    {
        public string RelationName { get; set; }
        public int RelationTypeId { get; set; }
    }
}
