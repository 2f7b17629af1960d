/*
 * Lists the tickets that a person has exchanged communication with, newest reaction first. It
 * matches a person id against activity senders and receivers, a shared email address against
 * activity address fields, or both. The grid holds the person id and email. InitialSelect sends
 * them to the browser as additional parameters, and the dictionary constructor reads them back on
 * the next request. The nested select response turns them into a derived table of per-ticket
 * latest activity dates, joins it to tickets and binds the matching query parameters.
 * CommunicationQuery and FormatQuery pick their branch with the same tests, so the two must change
 * together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.WebGrid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets
{
    /// <summary>
    /// Ticket grid whose rows come from a person's communication, not from the base ticket filters.
    /// </summary>
    public class PersonCommunicationGrid : TicketsGrid
    {
        #region const
        public const string PROFILE_NAME = @"WebApp\PersonCommunicationGrid";
        #endregion

        #region properties
        /// <summary>
        /// Gets the person id.
        /// </summary>
        /// <value>
        /// The person id.
        /// </value>
        public int PersonId { get; private set; }
        
        /// <summary>
        /// Optional address searched in activity From, To and Cc fields; null or empty means match
        /// by PersonId alone.
        /// </summary>
        public string SharedEmail { get; private set; }

        #endregion
        
        /// <summary>
        /// Defaults to the signed-in person with no shared email, so the person-only branch of the
        /// query is used.
        /// </summary>
        public PersonCommunicationGrid() 
            : this(PersonPrincipal.CurrentPersonId, null)
        {
        }

        public PersonCommunicationGrid(int personId, string sharedEmail) : base(PROFILE_NAME)
        {
            PersonId = personId;
            SharedEmail = sharedEmail;
            Mode = TicketsGrid.ViewMode.mSearch;
            DeclareColumns();
            ViewOptions.AllowRelationsBrowsing = false;
            DisplayOptions = new TableDisplayOptions(TableViewSettings.GetDisplaySettings(FullName), true, true, false, false);
        }
        
        /// <summary>
        /// Collection key of additional data for new instance of grid, which was get from previous request.
        /// </summary>
        /// <param name="additionalData">New grid additional datas.</param>
        public PersonCommunicationGrid(Dictionary<string,string> additionalData) : base(additionalData, PROFILE_NAME)
        {
            // Reads the value that InitialSelect stored under "PersonId"; a missing or unparsable
            // value gives 0, which selects the email-only query.
            PersonId = additionalData.ContainsKey("PersonId") && int.TryParse(additionalData["PersonId"], out var reqId) ? reqId : 0;

            // Without this key SharedEmail stays null, so the person-only branch is used again
            // whenever PersonId is positive.
            if (additionalData.ContainsKey("SharedEmail"))
            {
                SharedEmail = additionalData["SharedEmail"];
            }
            
            Mode = TicketsGrid.ViewMode.mSearch;
            DeclareColumns();
        }

        /// <summary>
        /// Declares the columns.
        /// </summary>
        public override void DeclareColumns()
        {
            base.DeclareColumns();

            #region "Last requestor reaction"
            // Sortable and descending by default, matching DefaultSortExpression, so the most
            // recent exchange is listed first.
            AddDbColumn(Localization.LastPersonReaction, TicketsGrid.ColumnIds.LastReaction, SqlDbType.DateTime, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);

            // Binds the LastReaction value produced by the communication subquery to the column
            // declared above.
            AddDataColumn("LastReaction");
            #endregion
        }

        /// <summary>
        /// Gets the initial table data.
        /// </summary>
        /// <param name="ctx">The context.</param>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            SelectCallbackResponse resp = new PersonCommunicationSelectResponse(this, ctx);
            resp.Execute();

            // Stores exactly the keys the dictionary constructor reads, following the same
            // branches as FormatQuery, so a later callback rebuilds the same filter.
            if (PersonId > 0)
            {
                if (string.IsNullOrEmpty(SharedEmail))
                {
                    resp.AdditionalParameters[@"PersonId"] = PersonId.ToString();
                }
                else
                {
                    resp.AdditionalParameters[@"PersonId"] = PersonId.ToString();
                    resp.AdditionalParameters[@"SharedEmail"] = SharedEmail;
                }
            }
            else
            {
                // With no person id, only the email is kept. If it is also null, the email-only
                // query matches no rows.
                resp.AdditionalParameters[@"SharedEmail"] = SharedEmail;
            }
                
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new PersonCommunicationSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Uses the alias computed by MAX(A.dAct) in CommunicationQuery.
        /// </summary>
        public override string DefaultSortExpression() => "LastReaction DESC";

        #region callbacks

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            // A null model, or any callback other than "select", returns null.
            if (model == null)
            {
                return null;
            }

            if (model.callback == @"select")
            {
                resp = new PersonCommunicationSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }
        #endregion

        #region Default state
        public override void LoadDefaultState()
        {
            // A stored default profile takes priority. Only when it yields no state is the
            // localized template used.
            string state = GetStateString(LoadDefaultStateFromDefaultProfile());
            if (state == null)
            {
                state = GetStateString(Localization.PersonCommunication_DefaultProfile);
                string person = PersonPrincipal.CurrentPerson.sPerson;
                // Fills the template's %s placeholder with the signed-in person's sPerson, even
                // when PersonId names someone else.
                state = state.Replace(@"%s", person);
            }
            LoadState(state, null);
        }
        #endregion
        
        #region Grid response

        /// <summary>
        /// Select response that replaces the ticket source with the communication subquery and
        /// binds its parameters.
        /// </summary>
        public class PersonCommunicationSelectResponse : TicketsSelectResponse
        {
            public PersonCommunicationSelectResponse(PersonCommunicationGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            public PersonCommunicationSelectResponse(CallbackModel model, PersonCommunicationGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }
            
            protected override string GetAdditionalSelectColumns()
            {
                // The leading comma lets this follow the other selected columns and exposes the
                // subquery's LastReaction.
                return @", CommunicationTickets.LastReaction";
            }

            protected override string GetFromPart()
            {
                // The inner join keeps only tickets that have at least one matching activity, one
                // row per ticket because the subquery groups by ticket.
                return $@"({CommunicationQuery()}
                    ) AS CommunicationTickets
                    INNER JOIN tHdTicket AS HDT ON CommunicationTickets.liActHdTicketId = HDT.iHdTicketId"; 
                
            }

            protected override string GetAdditionalFilters()
            {
                // Returns no extra filter, because the subquery already restricts the rows to the
                // person's or the email's communication.
                return "";
            }

            public string CommunicationQuery()
            {
                string query;
                if (((PersonCommunicationGrid)_grid).PersonId > 0)
                {
                    if (string.IsNullOrEmpty(((PersonCommunicationGrid)_grid).SharedEmail))
                    {
                        // Person only: the activity was sent from or to PersonId.
                        query = @"SELECT A.liActHdTicketId, MAX(A.dAct) LastReaction
    	FROM tAct A
	    WHERE
            A.dActRemoved IS NULL AND
            ((A.dAct > DATEADD(MONTH,-@archiveMonths, GETUTCDATE()) OR A.dAct IS NULL) OR (@archiveBit = 0)) AND
            (A.liActFromPersonId = @PersonId OR 
            A.liActToPersonId = @PersonId)                                         
		GROUP BY A.liActHdTicketId";
                    }
                    else
                    {
 query = @"SELECT A.liActHdTicketId, MAX(A.dAct) LastReaction
    	FROM tAct A
	    WHERE
            A.dActRemoved IS NULL AND
            ((A.dAct > DATEADD(MONTH,-@archiveMonths, GETUTCDATE()) OR A.dAct IS NULL) OR (@archiveBit = 0)) AND
            (A.liActFromPersonId = @PersonId OR 
            A.liActToPersonId = @PersonId OR 
			(LOWER(A.sActFrom) LIKE '%' + LOWER(@Email) + '%' AND (
					A.sActFrom LIKE '%[^a-z0-9.!-_]' + @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					A.sActFrom LIKE @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					A.sActFrom LIKE '%[^a-z0-9.!-_]' + @Email ESCAPE '!' OR
					A.sActFrom = @Email
				)) OR
            LOWER(A.sActFromEmail) = LOWER(@Email) OR
            (LOWER(A.sActTo) LIKE '%' + LOWER(@Email) + '%' AND (
					A.sActTo LIKE '%[^a-z0-9.!-_]' + @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					A.sActTo LIKE @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					A.sActTo LIKE '%[^a-z0-9.!-_]' + @Email ESCAPE '!' OR
					A.sActTo = @Email
				)) OR 
			LOWER(A.sActToEmail) = LOWER(@Email) OR
            (LOWER(A.sActCc) LIKE '%' + LOWER(@Email) + '%' AND (
					A.sActCc LIKE '%[^a-z0-9.!-_]' + @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					A.sActCc LIKE @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					A.sActCc LIKE '%[^a-z0-9.!-_]' + @Email ESCAPE '!' OR
					A.sActCc = @Email
				))
            )
		GROUP BY A.liActHdTicketId";
                    }
                }
                else
                {
                    // Email only, using the same address matching as above but without the person
                    // id test.
                    query = @"SELECT
			A.liActHdTicketId,
			MAX(A.dAct) LastReaction
		FROM
			tAct A
		WHERE
			A.dActRemoved IS NULL AND
            ((A.dAct > DATEADD(MONTH,-@archiveMonths, GETUTCDATE()) OR A.dAct IS NULL) OR (@archiveBit = 0)) AND
			    (
			    (LOWER(A.sActFrom) LIKE '%' + LOWER(@Email) + '%' AND (
					    A.sActFrom LIKE '%[^a-z0-9.!-_]' + @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					    A.sActFrom LIKE @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					    A.sActFrom LIKE '%[^a-z0-9.!-_]' + @Email ESCAPE '!' OR
					    A.sActFrom = @Email
				    )) OR
                LOWER(A.sActFromEmail) = LOWER(@Email) OR
                (LOWER(A.sActTo) LIKE '%' + LOWER(@Email) + '%' AND (
					    A.sActTo LIKE '%[^a-z0-9.!-_]' + @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					    A.sActTo LIKE @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					    A.sActTo LIKE '%[^a-z0-9.!-_]' + @Email ESCAPE '!' OR
					    A.sActTo = @Email
				    )) OR 
			    LOWER(A.sActToEmail) = LOWER(@Email) OR
                (LOWER(A.sActCc) LIKE '%' + LOWER(@Email) + '%' AND (
					    A.sActCc LIKE '%[^a-z0-9.!-_]' + @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					    A.sActCc LIKE @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					    A.sActCc LIKE '%[^a-z0-9.!-_]' + @Email ESCAPE '!' OR
					    A.sActCc = @Email
				    ))
			        )
        GROUP BY A.liActHdTicketId";
                }

                return query;
            }
            
            protected override void FormatQuery()
            {
                base.FormatQuery();

                // Adds only the parameters that the chosen CommunicationQuery branch refers to,
                // using the same PersonId and SharedEmail tests.
                if (((PersonCommunicationGrid)_grid).PersonId > 0)
                {
                    if (string.IsNullOrEmpty(((PersonCommunicationGrid)_grid).SharedEmail))
                    {
                        _whereParameters.Add(@"PersonId", ((PersonCommunicationGrid)_grid).PersonId, DbType.Int32);
                    }
                    else
                    {
                        _whereParameters.Add(@"PersonId", ((PersonCommunicationGrid)_grid).PersonId, DbType.Int32);
                        _whereParameters.Add(@"Email", ((PersonCommunicationGrid)_grid).SharedEmail, DbType.String);
                    }
                }
                else
                {
                    _whereParameters.Add(@"Email", ((PersonCommunicationGrid)_grid).SharedEmail, DbType.String);
                }
            }
        }

        
        #endregion
    }
}
