/*
 * Runs a web form for requesting a software installation on a computer. LoadPage checks that the
 * request-forms module is activated, then fills two dropdowns from the database: products and
 * visible computers, each carrying its numeric id as the option value. Process reads those ids
 * back from the submitted model, looks up the matching product and computer names, and builds a
 * ticket title and description from them. It then hands these, with the employee's section, to
 * CreateTicket.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.StandardSwRequestForm
{
    public class StandardSwRequestFormController : CustomPageController
    {
        /// <summary>
        /// Both lookups share one connection scope and transaction, and the scope is closed before
        /// the ticket is created.
        /// </summary>
        protected override void Process(string TicketBody)
        {
            string appName, pcName;
            using (var scope = ConnectionScope.Get())
            {
                // int.Parse throws on a non-numeric value, and First throws when no product row
                // matches the id.
                dynamic appId = scope.Connection.Query("SELECT TOP 1 txtProductName FROM vProduct\r\n                                WHERE intProductId = @SWid", new { SWid = int.Parse(Model.SWDropList.Value) }, scope.Transaction).First();
                appName = appId.txtProductName;

                // Only computers with IsHidden = 0 resolve, so a hidden or unknown node id makes
                // First throw.
                dynamic pcId = scope.Connection.Query("SELECT txtFullComputerName FROM vComputer\r\n                                WHERE intNodeId = @PCid AND IsHidden = 0", new { PCid = int.Parse(Model.PCDropList.Value) }, scope.Transaction).First();
                pcName = pcId.txtFullComputerName;
            }

            // The cast throws if the "HdSection1" entry is not an HdSection.
            var employeePosition = ((HdSection) Model["HdSection1"]).SectionName;

            // For example, product "Editor" and computer "PC01" give "<label>: Editor  - PC01",
            // with two spaces before the dash.
            string sReq = Localization.ApplicationInstallationRequest + ": " + appName + "  - " + pcName;
            // Builds three "label: value" lines, and the last one carries the user's free-text
            // reason from Duvod.
            string sDesc = String.Format("{0}: {1}\n" +
                                          "{2}: {3}\n" +
                                          "{4}: {5}", new object[] { Localization.Application, appName, Localization.TargetComputer, pcName, Localization.Reason, Model.Duvod.Value });

            CreateTicket(employeePosition, sReq, sDesc);
        }

        protected override void ConfigControls()
        { }

        protected override void LoadPage()
        {
            // The module check runs before any database query, so an inactive module never reaches
            // the data.
            if (!ActivationHelper.IsStandardHWSWRequestFormActivated)
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, "The page cannot be shown because the MIMEREX Standard HW/SW Request Forms module is not activated.");
            }
            string folderPath = "";

            using (var scope = ConnectionScope.Get())
            {
                // The product text is the name and the value is the id as a string, which Process
                // later parses back with int.Parse.
                var listOfSWs = new List<SelectListItem>(scope.Connection.Query("SELECT txtProductName, intProductId FROM vProduct WHERE\r\n                            ProductStateId = 3 AND bolValid = 1 ORDER BY txtProductName ", param: null, transaction: scope.Transaction).Select(s => new SelectListItem() { Text = s.txtProductName, Value = s.intProductId.ToString(), Selected = false }));

                List<SelectListItem> listOfPCs;

                if (folderPath == "")
                {
                    // Lists the full computer name but sorts by txtComputerName.
                    listOfPCs = new List<SelectListItem>(scope.Connection.Query("SELECT txtFullComputerName, intNodeId FROM vComputer WHERE IsHidden = 0 ORDER BY txtComputerName", param: null, transaction: scope.Transaction).Select(s => new SelectListItem() { Text = s.txtFullComputerName, Value = s.intNodeId.ToString(), Selected = false }));
                }
                else
                {
                    folderPath += "%";
                    listOfPCs = new List<SelectListItem>(scope.Connection.Query("SELECT txtFullComputerName, intNodeId FROM vComputer WHERE IsHidden = 0 AND txtPath LIKE @FolderName ORDER BY txtComputerName", new { FolderName = folderPath }, scope.Transaction).Select(s => new SelectListItem() { Text = s.txtFullComputerName, Value = s.intNodeId.ToString(), Selected = false }));
                }

                // The view reads these two lists under these keys to render the dropdowns.
                ViewData["listOfSWs"] = listOfSWs;
                ViewData["listOfPCs"] = listOfPCs;
            }
        }
    }
}
