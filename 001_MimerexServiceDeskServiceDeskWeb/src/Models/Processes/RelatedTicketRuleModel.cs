/*
 * Backs the admin screen that creates and edits a related-ticket rule, which is attached to a
 * ticket state. A constructor either loads a stored rule and maps it to the view model, or starts
 * a new one with defaults. LoadHelpers then fills the lookup lists and previews the view needs.
 * Validate adds model errors, and CreateOrUpdate maps the view model back to an entity, saves it
 * and stores the chosen copy columns. The nested AutoMapper profile converts between the view's
 * two requester modes and the database's four, using the fixed ticket requester and solver columns
 * to tell them apart.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using System.Collections.Generic;

using AutoMapper;
using Newtonsoft.Json;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Process;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    public class RelatedTicketRuleModel
    {
        public RelatedTicketRuleViewModel ViewModel { get; set; }

        /// <summary>
        /// With a rule id, the stored rule is mapped and its relation is rebuilt as a composite id:
        /// InDirection true becomes side 1, false becomes side 2. Without one, a blank rule is set
        /// up for the given state with a default relation on side 2. Both paths end by filling the
        /// helper lists.
        /// </summary>
        public RelatedTicketRuleModel(int stateId, int? ruleId)
        {
            if (ruleId != null)
            {
                RelatedTicketRule _rt = relatedTicketRuleService.GetById((int)ruleId);
                ViewModel = mapper.Map<RelatedTicketRuleViewModel>(_rt);

                var relation = new RelationModel.TicketRelationTypeItem
                {
                    Id = _rt.TicketRelationTypeId,
                    Side = _rt.InDirection ? 1 : 2,
                };

                ViewModel.RelationCompositeId = relation.CompositeId;
            }
            else
            {
                ViewModel = new RelatedTicketRuleViewModel
                {
                    TicketStateId = stateId,
                    TicketTemplateId = 0, // no template selected yet, we need to use existing id to display in template selection either way
                    requesterMode = RelatedTicketRuleViewModel.RequesterModeForView.SourceRequestField
                };

                var relation = new RelationModel.TicketRelationTypeItem
                {
                    Id = 2, // tHdTicketRelationType.liHdTicketRelationTypeId = 2 (RelPissue_new)
                    Side = 2, // name of the s_HD_Ticket_RelationType_Languages.sHdTicketRelationTypeName maps to tHdTicketRelationType.sInverseCaption column
                };

                ViewModel.RelationCompositeId = relation.CompositeId;
                ViewModel.requesterMode = RelatedTicketRuleViewModel.RequesterModeForView.SourceRequestField;
            }

            // Records the state the rule was loaded under, so a later edit can compare it with a
            // newly chosen TicketStateId.
            ViewModel.OriginalTicketStateId = ViewModel.TicketStateId;
            LoadHelpers();
        }

        /// <summary>
        /// Wraps a posted view model as it is; LoadHelpers is not called here, so the lookup lists
        /// stay as posted until it is.
        /// </summary>
        public RelatedTicketRuleModel(RelatedTicketRuleViewModel viewModel)
        {
            ViewModel = viewModel;
        }

        /// <summary>
        /// Rebuilds every derived view field from the current TicketStateId, TicketTemplateId,
        /// RelationCompositeId and Id, so it can run again after a post that failed validation.
        /// </summary>
        public void LoadHelpers()
        {
            TicketState ticketState = TicketState.Get(ViewModel.TicketStateId);

            // A state with no ticket type gives type 0, and the process name, variables and column
            // lookups below are all queried with that value.
            int ticketTypeId = ticketState.TicketTypeId ?? 0;

            ViewModel.ProcessName = ProcessModel.GetProcessName(ticketTypeId);
            ViewModel.StateName = ticketState._TicketState;
            ViewModel.ProcessStates = Models.Database.TicketState.GetFromProcess(ticketTypeId)
                .Select(state => new SelectListItem { Selected = state.id == ViewModel.TicketStateId, Value = state.id.ToString(), Text = state._TicketState });

            // New rules carry template id 0, so the section and permission lookups are skipped and
            // keep their defaults.
            if (ViewModel.TicketTemplateId > 0)
            {
                TicketTemplate template = new TicketTemplateRepository().GetById(ViewModel.TicketTemplateId);
                ViewModel.TemplateSectionId = template.HdSectionId;
                ViewModel.UserCanManageTemplate = CanManageTemplateSection(ViewModel.TemplateSectionId);
            }

            ViewModel.Relation = RelationModel.GetByCompositeId(ViewModel.RelationCompositeId);
            // The flag is never cleared here: it stays true once set, and a stored name template
            // also turns it on.
            ViewModel.TicketNameTemplateEnabled = !String.IsNullOrEmpty(ViewModel.TicketNameTemplate) || ViewModel.TicketNameTemplateEnabled;
            ViewModel.TicketNameVariables = new MessageTemplateVariableHelper().Get(ticketTypeId, null, MessageTemplateVariableHelper.MessageTemplateEventType.RelatedTicketRule);
            ViewModel.CopyColumns = GetColumnsByTemplate(ticketTypeId, ViewModel.TicketTemplateId, ViewModel.Id);
            // Joins only the columns marked for copying into one comma-separated preview string.
            ViewModel.CopyColumnsPreview = String.Join(", ", ViewModel.CopyColumns.Where(c => c.ToCopy));
            // The SQL condition editor gets the same variables as the name template, but in the
            // plain column form built by PrepareForSql.
            ViewModel.SqlConditionVariables = PrepareForSql(ViewModel.TicketNameVariables);
            ViewModel.ColumnsSelectList = PrepareColumnsSelectList(ticketTypeId);
        }

        /// <summary>
        /// Collects every error instead of stopping at the first one, so the test query also runs
        /// when other fields are missing.
        /// </summary>
        public void Validate(ModelStateDictionary modelState)
        {
            if (ViewModel.TicketTemplateId <= 0)
            {
                modelState.AddModelError("TicketTemplateId", Resources.Localization.FillInThisField);
            }

            if (ViewModel.TicketNameTemplateEnabled && String.IsNullOrEmpty(ViewModel.TicketNameTemplate))
            {
                modelState.AddModelError("TicketNameTemplate", Resources.Localization.FillInThisField);
            }

            // An unset or unknown requesterMode falls to the default case and is reported against
            // the mode field itself.
            switch (ViewModel.requesterMode)
            {
                case RelatedTicketRuleViewModel.RequesterModeForView.SourceRequestField:
                    if (!ViewModel.RequesterColumnId.HasValue)
                    {
                        modelState.AddModelError("RequesterColumnId", Resources.Localization.FillInThisField);
                    }
                    break;

                case RelatedTicketRuleViewModel.RequesterModeForView.SpecificRequester:
                    if (!ViewModel.RequesterPersonId.HasValue)
                    {
                        modelState.AddModelError("RequesterPersonId", Resources.Localization.FillInThisField);
                    }
                    break;
                default:
                    modelState.AddModelError("requesterMode", Resources.Localization.FillInThisField);
                    break;
            }

            try
            {
                // Any exception from the test run of the condition becomes a field error carrying
                // its message, so a bad condition is shown to the user and does not end the
                // request.
                relatedTicketRuleService.RunRelatedTicketRuleTestQuery(ViewModel.SqlCondition);   
            }
            catch (Exception ex)
            {
                modelState.AddModelError("SqlCondition", ex.Message);
            }
        }

        /// <summary>
        /// Expects Validate to have passed: in the SourceRequestField mode the mapping reads
        /// RequesterColumnId.Value, which throws when no column was chosen.
        /// </summary>
        public void CreateOrUpdate()
        { 
            RelatedTicketRule rt = mapper.Map<RelatedTicketRule>(ViewModel);
            relatedTicketRuleService.UpdateOrCreate(rt);

            // Copies back the id held by the entity after the service call, so a new rule's view
            // model refers to the saved row.
            ViewModel.Id = rt.id;

            // CopyColumnsJson is the client's full column list; only entries with ToCopy set are
            // passed on, as column ids, to be stored against the rule.
            var columnIds = JsonConvert.DeserializeObject<List<RelatedTicketRuleColumnViewModel>>(ViewModel.CopyColumnsJson)
                .Where(viewModel => viewModel.ToCopy)
                .Select(viewModel => viewModel.ColumnId);

            relatedTicketRuleService.UpdateColumns(rt.id, columnIds);
        }

        #region Helpers

        /// <summary>
        /// Builds the requester column choices. The ticket requester and solver columns come first,
        /// followed by the suggested columns of type "user", sorted by localized title using a
        /// case-sensitive comparer for the current person's locale.
        /// </summary>
        private IEnumerable<SelectListItem> PrepareColumnsSelectList(int ticketTypeId)
        {
            var ticketColumns = new[]
            {
                tColumn.GetByTableName("liHdTicketUserPersonId", "tHdTicket"),
                tColumn.GetByTableName("liHdTicketSolverPersonId", "tHdTicket"),
            };

            // requester has default values and those need to made explicit in view model
            var specialTicketColumns = new[]
            {
                new SelectListItem { Text=ticketColumns[0].LocalizedTitle, Value = ticketColumns[0].iColumnId.ToString() },
                new SelectListItem { Text=ticketColumns[1].LocalizedTitle, Value = ticketColumns[1].iColumnId.ToString() },
            };

            var currentLang = PersonPrincipal.CurrentPerson.LocaleId();

            var comparer = StringComparer.Create(new System.Globalization.CultureInfo(currentLang), ignoreCase: false);

            var allTicketColumns = relatedTicketRuleService
                .SuggestColumnsForRelatedTicketRule(ticketTypeId, currentLang)
                .Where((col) => col.Type == "user")
                .OrderBy(col => col.LocalizedTitle, comparer)
                .Select(col => new SelectListItem
            {
                Text = col.LocalizedTitle, Value = col.iColumnId.ToString()
            });

            IEnumerable<SelectListItem> result = specialTicketColumns.Concat(allTicketColumns);

            // If the rule's saved requester column is not among the choices, it is appended so
            // that the dropdown can still show the current selection.
            if (ViewModel.requesterMode == RelatedTicketRuleViewModel.RequesterModeForView.SourceRequestField
                && ViewModel.RequesterColumnId.HasValue
                && !result.Any((col) => col.Value == ViewModel.RequesterColumnId.Value.ToString()))
            {
                tColumn columnToAdd = tColumn.GetById(ViewModel.RequesterColumnId.Value, true);

                result = result.Append(new SelectListItem
                {
                    Text = columnToAdd.LocalizedTitle,
                    Value = columnToAdd.iColumnId.ToString(),
                });
            }

            return result;
        }

        /// <summary>
        /// Returns copies of the variable items with each Value stripped of the "[$" and "$]"
        /// markers and of the four table prefixes, recursing into nested lists. For example,
        /// "[$tPersonCust.Phone$]" becomes "Phone". A null Value stays null, and a null list
        /// returns null, so leaf items keep a null NestedList.
        /// </summary>
        private List<NestedDropdownListItem> PrepareForSql(IEnumerable<NestedDropdownListItem> items)
        {
            if (items == null)
            {
                return null;
            }

            List<NestedDropdownListItem> clonedItems = new List<NestedDropdownListItem>();

            foreach (var origItem in items)
            {
                var clonedItem = new NestedDropdownListItem(origItem.Value
                                    ?.Replace("[$", "")
                                     .Replace("$]", "")
                                     .Replace("tPersonCust.", "")
                                     .Replace("tHdSectionCust.", "")
                                     .Replace("tSlaCust.", "")
                                     .Replace("tAccountCust.", ""),
                    origItem.Text
                );

                clonedItem.NestedList = PrepareForSql(origItem.NestedList);

                clonedItems.Add(clonedItem);
            }

            return clonedItems;
        }

        /// <summary>
        /// True when the current person holds either the section operator or the section manager
        /// role in the given section.
        /// </summary>
        public static bool CanManageTemplateSection(int sectionId) => tPerson.HaveSectionAnyRole(tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager, PersonPrincipal.CurrentPersonId, sectionId);

        /// <summary>
        /// A missing template id is passed on as 0.
        /// </summary>
        public static IEnumerable<RelatedTicketRuleColumnViewModel> GetColumnsByTemplate(int ticketTypeId, int? ticketTemplateId, int? ruleId) => new ProcessRepository().GetColumnsForRelatedTicketRule(ticketTypeId, ticketTemplateId ?? 0, ruleId);

        #endregion


        #region Automapper

        /// <summary>
        /// Each model instance creates its own mapper from the shared configuration and its own
        /// service instance.
        /// </summary>
        private readonly IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();

        private readonly IRelatedTicketRuleService relatedTicketRuleService = new RelatedTicketRuleService();

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                // view => database
                CreateMap<RelatedTicketRuleViewModel, RelatedTicketRule>()
                    .ForMember(d => d.TicketRelationTypeId, c => c.MapFrom(s => RelationModel.GetTypeIdFromCompositeId(s.RelationCompositeId)))
                    .ForMember(d => d.InDirection, c => c.MapFrom(s => RelationModel.GetSideFromCompositeId(s.RelationCompositeId) == 1))
                    .ForMember(d => d.RelatedTicketRuleRequesterModeId, c => c.MapFrom<RequesterModeViewToDbMapping>())
                    .AfterMap((_, d) =>
                    {
                        // A column id is kept only for the RuleOriginalRequester mode, because
                        // PersonRequest and Solver are identified by the mode alone. For example,
                        // choosing the ticket requester column saves PersonRequest with
                        // RequesterColumnId null.
                        if (d.RelatedTicketRuleRequesterModeId != (byte)RelatedTicketRuleRequesterMode.RuleOriginalRequester)
                        {
                            d.RequesterColumnId = null;
                        }
                        // A person id is kept only for SpecificRequester, so switching modes does
                        // not leave a stale person stored.
                        if (d.RelatedTicketRuleRequesterModeId != (byte)RelatedTicketRuleRequesterMode.SpecificRequester)
                        {
                            d.RequesterPersonId = null;
                        }
                    });

                // database => view
                CreateMap<RelatedTicketRule, RelatedTicketRuleViewModel>()
                    .ForMember(d => d.requesterMode, c => c.MapFrom<RequesterModeDbToViewMapping>())
                    .AfterMap((source, destination) =>
                    {
                        // Restores the column id that the view-to-database map dropped:
                        // PersonRequest and Solver get back the fixed ticket requester and solver
                        // columns. Unused ids are reset, and an unknown mode byte throws.
                        switch (source.RelatedTicketRuleRequesterModeId)
                        {
                            case (byte)RelatedTicketRuleRequesterMode.PersonRequest:
                                destination.RequesterColumnId = tColumn.GetByTableName("liHdTicketUserPersonId", "tHdTicket").iColumnId;
                                destination.RequesterPersonId = default;
                                break;
                            case (byte)RelatedTicketRuleRequesterMode.Solver:
                                destination.RequesterColumnId = tColumn.GetByTableName("liHdTicketSolverPersonId", "tHdTicket").iColumnId;
                                destination.RequesterPersonId = default;
                                break;
                            case (byte)RelatedTicketRuleRequesterMode.RuleOriginalRequester:
                                destination.RequesterPersonId = default;
                                break;
                            case (byte)RelatedTicketRuleRequesterMode.SpecificRequester:
                                destination.RequesterColumnId = default;
                                break;
                            default:
                                throw new InvalidOperationException("Unknown value for requesterMode");
                        }
                    });
            }

            /// <summary>
            /// Turns the view's SourceRequestField into one of three database modes by looking up
            /// the chosen column. The ticket requester column gives PersonRequest, the solver
            /// column gives Solver, and any other column gives RuleOriginalRequester.
            /// </summary>
            private class RequesterModeViewToDbMapping : IValueResolver<RelatedTicketRuleViewModel, RelatedTicketRule, byte>
            {
                public byte Resolve(RelatedTicketRuleViewModel source, RelatedTicketRule destination, byte destMember, ResolutionContext context)
                {
                    switch (source.requesterMode)
                    {
                        case RelatedTicketRuleViewModel.RequesterModeForView.SourceRequestField:
                            tColumn column = tColumn.GetById(source.RequesterColumnId.Value, false);
                            if (column.sTable == "tHdTicket" && column.sColumn == "liHdTicketUserPersonId")
                                return (byte)RelatedTicketRuleRequesterMode.PersonRequest;
                            else if (column.sTable == "tHdTicket" && column.sColumn == "liHdTicketSolverPersonId")
                                return (byte)RelatedTicketRuleRequesterMode.Solver;
                            else
                                return (byte)RelatedTicketRuleRequesterMode.RuleOriginalRequester;
                        case RelatedTicketRuleViewModel.RequesterModeForView.SpecificRequester:
                            return (byte)RelatedTicketRuleRequesterMode.SpecificRequester;
                        default:
                            throw new InvalidOperationException("Unknown value for requesterMode");
                    }
                }
            }

            /// <summary>
            /// Folds the three column-based database modes back into SourceRequestField, so a round
            /// trip through both resolvers keeps the view's choice.
            /// </summary>
            private class RequesterModeDbToViewMapping : IValueResolver<RelatedTicketRule, RelatedTicketRuleViewModel, RelatedTicketRuleViewModel.RequesterModeForView>
            {
                public RelatedTicketRuleViewModel.RequesterModeForView Resolve(RelatedTicketRule source, RelatedTicketRuleViewModel destination, RelatedTicketRuleViewModel.RequesterModeForView destMember, ResolutionContext context)
                {
                    switch (source.RelatedTicketRuleRequesterModeId)
                    {
                        case (byte)RelatedTicketRuleRequesterMode.PersonRequest:
                        case (byte)RelatedTicketRuleRequesterMode.Solver:
                        case (byte)RelatedTicketRuleRequesterMode.RuleOriginalRequester:
                            return RelatedTicketRuleViewModel.RequesterModeForView.SourceRequestField;
                        case (byte)RelatedTicketRuleRequesterMode.SpecificRequester:
                            return RelatedTicketRuleViewModel.RequesterModeForView.SpecificRequester;
                        default:
                            throw new InvalidOperationException("Unknown value for requesterMode");
                    }
                }
            }
        }
        #endregion
    }
}
