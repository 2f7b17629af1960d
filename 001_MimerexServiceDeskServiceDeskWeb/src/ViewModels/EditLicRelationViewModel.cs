/*
 * Prepares the modal for editing a relation between two licenses. GetViewModel loads a stored
 * relation and orients it from the point of view of the license the modal was opened on.
 * GetShownRelationTypes builds the relation-type drop-down, marking the type with the given id as
 * selected.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class EditLicRelationViewModel
    {

        // Data from the modal
        public int LicenseId { get; set; }
        public string SourceLicenseName { get; set; }
        public int TargetLicenseId { get; set; }
        public string TargetLicenseName { get; set; }
        public int RelationTypeId { get; set; }
        // ID of the relation being updated
        public int? RelationId { get; set; }

        /// <summary>
        /// Service instance used by GetViewModel; it is created with every view model, including
        /// those bound from a posted form.
        /// </summary>
        ISoftwareLicenseService softwareLicenseService = new SoftwareLicenseService();

        public EditLicRelationViewModel()
        {
        }

        public EditLicRelationViewModel(int licenseId, string sourceLicenseName)
        {
            LicenseId = licenseId;
            SourceLicenseName = sourceLicenseName;
        }

        /// <summary>
        /// Returns a new instance rather than filling this one. When licenseId is not the
        /// relation's begin license, the two sides are swapped and the type id is negated. For
        /// example, a relation from 4 to 9 of type 2, opened from 9, gives source 9, target 4 and
        /// type -2.
        /// </summary>
        public EditLicRelationViewModel GetViewModel(int licenseId, int? relationId)
        {

            EditLicRelationViewModel viewModel = new EditLicRelationViewModel();
            LicHistRelation licRelation = softwareLicenseService.GetRelation(relationId.Value);

            bool invert = licenseId != licRelation.BeginLicHistId;
            string begLicName = new SoftwareLicenseModel().GetById(licRelation.BeginLicHistId, false).LicenseName;
            string endLicName = new SoftwareLicenseModel().GetById(licRelation.EndLicHistId, false).LicenseName;
            viewModel.SourceLicenseName = invert ? endLicName : begLicName;
            viewModel.TargetLicenseName = invert ? begLicName : endLicName;
            viewModel.LicenseId = invert ? licRelation.EndLicHistId :  licRelation.BeginLicHistId;
            viewModel.TargetLicenseId = invert ? licRelation.BeginLicHistId : licRelation.EndLicHistId;
            viewModel.RelationTypeId = invert ? -licRelation.LicHistRelationTypeId : licRelation.LicHistRelationTypeId;
            viewModel.RelationId = relationId;

            return viewModel;
        }

        public IEnumerable<SelectListItem> GetShownRelationTypes(int selected)
        {
            List<SelectListItem> dropDown = new List<SelectListItem>();
            ISoftwareLicenseService service = new SoftwareLicenseService();

            // Only the types returned by GetSeparateRelationTypes are offered, in the order the
            // service returns them.
            var relationTypes = service.GetSeparateRelationTypes();

            dropDown.AddRange(relationTypes.Select(relationType =>
                new SelectListItem()
                {
                    Selected = relationType.RelationTypeId == selected,
                    Value = relationType.RelationTypeId.ToString(),
                    Text = relationType.RelationName,
                }));

            return dropDown;
        }
    }
}
