/*
 * Serves a configurable dashboard page whose contents are set up by a derived controller.
 * DashboardController.Index runs three overridable hooks that set the heading, paging, redirect
 * and layout fields and the Section, Solver and Sla filter lists, then copies them onto a
 * DashboardModel, calls LoadPage and renders a view found under ~/Custom. Section, Solver and Sla
 * each have a constructor that reads one database row through Dapper on the current connection
 * scope, matching on id when one is given and otherwise on the non-empty text values, and throws
 * when no row matches.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Custom;
using Dapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom
{
    public class DashboardController : Controller
    {
        #region Parametry
        /// <summary>
        /// Declared but not read here; Index builds and renders its own local DashboardModel
        /// instead.
        /// </summary>
        protected DashboardModel Model { get; set; }
        /// <summary>
        /// The public fields hold the defaults that the Set* hooks in a derived controller can
        /// overwrite before Index copies them onto the model.
        /// </summary>
        public String Heading = "";
        public Boolean Redirect = true;
        public Int32 Timeout = 30;
        public Int32 LinesPerPage = 20;
        public String redirectURL = "";
        public DashboardItems.Rows rows;
        public DashboardItems.Columns columns;
        /// <summary>
        /// The three limitTo lists start empty and are passed to the model by reference, so items
        /// added in SetFilters reach the model.
        /// </summary>
        public List<Section> limitToSection = new List<Section>();
        public List<Solver> limitToSolver = new List<Solver>();
        public List<Sla> limitToSla = new List<Sla>();
        #endregion

        public DashboardController() : base(SiteIds.Tickets, AppIds.SD) { }

        protected override ViewResult View(String viewName, String masterName, Object model)
        {
            // Both an empty name and "Index", compared case-insensitively in the current culture,
            // are redirected to the per-dashboard file; any other name is used as given.
            if (String.IsNullOrEmpty(viewName) || viewName.Equals("Index", StringComparison.CurrentCultureIgnoreCase))
            {
                // For example, directory "Team1" and controller "Dashboard" give
                // "~/Custom/Team1/Dashboard.cshtml"; a missing directory value concatenates as
                // empty, giving "~/Custom//Dashboard.cshtml".
                viewName = "~/Custom/" + RouteData.Values["directory"]?.ToString() + "/" + (String)this.ControllerContext.RouteData.Values["controller"] + ".cshtml";
            }

            return base.View(viewName, masterName, model);
        }

        protected override ViewResult View(IView view, Object model)
        {
            return base.View(view, model);
        }

        public ActionResult Index(String DisplaywMode, Int32? LinesPerPage)
        {
            DashboardModel model = new DashboardModel();

            try
            {
                // Hook order matters: SetProperties runs first, so a LinesPerPage query value
                // overrides it, while SetFilters and SetCustomProperties run afterwards and can
                // still overwrite anything.
                this.SetProperties();

                if (LinesPerPage != null)
                {
                    this.LinesPerPage = (Int32)LinesPerPage;
                }

                this.SetFilters();
                this.SetCustomProperties();

                model.limitToSection = limitToSection;
                model.limitToSla = limitToSla;
                model.limitToSolver = limitToSolver;
                model.Heading = Heading;
                model.rows = this.rows;
                model.columns = this.columns;
                model.redirectURL = this.redirectURL;
                model.Redirect = this.Redirect;
                model.Timeout = this.Timeout;
                model.LinesPerPage = this.LinesPerPage;
                // LoadPage is called only after every field above is copied, and NoHeading is set
                // afterwards, so LoadPage cannot see it.
                model.LoadPage();
                model.NoHeading = DisplaywMode == "NoHeading";
            }
            catch (ValidationException ex)
            {
                // A ValidationException is reported against its named field, any other exception
                // as a model-wide error; in both cases the view is still rendered with whatever
                // the model had received.
                this.ModelState.AddModelError(ex.Field, ex.Message);
            }
            catch (Exception ex)
            {
                this.ModelState.AddModelError("", ex);
            }

            return View(model);
        }

        /// <summary>
        /// Empty by default; a dashboard controller overrides these to fill the fields used by
        /// Index.
        /// </summary>
        public virtual void SetProperties() { }

        public virtual void SetFilters() { }

        public virtual void SetCustomProperties() { }
    }


    public class DashboardItems
    {
        public enum Rows
        {
            Service, 
            Solver
        }

        public enum Columns
        {
            Deadlines,
            Sla
        }
    }

    /// <summary>
    /// Shared base giving Section, Solver and Sla the Id and Name that the lookups fill.
    /// </summary>
    public class IdClass
    {
        public Int32 Id { get; set; }
        public String Name { get; set; }
    }

    public class Section : IdClass
    {
        public String NameShort { get; set; }
        public bool IncludeSubsections { get; set; }
        public Section(int? sectionId, string sectionName, string sectionEmail, bool includeSubsections)
        {
            this.IncludeSubsections = includeSubsections;
            sectionId = sectionId ?? 0;
            sectionName = sectionName ?? "";
            sectionEmail = sectionEmail ?? "";

            String filter = sectionId != 0 ? "iHdSectionId = @sectionId" : "";
            if (filter == "")
            {
                filter = sectionName != "" ? "sHdSection = @sectionName" : "";
                filter += (filter != "" && sectionEmail != "") ? " AND " : "";
                filter += sectionEmail != "" ? "sHdSectionEmail = @sectionEmail" : "";
            }

            var parameters = new DynamicParameters(new { });
            parameters.Add("sectionId", sectionId);
            parameters.Add("sectionName", sectionName);
            parameters.Add("sectionEmail", sectionEmail);

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                String sql =
                    @"
                        SELECT iHdSectionId,
	                        sHdSection,
	                        sHdSectionShort
                        FROM tHdSection
                        WHERE --dHdSectionRemoved is null AND 
                        " + filter;

                // FirstOrDefault takes the first matching row, so duplicate names or e-mails
                // silently pick one.
                var section = scope.Connection.Query<Models.Database.tHdSection>(sql, parameters, scope.Transaction).FirstOrDefault();
                if (section != null)
                {
                    this.Id = section.iHdSectionId;
                    this.Name = section.sHdSection;
                    this.NameShort = section.sHdSectionShort;
                }
                else
                {
                    throw new Exception("Section '" + sectionName + "' with e-mail '" + sectionEmail + "' and id '" + sectionId + "' was not found.");
                }
            }
        }

        public Section() { }

        /// <summary>
        /// Sets Id and Name without any database lookup; NameShort stays null and
        /// IncludeSubsections false.
        /// </summary>
        public Section(Int32 sectionId, String sectionName)
        {
            this.Id = sectionId;
            this.Name = sectionName;
        }
    }

    public class Solver : IdClass
    {
        public Solver(Int32? personId, String personName, String personLogin, String personEmail)
        {
            personId = personId ?? 0;
            personName = personName ?? "";
            personLogin = personLogin ?? "";
            personEmail = personEmail ?? "";

            String filter = personId != 0 ? "iPersonId = @personId" : "";
            if (filter == "")
            {
                filter = personName != "" ? "sPerson = @personName" : "";
                filter += (filter != "" && personEmail != "") ? " AND " : "";
                // The parentheses keep the OR across both e-mail columns together when it is ANDed
                // with name or login.
                filter += personEmail != "" ? "(sPersonEmail = @personEmail or Email2 = @personEmail)" : "";
                filter += (filter != "" && personLogin != "") ? " AND " : "";
                filter += personLogin != "" ? "sPersonLogin = @personLogin" : "";
            }

            var parameters = new DynamicParameters(new { });
            parameters.Add("personId", personId);
            parameters.Add("personName", personName);
            parameters.Add("personEmail", personEmail);
            parameters.Add("personLogin", personLogin);

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                String sql =
                    @"
                    SELECT iPersonId,
	                    sPerson
                    FROM tPerson
                    WHERE --dPersonRemoved is null AND
                    " + filter;

                var person = scope.Connection.Query<Models.Database.tPerson>(sql, parameters, scope.Transaction).FirstOrDefault();
                if (person != null)
                {
                    this.Id = person.iPersonId;
                    this.Name = person.sPerson;
                }
                else
                {
                    throw new Exception("Person '" + personName + "' with e-mail '" + personEmail + "', login '" + personLogin + "' and id '" + personId + "' was not found.");
                }
            }
        }

        public Solver() { }

        /// <summary>
        /// Builds a Solver without a lookup; a null id becomes 0 and a null name becomes an empty
        /// string.
        /// </summary>
        public Solver(Int32? personId, String personName)
        {
            personId = personId ?? 0;
            this.Id = (Int32)personId;
            this.Name = personName ?? "";
        }
    }

    public class Sla : IdClass
    {
        /// <summary>
        /// Matches on the id when it is non-zero, otherwise on the SLA name alone.
        /// </summary>
        public Sla(Int32? slaId, String slaName)
        {
            slaId = slaId ?? 0;
            slaName = slaName ?? "";

            String filter = slaId != 0 ? "iSlaId = @slaId" : "";
            if (filter == "")
            {
                filter = slaName != "" ? "sSla = @slaName" : "";
            }

            var parameters = new DynamicParameters(new { });
            parameters.Add("slaId", slaId);
            parameters.Add("slaName", slaName);

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                String sql =
                    @"
                    SELECT iSlaId,
	                    sSla
                    FROM tSla
                    WHERE --dSlaRemoved is null AND
                    " + filter;

                // Only the first matching row is used; when no row matches, the constructor throws
                // with the id and name in the message.
                var sla = scope.Connection.Query<Models.Database.tSla>(sql, parameters, scope.Transaction).FirstOrDefault();
                if (sla != null)
                {
                    this.Id = sla.iSlaId;
                    this.Name = sla.sSla;
                }
                else
                {
                    throw new Exception("SLA '" + slaName + "' with id '" + slaId + "' was not found.");
                }
            }
        }

        public Sla() { }
    }
}
