/*
 * Holds the values bound to the new-ticket form and arranges the form's custom columns and text
 * blocks into ordered sections for rendering. PrepareFormData does the main work. It can rebuild
 * Columns for the chosen section id, then loads that section's sections and text blocks. It turns
 * CID references in text-block HTML into Document/Get URLs. Finally it splits user columns and
 * text blocks among sections by their Order values. Read-only properties build select lists,
 * serialize Columns to JSON and decide whether the "other" area shows. RecordTicketViewModel adds
 * operator-side fields and an AutoMapper profile that copies requester contacts onto the ticket's
 * user fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Mimerex.API.Common;
using ApiModel = Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Newtonsoft.Json;
using Dapper;
using DbModel = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket
{
    public class NewTicketViewModel
    {
        // Required roles for SectionTree API authorization
        public const int RequiredRolesForSectionTree = 71;


        public string FormCaption { get; set; }

        [Display(Name = nameof(Resources.Localization.Service), ResourceType = typeof(Localization))]
        public int liHdTicketHdSectionId { get; set; }

        [Display(Name = nameof(Resources.Localization.Requester), ResourceType = typeof(Localization))]
        public int liHdTicketUserPersonId { get; set; }

        [Display(Name = nameof(Resources.Localization.SLA), ResourceType = typeof(Localization))]
        public int liHdTicketSlaId { get; set; }

        [Display(Name = nameof(Resources.Localization.Subject), ResourceType = typeof(Localization))]
        public string sHdTicket { get; set; }

        [Display(Name = nameof(Resources.Localization.Notes), ResourceType = typeof(Localization))]
        public string mHdTicketNotice { get; set; }

        [Display(Name = nameof(Resources.Localization.Description), ResourceType = typeof(Localization))]
        public string RequestDescription { get; set; }

        public Guid uploadGuid { get; set; }
        public Guid UniqueUploadId { get; set; }

        public int? Priority { get; set; }
        /// <summary>
        /// Built anew on every read from the current Priority value; nothing is cached, and the
        /// same holds for ImpactList and UrgencyList.
        /// </summary>
        public IEnumerable<SelectListItem> PriorityList { get { return tHdTicket.GetPriorityList(Priority); ; } }
        public int? Impact { get; set; }
        public IEnumerable<SelectListItem> ImpactList { get { return tHdTicket.GetImpactList(Impact); ; } }
        public int? Urgency { get; set; }
        public IEnumerable<SelectListItem> UrgencyList { get { return tHdTicket.GetUrgencyList(Urgency); } }

        [Display(Name = nameof(Resources.Localization.RelatedAccount), ResourceType = typeof(Localization))]
        public int? RelatedAccountId { get; set; }

        [Display(Name = nameof(Resources.Localization.Objects), ResourceType = typeof(Localization))]
        public string Objects { get; set; }

        [Display(Name = nameof(Resources.Localization.DeviceCode), ResourceType = typeof(Localization))]
        public string sHdTicketDeviceCode { get; set; }

        [Display(Name = nameof(Resources.Localization.Attachments), ResourceType = typeof(Localization))]
        public AttachmentsModel Attachments { get; set; }

        public IEnumerable<NewTicketFormColumn> Columns { get; set; }


        public bool ShowRequestedFor { get; set; }
        public int RequestedForPersonId { get; set; }
        public bool RequestedForEnabled { get; set; }

        public int? RequestedForSuggestionHelper { get; set; }
        public int? RequesterAccountId { get; set; }

        public string UserSignature { get; set; }


        /// <summary>
        /// Starts as an empty list so a view can enumerate it before PrepareFormData runs;
        /// PrepareFormData replaces it with the loaded sections.
        /// </summary>
        public List<NewTicketFormSection> Sections { get; set; } = new List<NewTicketFormSection>();
        public WorkTimeCostModel Cost { get; set; }
        public bool IsRequesterShared { get; set; }

        public string Javascript { get; set; }

        /// <summary>
        /// Needs HttpContext.Current because it builds a UrlHelper from the current request.
        /// Passing prepareColumns false keeps Columns as they are, for callers whose columns are
        /// already prepared. It returns early and leaves Sections untouched when Columns is null or
        /// empty.
        /// </summary>
        public void PrepareFormData(int localeId, bool prepareColumns = true)
        {
            // It can run at every load of RecordTicket page
            if (Columns == null || Columns.Count() == 0)
                return;

            // Replaces Columns with the result of PrepareCustomColumns for the chosen section id,
            // so the filtering below works on the prepared set.
            if (prepareColumns)
                Columns = NewTicketFormColumn.PrepareCustomColumns(liHdTicketHdSectionId, Columns);

            // User columns are outside of sections
            var userColumns = Columns.Where(x => x.ColumnType == DbModel.tHdSection.FormColumnType.User);


            // The split below treats Sections as sorted by ascending Order. The first element's
            // Order bounds the leading block, and a section ends at the first later element with a
            // greater Order.
            Sections = new NewTicketFormSection().LoadSections(liHdTicketHdSectionId, localeId)?.ToList();

            // Get textBlocks from DB
            var textBlocks = new NewTicketFormTextBlock().Load(liHdTicketHdSectionId).ToList();
            // A single helper is reused for every CID replacement in all text blocks.
            var urlHelper = new UrlHelper(HttpContext.Current.Request.RequestContext);
            foreach (var block in textBlocks)
            {
                // Item1 of each pair is used as the document Id and Item2 is the exact text
                // replaced. For example, a reference whose Item1 is 15 becomes the URL of action
                // Get on Document with Id=15.
                foreach (var item in AttachmentHelper.GetCIDsFromHtml(block.TextHtml, false))
                {
                    var values = new RouteValueDictionary();
                    values.Add("Id", item.Item1);
                    block.TextHtml = block.TextHtml.Replace(item.Item2, urlHelper.DefaultAction("Get", "Document", values));
                }
            }

            if (Sections.Any())
            {
                // Sections exist, get columns for 'Order' < 'nextSectionOrder'
                
                // Set next section order to search for all columns with 'Order' < 'nextSectionOrder'
                var nextSectionOrder = Sections.Any() ? Sections.First().Order : userColumns.Last().Order + 1;

                // To HiddenHTML, all values to view except sections -> so keep static sections
                var firstSection = new NewTicketFormSection();
                // Precondition: there must be at least one user column, since First() and Last()
                // throw InvalidOperationException on an empty sequence. The leading static block
                // is filled only when the first user column has Order 0.
                if (userColumns.First().Order == 0)
                {
                    // Take user columns at Orders 0, 1, 2, 5 and sections at Orders 3 and 6. Here
                    // nextSectionOrder is 3, so this block gets columns 0, 1, 2, plus text blocks
                    // with Order 0 to 3 inclusive. Because the text-block bound is inclusive, a
                    // block whose Order equals a section's Order is picked both here and by that
                    // section.
                    firstSection.Columns = userColumns.Where(x => x.Order >= 0 && x.Order < nextSectionOrder).ToList();
                    firstSection.TextBlocks = textBlocks.Where(x => x.Order >= 0 && x.Order <= nextSectionOrder).ToList();
                    firstSection.StaticColumns = true;
                }


                foreach (var section in Sections)
                {
                    // For the last section there is no successor, so the end becomes the last user
                    // column's Order + 1. In the example, section 3 ends at 6 and gets column 5.
                    // Section 6 ends at 5+1=6, so it gets no columns and only text blocks with
                    // Order exactly 6.
                    var nextSection = Sections.FirstOrDefault(x => x.Order > section.Order);
                    nextSectionOrder = nextSection != null ? nextSection.Order : userColumns.Last().Order + 1;

                    // The column range excludes the section's own Order, which the section header
                    // occupies. Text blocks use inclusive bounds on both ends.
                    var sectionUserColumns = userColumns.Where(col => col.Order > section.Order && col.Order < nextSectionOrder);
                    var sectionTextBlocks = textBlocks.Where(block => block.Order >= section.Order && block.Order <= nextSectionOrder).ToList();
                    // AddRange enumerates the deferred Where in this same iteration, before
                    // nextSectionOrder is reassigned, so each section is filtered with its own
                    // bounds.
                    section.Columns.AddRange(sectionUserColumns);
                    section.TextBlocks.AddRange(sectionTextBlocks);
                }

                // The leading block goes in at index 0 only if it received something, so it
                // renders above all loaded sections.
                if (firstSection.Columns.Any() || firstSection.TextBlocks.Any())
                    Sections.Insert(0, firstSection);
            }

            // All columns/textBlocks are in one section
            // User columns were taken out
            else
            {
                // With no sections the end is the last user column's Order + 1. Every user column
                // with Order 0 or more therefore falls into one static block, again only when the
                // first user column has Order 0.
                var nextSectionOrder = userColumns.Last().Order + 1;

                var firstSection = new NewTicketFormSection();
                if (userColumns.First().Order == 0)
                {
                    firstSection.Columns = userColumns.Where(x => x.Order >= 0 && x.Order < nextSectionOrder).ToList();
                    firstSection.TextBlocks = textBlocks.Where(x => x.Order >= 0 && x.Order <= nextSectionOrder).ToList();
                    firstSection.StaticColumns = true;
                }

                if (firstSection.Columns.Any() || firstSection.TextBlocks.Any())
                    Sections.Insert(0, firstSection);
            }
        }


        public bool ShowOtherSection
        {
            get
            {
                // False when Columns is null or empty. Otherwise it is true if at least one column
                // is of type SLA, System or Others.
                if (Columns != null && Columns.Any())
                {
                    bool SlaUsed = Columns.Any(c => c.ColumnType == tHdSection.FormColumnType.SLA);
                    bool SystemUsed = Columns.Any(c => c.ColumnType == tHdSection.FormColumnType.System);
                    bool OthersUsed = Columns.Any(c => c.ColumnType == tHdSection.FormColumnType.Others);

                    return SlaUsed || SystemUsed || OthersUsed;
                }
                else
                    return false;
            }
        }



        public string ColumnsJson
        {
            get
            {
                // TypeNameHandling.Objects writes a $type entry for each object, so a deserializer
                // using the same setting can restore the concrete column types. A null Columns
                // serializes to the JSON literal null.
                return JsonConvert.SerializeObject(Columns, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Objects });
            }
        }


        #region Mapper

        /// <summary>
        /// Convert RecordTicketViewModel to tHdTicket
        /// </summary>
        /// <returns>tHdTicket with core ticket data</returns>
        public DbModel.tHdTicket ToApiTicket()
        {
            // mapping RecordTicketViewModel to tHdTicket - use AutoMapper
            return AutoMapperConfig.Configuration.CreateMapper().Map<DbModel.tHdTicket>(this);
        }

        #endregion
    }

    /// <summary>
    /// Extends the new-ticket form with operator-side choices: starting act kind, solver group and
    /// solver assignment, state change, linked ticket, template use and requester contacts.
    /// </summary>
    public class RecordTicketViewModel : NewTicketViewModel
    {
        [Display(Name = nameof(Resources.Localization.UnregisteredUser), ResourceType = typeof(Localization))]
        public bool UnregisteredUser { get; set; }

        public RequesterContactsViewModel RequesterContacts { get; set; }

        [Display(Name = nameof(Resources.Localization.NewTicketActKind), ResourceType = typeof(Localization))]
        public int StartingActKind { get; set; }
        public IEnumerable<SelectListItem> AvailableActKinds { get; set; }

        public bool AssignToSolver { get; set; }

        [Display(Name = nameof(Resources.Localization.TakeThis), ResourceType = typeof(Localization))]
        public bool TakeThis { get; set; }

        [Display(Name = nameof(Resources.Localization.Assign), ResourceType = typeof(Localization))]
        public bool Assign { get; set; }

        [Display(Name = nameof(Resources.Localization.SolverGroup), ResourceType = typeof(Localization))]
        public int? SolverGroupId { get; set; }
        public int SolverAssignMode { get; set; }

        [Display(Name = nameof(Resources.Localization.Solver), ResourceType = typeof(Localization))]
        public int? SolverPersonId { get; set; }

        [Display(ResourceType = typeof(Localization), Name = nameof(Resources.Localization.MessageForSolver))]
        public string MessageForSolver { get; set; }

        public bool CheckChangeState { get; set; }
        public int? NewStateId { get; set; }
        public Guid Solver_UniqueUploadId { get; set; }

        public int LinkedTicketId { get; set; }

        public bool CopyValues { get; set; }

        public string LinkedTicketTagName { get; set; }

        public RelationModel Relation { get; set; }

        public bool IsTemplateUsed { get; set; }

        public bool Popup { get; set; }


        public string PhoneNumberFromCallCentre { get; set; }


        /// <summary>
        /// With LinkedTicketId 0 the caption is the localized "New - Request". Any positive id
        /// inserts the localized "Linked" after "New".
        /// </summary>
        public string DefaultCaption { get { return (LinkedTicketId > 0 ? Localization.New + " " + Localization.Linked + " - " + Localization.Request : Localization.New + " - " + Localization.Request); } }

        public bool TemplateSlaUsed { get; set; }

        public bool IsRequesterOnly
        {
            get
            {
                // True only when a section is chosen (id above 0) and the current person is a
                // requester of that section. HaveTicketRole must also return false for the
                // combined solver, operator and manager flags in that section. With no section
                // chosen, the result is false.
                if (liHdTicketHdSectionId > 0
                    && PersonPrincipal.CurrentPerson.IsSectionRequester(liHdTicketHdSectionId)
                    && !PersonPrincipal.CurrentPerson.HaveTicketRole(null, liHdTicketHdSectionId, DbModel.tPerson.TicketRoles.SectionSolver | DbModel.tPerson.TicketRoles.SectionOperator | DbModel.tPerson.TicketRoles.SectionManager))
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Read from DbProperty on every access rather than stored in the model.
        /// </summary>
        public bool KeepValuesOnSectionChange { get { return DbProperty.WebApp_KeepValuesOnSectionChange; } }


        #region AutoMapper

        // This is for autofill of RequesterContacts and mapping tPerson * to tHdTicket sUser* 
        private class AutoMapperProfile : AutoMapper.Profile
        {
            public AutoMapperProfile()
            {
                // The explicit members route each RequesterContacts field to the matching
                // sHdTicketUser*, UserEmail2, UserPhone2 or mHdTicketUserContact field of the
                // ticket. Other members are left to AutoMapper's same-name convention.
                CreateMap<RecordTicketViewModel, DbModel.tHdTicket>()
                    .ForMember(dest => dest.sHdTicketUser, m => m.MapFrom(src => src.RequesterContacts.sPerson))
                    .ForMember(dest => dest.sHdTicketUserMobile, m => m.MapFrom(src => src.RequesterContacts.sPersonMobile))
                    .ForMember(dest => dest.sHdTicketUserEmail, m => m.MapFrom(src => src.RequesterContacts.sPersonEmail))
                    .ForMember(dest => dest.UserEmail2, m => m.MapFrom(src => src.RequesterContacts.Email2))
                    .ForMember(dest => dest.sHdTicketUserPhone, m => m.MapFrom(src => src.RequesterContacts.sPersonPhone))
                    .ForMember(dest => dest.UserPhone2, m => m.MapFrom(src => src.RequesterContacts.Phone2))
                    .ForMember(dest => dest.sHdTicketUserCompany, m => m.MapFrom(src => src.RequesterContacts.sPersonCompany))
                    .ForMember(dest => dest.sHdTicketUserDepartment, m => m.MapFrom(src => src.RequesterContacts.sPersonDepartment))
                    .ForMember(dest => dest.sHdTicketUserWorkPosition, m => m.MapFrom(src => src.RequesterContacts.sPersonWorkPosition))
                    .ForMember(dest => dest.sHdTicketUserOffice, m => m.MapFrom(src => src.RequesterContacts.sPersonOffice))
                    .ForMember(dest => dest.mHdTicketUserContact, m => m.MapFrom(src => src.RequesterContacts.mPersonContact));
                // Maps by matching member names, so requester contacts can be filled from a person
                // record.
                CreateMap<DbModel.tPerson, RequesterContactsViewModel>();
            }
        }
        #endregion
    }
}
