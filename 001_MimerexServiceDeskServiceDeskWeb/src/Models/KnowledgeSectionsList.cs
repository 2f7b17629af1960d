namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	using System.Collections.Generic;
	using System.Web.Mvc;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

	/// <summary>
	/// Represents grid sections list.
	/// </summary>
	public class KnowledgeSectionsList : HdSectionList
    {
		public const string PROFILE_NAME = "WebApp\\KnowledgeSectionsList";

        /// <summary>
        /// The additionalData dictionary is not used; this constructor sets up the grid exactly
        /// like the parameterless one.
        /// </summary>
        public KnowledgeSectionsList(Dictionary<string, string> additionalData)
            : base(PROFILE_NAME)
        {
            ShowViews = false;
            Mode = WebGrid.SelectMode.Multi;
            QueryAll = true;
            // Columns are declared before NoNextLoad is set, after the select mode and query
            // options are fixed.
            DeclareColumns();

            // "Select" doesn't seem to respect the NoNextLoad option, because it's available
            // both with paging and without at the same time
            NoNextLoad = true;
        }

        /// <summary>Initializes a new instance of the <see cref="KnowledgeSectionsList"/> class.</summary>
        public KnowledgeSectionsList()
            : base(PROFILE_NAME)
		{
			ShowViews = false;
			Mode = WebGrid.SelectMode.Multi;
			QueryAll = true;
			DeclareColumns();

			// "Select" doesn't seem to respect the NoNextLoad option, because it's available
			// both with paging and without at the same time
			NoNextLoad = true;
		}

		/// <exclude />
		protected KnowledgeSectionsList(string name)
            : base(name)
        {
            // The named constructors keep the base defaults for ShowViews and QueryAll and declare
            // no columns, so a subclass must set these itself.
            Mode = WebGrid.SelectMode.Multi;

            // "Select" doesn't seem to respect the NoNextLoad option, because it's available
            // both with paging and without at the same time
            NoNextLoad = true;
        }

        /// <exclude />
        protected KnowledgeSectionsList(Dictionary<string, string> additionalData, string name)
            : base(name)
        {
            Mode = WebGrid.SelectMode.Multi;

            // "Select" doesn't seem to respect the NoNextLoad option, because it's available
            // both with paging and without at the same time
            NoNextLoad = true;
        }

        /// <inheritdoc />.
        public override void LoadDefaultState()
        {
            // For info, see HdSectionList.
            var defaultProfile = LoadDefaultStateFromDefaultProfile();

			// Fallback if hard-coded profile couldn't be loaded from DB.
			if (defaultProfile == null)
			{
				// The localized resource text stands in for the profile when the database has
				// none, so LoadState always gets a state string.
				defaultProfile = Localization.KnowledgeSectionsList;
			}

			LoadState(GetStateString(defaultProfile), null);
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            KnowledgeSectionsListSelectResponse resp = new KnowledgeSectionsListSelectResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        /// <summary>
        /// Returning true makes the first select come back empty, so rows are fetched only through
        /// a later select callback.
        /// </summary>
        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new KnowledgeSectionsListSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// A null model yields null, and any callback other than "select" also yields null, so
        /// callers must handle a null response.
        /// </summary>
        public override async System.Threading.Tasks.Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
            {
                return null;
            }

            if (model.callback == "select")
            {
                resp = new KnowledgeSectionsListSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// Represents the select callback response of the knowledge sections list.
        /// </summary>
        public class KnowledgeSectionsListSelectResponse : SelectCallbackResponse
        {
            /// <summary>
            /// Required roles for accessing sections.
            /// </summary>
            private const int RequiredRolesForSections = 71;

            /// <summary>Initializes a new instance of the <see cref="KnowledgeSectionsListSelectResponse"/> class.</summary>
            /// <param name="grid">Represents the WEB grid</param>
            /// <param name="ctx">Represents the context controller</param>
            public KnowledgeSectionsListSelectResponse(KnowledgeSectionsList grid, ControllerContext ctx)
            : base(grid, ctx)
            {
            }

            /// <summary>Initializes a new instance of the <see cref="KnowledgeSectionsListSelectResponse"/> class.</summary>
            /// <param name="model">Represents the callback model</param>
            /// <param name="grid">Represents the WEB grid</param>
            /// <param name="ctx">Represents the context controller</param>
            public KnowledgeSectionsListSelectResponse(CallbackModel model, KnowledgeSectionsList grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            /// <summary>
            /// Creating SQL to get KB sections
            /// </summary>
            protected override void FormatQuery()
            {
                // Only sections the current user reaches with the required roles are listed, in
                // the user's locale. The home page and its direct children are left out, and
                // removed sections show only when ShowRemoved is set.
                _query = string.Format(@"
	SELECT S.iHdSectionId,
        S.LocalizedSection sHdSection,
        S.LocalizedSectionShort sHdSectionShort,
        S.LocalizedSectionDesc mHdSectionDesc,
        S.nHdSectionOrder,
        S.liHdSectionParentHdSectionId,
        S.liHdSectionBuildingId,
        S.sHdSectionEmail,
        S.sHdSectionMessageTagPrefix,
        S.sHdSectionMessageTagSuffix,
        S.bHdSectionDefault,
        S.sHdSectionPhone,
        S.sHdSectionImapServer,
        S.sHdSectionUserShowFields,
        S.nHdSectionUserReopenDays,
        S.bHdSectionMessageRemove,
        S.sHdSectionMailboxLogin,
        S.sHdSectionMailboxPassword,
        S.bHdSectionHdTicketUserRead,
        S.UserManagerCanReadTickets,
        S.bHdSectionFolder,
        S.sHdSectionNewHdTicketUrl,
        S.sHdSectionHdTicketCustomWorkflowUrl,
        S.dHdSectionRemoved,
        S.bHdSectionMessageReadOnlyUnread,
        S.bHdSectionMessageMarkRead,
        S.sHdSectionMessageFolder,
        S.bHdSectionImapSsl,
        S.TicketTypeId,
        S.ImapPort,
        S.UseFeedback,
        S.CustomFeedbackUrl,
        S.TileColor,
        S.TileType,
        S.LibraryIconId,
        S.AllowSkipCustomForm,
        S.DefaultLanguageId,
        S.DefaultTimeZone,
        S.CreateNewFollowingRequest,
        S.CreateNewFollowingRequestToSection,
        S.ShowInServiceCatalog,
        S.TargetHdSectionId,
		dbo.fnHdSectionWithoutLast(iHdSectionId) as sHdSectionSort, 
	    Type.LocalizedType,
        S.IconName
		{0}
	FROM ftHdSectionAccess(@userId, @requiredRoles , 0) AvailableSections
	    join vHdSectionLoc S on AvailableSections.SectionId = S.iHdSectionId 
	    LEFT JOIN vTicketTypeLoc Type ON Type.id=S.TicketTypeId AND Type.TicketTypeLocaleId = @iLocaleId
		LEFT JOIN tHdSectionCust CHDSECTION ON CHDSECTION.liHdSectionId=S.iHdSectionId 
	WHERE (S.dHdSectionRemoved IS NULL OR @Removed = 1) 
	AND S.HomePage != 1 
    AND (S.liHdSectionParentHdSectionId != (SELECT top 1 HPsec.iHdSectionId from vHdSectionLoc HPsec WHERE HPsec.HomePage = 1) or S.liHdSectionParentHdSectionId is null)                    
    AND S.iHdSectionLocaleId = @iLocaleId",
                    SelectCustomColumns());

                // Removed is compared to 1 in the query, so it must stay a Boolean parameter that
                // maps to a bit.
                _whereParameters.Add("Removed", _grid.ShowRemoved, System.Data.DbType.Boolean);
                _whereParameters.Add("userId", PersonPrincipal.CurrentPersonId, System.Data.DbType.Int32);
                // The same locale filters both the section rows and the ticket type names, so a
                // section without a type in that locale still appears, with a null LocalizedType.
                _whereParameters.Add("iLocaleId", PersonPrincipal.CurrentPerson.LocaleId(), System.Data.DbType.Int32);
                // The role value comes from RequiredRolesForSections and is passed unchanged to
                // ftHdSectionAccess.
                _whereParameters.Add("requiredRoles", RequiredRolesForSections, System.Data.DbType.Int32);
            }
        }
    }
}
