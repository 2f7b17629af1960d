/*
 * Creates a help-desk ticket from values gathered on a builder object. The constructor reads the
 * section and subject person from the request, and setters fill in the SLA, subject, body text,
 * system columns and flags. CreateNewHdTicket then combines these with the columns from an
 * optional DynamicModel into a NewTicketModel and hands it to Ticket.Create inside one
 * transaction. Columns aimed at tHdTicket are written onto the ticket by reflection. All other
 * custom columns go into a single CustomColumnsModel. The setters must be called before
 * CreateNewHdTicket, and HdSectionId must be set before SlaId, because changing the section clears
 * the SLA.
 */
using Mimerex.API.Common.Model;
using Mimerex.API.SD;
using Mimerex.API.SD.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom
{
    public class HdTicketCreator
    {
        private tSla _sla;
        private string _subject;
        private string _text;
        private string _htmltext;
        private tHdSection _section;
        private HttpContextBase _httpContext;
        private tPerson _subjectPerson;
        private string _deviceCode;
        private int? _roomId;
        private Guid _intextGuid;
        private bool _ignoreRequiredColumns;
        private bool _serviceCatalog;
        private int _requestedForPersonId;

        public HdTicketCreator(HttpContextBase httpContext)
        {
            _httpContext = httpContext;

            // With no HTTP context or request, the section stays null, so HdSectionId must be set
            // before a ticket is created. A present sectionId must be numeric, or Int32.Parse
            // throws.
            if (_httpContext != null && _httpContext.Request != null)
            {
                if (_httpContext.Request.Params["sectionId"] != null)
                {
                    _section = tHdSection.Get(Int32.Parse(_httpContext.Request.Params["sectionId"]), false);
                }

                // An empty personId is treated like a missing one and falls back to the signed-in
                // person.
                if  (_httpContext.Request.Params["personId"] != null && _httpContext.Request.Params["personId"] != "")
                {
                    _subjectPerson = tPerson.Get(Int32.Parse(_httpContext.Request.Params["personId"]));
                }
                else
                {
                    _subjectPerson = PersonPrincipal.CurrentPerson;
                }
            }
            else
            {
                _subjectPerson = PersonPrincipal.CurrentPerson;
            }
        }

        /// <summary>
        /// Requires a section and a subject person, because both are dereferenced. The ids are
        /// zeroed first so they have a value on every path, and the ticket is read back from the
        /// database after the commit.
        /// </summary>
        public tHdTicket CreateNewHdTicket(tPerson personContactsCtrl, Guid uniqueUploadId, out int hdTicketId, out int actId, DynamicModel ticketModel = null)
        {
            hdTicketId = 0;
            actId = 0;
            using (var scope = Data.ConnectionScope.Get())
            {
                scope.BeginTransaction();

                // The contact person, if given, receives the messages even when its iPersonId is
                // 0. For example, a contact with id 0 becomes RequesterPerson, while
                // liHdTicketUserPersonId keeps the subject person's id.
                tPerson personMSGAddresEmailTo = personContactsCtrl;
                if (personMSGAddresEmailTo == null)
                {
                    personMSGAddresEmailTo = _subjectPerson;
                }

                int personId = _subjectPerson.iPersonId;
                if (personContactsCtrl != null && personContactsCtrl.iPersonId > 0)
                {
                    personId = personContactsCtrl.iPersonId;
                }

                tHdTicket ticket = new tHdTicket()
                {
                    liHdTicketSlaId = _sla?.iSlaId ?? 0,
                    liHdTicketUserPersonId = personId,
                    sHdTicket = _subject?.Trim(),
                    sHdTicketDeviceCode = _deviceCode?.Trim(),
                    liHdTicketRoomId = _roomId,
                    liHdTicketHdSectionId = _section.iHdSectionId,
                    RequesterPerson = personMSGAddresEmailTo,
                    RequestedForPersonId = _requestedForPersonId
                };

                HtmlTextModel description;
                // HTML text takes precedence over plain text. Its attachments are keyed by the
                // model's TicketBodyGuid when that has a value, and otherwise by IntextGuid.
                if (_htmltext != null)
                {
                    description = _htmltext.PrepareHtmlMessageForAPI(null, uniqueUploadId, ticketModel?.TicketBodyGuid ?? _intextGuid);
                }
                else
                {
                    description = _text.PreparePlainTextMessageForAPI(uniqueUploadId);
                }

                var ccm = GetColumnValuesFromColumnsControl(ticketModel);
                // Runs before ToApiTicket so that the system columns from the form override the
                // values in the initializer and reach the API ticket.
                UpdateTicketSystemColumns(ticket, ccm);

                NewTicketModel ticketModelForCreate = new NewTicketModel
                {
                    Ticket = ticket.ToApiTicket(),
                    Description = description,
                    InitialActModel = new InitialActSettings
                    {
                        ActAuthor = PersonPrincipal.CurrentPerson.ToApiPerson()
                    },
                    CustomColumns = GetTicketCustomColumns(ccm),
                    NullColumnsNotSetOnProcess = false,
                    IgnoreRequiredColumns = _ignoreRequiredColumns,
                    InsertToMainSolverServiceUsage = !ServiceCatalog
                };

                // ToPerson is set only when the ticket is filed for someone other than the
                // signed-in author.
                if (ticket.liHdTicketUserPersonId != ticketModelForCreate.InitialActModel.ActAuthor.iPersonId)
                {
                    ticketModelForCreate.InitialActModel.ToPerson = personMSGAddresEmailTo.ToApiPerson();
                }

                Ticket.Create(ticketModelForCreate);
                hdTicketId = ticketModelForCreate.Ticket.iHdTicketId;
                actId = ticketModelForCreate.Ticket.liHdTicketStartingActId ?? 0;
                scope.CommitTransaction();
                return tHdTicket.Get(hdTicketId);
            }
        }

        /// <summary>
        /// Collects the custom columns of every control that the model includes in the body. Union
        /// also drops any item that equals one already collected.
        /// </summary>
        private static IEnumerable<CustomColumnsModel> GetColumnValuesFromColumnsControl(DynamicModel ticketModel)
        {
            IEnumerable<CustomColumnsModel> ccm = new List<CustomColumnsModel>();

            if (ticketModel != null)
            {
                foreach (var columnControl in ticketModel.ColumnsControls)
                {
                    if (ticketModel.IsIncludedInBody(columnControl.Name))
                    {
                        ccm = ccm.Union(columnControl.ToApiCustomColumns());
                    }
                }
            }

            return ccm;
        }

        /// <summary>
        /// Returns the first model whose table is not tHdTicket and merges into it the column
        /// values of later models with the same EntityId and table. Models for other entities are
        /// not part of the result. Returns null when nothing remains after the filter.
        /// </summary>
        private static CustomColumnsModel GetTicketCustomColumns(IEnumerable<CustomColumnsModel> ccm)
        {
            var ticketCustomColumns = ccm.Where(cc => cc.CustomTableName != "tHdTicket");
            CustomColumnsModel lastCustomColumnsModel = null;

            foreach (var item in ticketCustomColumns)
            {
                if (lastCustomColumnsModel == null)
                {
                    lastCustomColumnsModel = item;
                }
                else if (item.EntityId == lastCustomColumnsModel.EntityId && item.CustomTableName == lastCustomColumnsModel.CustomTableName)
                {
                    lastCustomColumnsModel.ColumnValues = lastCustomColumnsModel.ColumnValues.Union(item.ColumnValues);
                }
            }

            return lastCustomColumnsModel;
        }

        /// <summary>
        /// Each column name must match a property of tHdTicket. A name with no match, or a value
        /// that cannot be assigned, is skipped silently because of the empty catch.
        /// </summary>
        private static void UpdateTicketSystemColumns(tHdTicket ticket, IEnumerable<CustomColumnsModel> ccm)
        {
            var systemColumns = ccm.Where(cc => cc.CustomTableName == "tHdTicket");

            if (systemColumns != null)
            {
                foreach (var item in systemColumns)
                {
                    foreach (var column in item.ColumnValues)
                    {
                        try
                        {
                            ticket.GetType().GetProperty(column.ColumnName).SetValue(ticket, column.Value);
                        }
                        catch (Exception) { }
                    }
                }
            }
        }

        public void SetSystemColumns(string deviceCode, int? roomId)
        {
            _deviceCode = deviceCode;
            _roomId = roomId;
        }

        public void ClearSystemColumns()
        {
            _deviceCode = null;
            _roomId = null;
        }

        /// <summary>
        /// Zero clears the SLA, which makes liHdTicketSlaId 0 on the ticket.
        /// </summary>
        public int SlaId
        {
            set
            {
                if (value != 0)
                    this._sla = tSla.Get(value);
                else
                    this._sla = null;
            }
        }

        public string Subject
        {
            set
            {
                this._subject = value;
            }
        }

        public string Text { set => _text = value; }
        public string HtmlText { set { _htmltext = value; } }
        public Guid IntextGuid { set { _intextGuid = value; } }
        /// <summary>
        /// Changing to a different section clears the SLA. For example, with section 3 loaded and
        /// SlaId set, setting 5 drops the SLA, while setting 3 again keeps it. Values of 0 or less
        /// throw.
        /// </summary>
        public int HdSectionId
        {
            get
            {
                if (_section != null)
                {
                    return _section.iHdSectionId;
                }
                return 0;
            }
            set
            {
                if (value <= 0) { throw new ArgumentOutOfRangeException(); }
                if (_section != null && _section.iHdSectionId != value) { _sla = null; }
                _section = tHdSection.Get(value, false);
            }
        }

        public tPerson Requester
        {
            get { return _subjectPerson; }
            set
            {
                _subjectPerson = value;
            }
        }
        public int RequestedForPersonId
        {
            set
            {
                _requestedForPersonId = value;
            }
        }
        public bool IgnoreRequiredColumns { set { _ignoreRequiredColumns = value; } }
        public bool ServiceCatalog { get { return _serviceCatalog; } set { this._serviceCatalog = value; } }
    }
}
