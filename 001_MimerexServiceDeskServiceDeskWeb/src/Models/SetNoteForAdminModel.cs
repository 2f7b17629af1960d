/*
 * Carries the data for editing an admin note on one item, with an optional reason picker whose
 * entries come from AssetCheckService in the current person's locale.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Resources = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SetNoteForAdminModel
    {
        public int Id { get; set; }
        public string Note { get; set; }

        public bool ShowReason { get; set; }
        public int? ReasonId { get; set; }
        public IEnumerable<SelectListItem> ReasonList { get; set; }

        public bool RemoveSelectedOptionOnClosed { get; set; }

        public SetNoteForAdminModel(int id, string note, bool showReason, int reasonId = 0, bool removeSelectedOptionOnClosed = false)
        {
            this.Id = id;
            this.Note = note;
            this.ShowReason = showReason;
            // ReasonId must be set before GetReasonList runs, because that list marks the reason
            // whose id equals it as selected; the "0" placeholder itself is never marked selected.
            this.ReasonId = reasonId;
            this.ReasonList = GetReasonList();
            RemoveSelectedOptionOnClosed = removeSelectedOptionOnClosed;
        }

        public IEnumerable<SelectListItem> GetReasonList()
        {
            var assetCheckService = new AssetCheckService();
            var assetCheckList = new List<SelectListItem>
            {
                new SelectListItem(){Value = "0", Text = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.SelectValue}
            };

            // The placeholder stays first because it is added before the sorted reasons. OrderBy
            // compares the Value strings rather than numbers, so for ids 10 and 9, "10" comes
            // before "9".
            assetCheckList.AddRange(assetCheckService.GetLocalizedReasonList(PersonPrincipal.CurrentPerson.LocaleId()).Select(s => 
                new SelectListItem()
                { 
                    Value = s.id.ToString(),
                    Text = s.Name,
                    Selected = s.id == ReasonId

                }).OrderBy(s => s.Value));

            return assetCheckList;
        }

    }
}
