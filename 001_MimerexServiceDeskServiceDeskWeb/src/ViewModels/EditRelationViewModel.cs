/*
 * Holds the source object, target objects and relation type for the relation edit form, and builds
 * the relation type dropdown. RelationObjectViewModel extends the suggest entry with a path that
 * may contain HTML.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tblDict;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class EditRelationViewModel
    {
        public EditRelationViewModel() { }

        public RelationObjectViewModel SourceObject { get; set; }

        public string TargetObjects { get; set; }

        public RelationObjectViewModel TargetObject { get; set; }

        public int RelationTypeId { get; set; }

        public int? RelationId { get; set; }

        public List<SuggestDictModel> TargetObjectsInitial { get; set; } = new List<SuggestDictModel>();

        public IEnumerable<SelectListItem> GetShownRelationTypes(int selected)
        {
            var selectItems = new List<SelectListItem>();
            // Only the relation types named in the current user's ObjectRelationTypesShown setting
            // are fetched; the one whose id equals selected is marked.
            var relationTypes = new ObjectRelationService().GetSeparateRelationTypes(CurrentUserSettings.ObjectRelationTypesShown.Value);
            selectItems.AddRange(relationTypes.Select(relationType => new SelectListItem
            {
                Selected = relationType.RelationTypeId == selected,
                Value = relationType.RelationTypeId.ToString(),
                Text = relationType.RelationName
            }));

            return selectItems;
        }
    }

    public class RelationObjectViewModel : Models.Database.tblDict.SuggestDictModel
    {
        public RelationObjectViewModel() { }

        /// <summary>
        /// AllowHtml exempts this property from ASP.NET request validation, so a posted path
        /// containing markup binds instead of raising an error.
        /// </summary>
        [AllowHtml]
        public string Path { get; set; }
    }
}
