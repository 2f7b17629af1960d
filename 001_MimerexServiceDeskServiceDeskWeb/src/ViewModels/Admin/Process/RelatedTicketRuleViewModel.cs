/*
 * Carries the edit form for a rule that creates a related ticket from a ticket in a given state.
 * It holds the target state, template, relation, ticket-name template, requester choice, columns
 * to copy and a SQL condition, plus the select lists and variable lists the view needs to offer
 * them. The types are plain data holders with no loading or saving logic. A copy column prints as
 * its title.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using AutoMapper;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Web.Mvc;
using Mimerex.API.Common.Model.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Process
{
    /// <summary>
    /// One column offered for copying into the related ticket; ToCopy marks whether the rule copies
    /// it.
    /// </summary>
    public class RelatedTicketRuleColumnViewModel
    {
		#region properties

        public int ColumnId { get; set; }
        public string Title { get; set; }
        public bool ToCopy { get; set; }

		#endregion

		#region override

        /// <summary>
        /// Lets a column render as its Title wherever it is converted to a string, for example when
        /// joined into a preview text.
        /// </summary>
        public override string ToString()
        {
            return Title;
        }

		#endregion
	}

    public class RelatedTicketRuleViewModel
    {
        #region properties
		public int? Id { get; set; }

		public int TicketStateId { get; set; }

		public int OriginalTicketStateId { get; set; }

        public IEnumerable<SelectListItem> ProcessStates { get; set; }

		public int TicketTemplateId { get; set; }

		public int RelationCompositeId { get; set; }

		public RelationModel Relation { get; set; }

        public bool TicketNameTemplateEnabled { get; set; }

        /// <summary>
        /// The label text is read from the TicketNameTemplate key of Resources.Localization, not
        /// from the property name.
        /// </summary>
        [Display(Name = "TicketNameTemplate", ResourceType = typeof(Resources.Localization))]
		public string TicketNameTemplate { get; set; }

        public List<NestedDropdownListItem> TicketNameVariables { get; set; }

        /// <summary>
        /// This holds one of the two RequesterModeForView values, alongside RequesterPersonId and
        /// RequesterColumnId.
        /// </summary>
        public RequesterModeForView requesterMode { get; set; }
        public int? RequesterPersonId { get; set; }
        public int? RequesterColumnId { get; set; }
        public IEnumerable<SelectListItem> ColumnsSelectList { get; set; }

        /// <summary>
        /// CopyColumns, CopyColumnsPreview and CopyColumnsJson are three separate properties and
        /// nothing here keeps them in step.
        /// </summary>
        public IEnumerable<RelatedTicketRuleColumnViewModel> CopyColumns { get; set; }
        public string CopyColumnsPreview { get; set; }
        public string CopyColumnsJson { get; set; }
        

        [Display(Name = "Condition", ResourceType = typeof(Resources.Localization))]
        public string SqlCondition { get; set; }

        public List<NestedDropdownListItem> SqlConditionVariables { get; set; }

        public string ProcessName { get; set; }

        public string StateName { get; set; }

        public int TemplateSectionId { get; set; }

        public bool UserCanManageTemplate { get; set; }

		public bool Popup { get; set; }
        #endregion

        #region enums

        /// <summary>
        /// SourceRequestField is 0, the enum's default, so a model that never sets requesterMode
        /// reads as SourceRequestField.
        /// </summary>
        public enum RequesterModeForView
        {
            SourceRequestField = 0,
            SpecificRequester = 1
        }

        #endregion
    }

}
