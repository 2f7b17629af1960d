/*
 * Builds a hardware request form from a catalog tree and turns a submitted form into a helpdesk
 * ticket. LoadPage and Process both call LoadData, which reads the section's form settings, finds
 * the catalog root, keeps only the categories and items whose user-group property shares a role
 * with the requesting person, and returns folders with item properties and images. Process pairs
 * the posted "ItemsCountName" fields with items by a running index, so it only works if LoadData
 * returns the same folders and items in the same order as when the page was shown. All queries in
 * LoadData share one connection scope and its transaction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.StandardHwRequestForm
{
    public class StandardHwRequestFormController : CustomPageController
    {
        /// <summary>
        /// Rewrites the ticket body into a list of ordered items, the justification and the total
        /// price, then creates the ticket. The equipment names for the subject come from the posted
        /// checkbox lists, while counts and prices come from the rebuilt catalog.
        /// </summary>
        protected override void Process(string TicketBody)
        {
            // Both markers become newlines before the total price label is searched for, so the
            // label must already be in its final form here.
            TicketBody = TicketBody.Replace("--break--: ", "\n");
            TicketBody = TicketBody.Replace("--newline--", "\n");

            string orderedEquipmentName = "";
            string orderedEquipmentId = "";
            // Scans checkbox lists named NodeCheckBoxList0 to NodeCheckBoxList99. A missing entry
            // throws and the exception is swallowed, so only lists that exist add ids. Each id is
            // appended as "id, ": lists [5, 7] and [9] give "5, 7, 9, ".
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    dynamic selectedNodesIds = Model["NodeCheckBoxList" + i];
                    for (int j = 0; j < selectedNodesIds.Count; ++j)
                    {
                        orderedEquipmentId += selectedNodesIds[j].ToString() + ", ";
                    }
                }
                catch
                {
                    //nothing - items doesn't exist
                }
            }

            if (orderedEquipmentId.Length == 0)
                throw new ValidationException(Resources.Localization.SelectAtLeastOnePieceOfEquipment);
            // Cuts the trailing ", ", so "5, 7, 9, " becomes "5, 7, 9". The empty case was
            // rejected just above.
            orderedEquipmentId = orderedEquipmentId.Substring(0, orderedEquipmentId.Length - 2);

            using (var scope = ConnectionScope.Get())
            {
                // The ids are split and trimmed again, and Dapper expands the list parameter into
                // the IN clause. The names found are joined with ", " for the ticket subject.
                var selectedOrderedEquipment = scope.Connection.Query(@"SELECT txtName FROM tblNode
                            WHERE intNodeId IN @orderedEquipmentIds", new { orderedEquipmentIds = orderedEquipmentId.Split(',').Select(s => s.Trim()).ToList() }, transaction: scope.Transaction, buffered: true);
                orderedEquipmentName = string.Join(", ", selectedOrderedEquipment.Select(s => s.txtName.ToString()).ToList());
            }

            // The catalog must be rebuilt for the person the page was built for, because item
            // visibility depends on that person's roles and changes the item indexes.
            int PersonId = PersonPrincipal.CurrentPersonId;
            if (Model["requestedForPersonId"] != null)
            {
                PersonId = int.Parse(Request["requestedForPersonId"]);
            }

            (var folders, var currency, var pricePropertyName) = LoadData(PersonId);

            //find beginning and ending of total price
            string totalPriceTag = Resources.Localization.TotalPrice.ToLower() + ":";
            // The body must contain the lower-cased localized total label plus ":" and, after it,
            // the currency text. Otherwise IndexOf returns -1 and the next IndexOf or Substring
            // throws. Example: "...total price: 120 EUR" yields "total price: 120 ".
            int iTotalPriceTagStart = 0;
            iTotalPriceTagStart = TicketBody.IndexOf(totalPriceTag);
            int iTotalPriceTagEnd = TicketBody.IndexOf(currency, iTotalPriceTagStart);
            string totalPriceText = TicketBody.Substring(iTotalPriceTagStart, iTotalPriceTagEnd - iTotalPriceTagStart);


            // The incoming body is replaced completely. From here on, only totalPriceText keeps
            // anything from the posted text.
            TicketBody = "\n" + Resources.Localization.OrderedEquipment + ":\n\n";

            // The count field index runs on across all folders. A first folder with 3 items uses
            // ItemsCountName0 to 2, and the next folder starts at 3.
            int itemCountID = 0;
            for (int i = 0; i < folders.Count; i++)
            {
                var selectedIndexes = folders[i];
                for (int j = 0; j < folders[i].subNodesSelectList.Count; ++j)
                {
                    int itemCount = 0;
                    var subNodesPropertiesList = selectedIndexes.subNodesProperties.ToList();

                    // Counts that are missing, non-numeric or not above zero are skipped, but
                    // itemCountID still advances below so later fields stay aligned.
                    if (Int32.TryParse(Model["ItemsCountName" + itemCountID], out itemCount) && itemCount > 0)
                    {
                        // subNodesProperties and subNodesSelectList grow together in LoadData, so
                        // index j refers to the same item in both.
                        Dictionary<object, object> dict = subNodesPropertiesList[j];

                        // A missing key leaves the value null, which concatenates as empty text.
                        dict.TryGetValue("ItemName", out object value);
                        TicketBody += value;
                        dict.TryGetValue(pricePropertyName, out object value2);
                        TicketBody += string.Format("\n{0}: {1}", Resources.Localization.Price, value2);
                        TicketBody += string.Format("\n{0}: {1}", Resources.Localization.Count2, itemCount);
                        TicketBody += "\n" + "\n";
                    }
                    itemCountID += 1;
                }
            }

            // An empty justification is written as "-".
            string Justification = Model["Duvod"].ToString() != "" ? Model["Duvod"].ToString() : "-";
            TicketBody = TicketBody + Resources.Localization.JustificationOfTheRequest + ": " + Justification;

            // Swaps the lower-cased label back to the localized spelling and appends the currency
            // that the earlier Substring left out. "total price: 120 " becomes the localized label
            // followed by ": 120 EUR".
            TicketBody = TicketBody + "\n" + "\n" + totalPriceText.Replace(Resources.Localization.TotalPrice.ToLower(), Resources.Localization.TotalPrice) + currency;

            var adminSection = (HdSection)Model["HdSection1"];
            // The ticket goes to the section named by HdSection1. Its subject is the localized
            // request text followed by the names of the checked equipment.
            CreateTicket(adminSection.SectionName, Resources.Localization.RequestForEquipment + ": " + orderedEquipmentName, TicketBody);
        }

        protected override void ConfigControls()
        {
        }

        /// <summary>
        /// Returns HTTP 403 when the module is not activated.
        /// </summary>
        protected override void LoadPage()
        {
            if (!ActivationHelper.IsStandardHWSWRequestFormActivated)
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, "The page cannot be shown because the MIMEREX Standard HW/SW Request Forms module is not activated.");
            }

            // requestedForPersonId takes precedence over PersonId, which takes precedence over the
            // current person. Only requestedForPersonId is kept in ViewData, so the page can send
            // it back for Process to use.
            int PersonId = PersonPrincipal.CurrentPersonId;
            if (Request["PersonId"] != null)
            {
                PersonId = int.Parse(Request["PersonId"]);
            }

            if (Request["requestedForPersonId"] != null)
            {
                PersonId = int.Parse(Request["requestedForPersonId"]);
                ViewData["requestedForPersonId"] = PersonId;
            }
            else
            {
                ViewData["requestedForPersonId"] = null;
            }

            (var folders, var currency, var pricePropertyName) = LoadData(PersonId);

            ViewData["Folders"] = folders;
            ViewData["Currency"] = currency;
            ViewData["PricePropertyName"] = pricePropertyName;
        }

        /// <summary>
        /// Returns the visible folders, the currency text and the price property name.
        /// </summary>
        protected (List<NodeFolderBaseHW>, string, string) LoadData(int RequesterPersonId)
        {
            var folders = new List<NodeFolderBaseHW>();

            HwFormConfig formConfig = new HwFormConfig();
            string pricePropertyName = null;

            using (var scope = ConnectionScope.Get())
            {
                List<object> userGroups = new List<object>();

                // get configuration for current HW section
                int sectionId = ((HdSection)Model["HdSection1"]).SectionId;
                // Any exception from the settings query is swallowed, leaving the
                // default-constructed config in place.
                try
                {
                    formConfig = scope.Connection.QueryFirstOrDefault<HwFormConfig>(
                        @"select
                                                    RequestForHwCatalogPath,
                                                    RequestForHwCategories,
                                                    RequestForHwCurrency
                                                from tHdSectionCust
                                                where liHdSectionId = @sectionId", new { sectionId },
                                                transaction: scope.Transaction);
                }
                catch
                {
                }

                // An empty catalog path or currency falls back to the built-in catalog folder name
                // and "EUR".
                if (String.IsNullOrEmpty(formConfig.RequestForHwCatalogPath))
                {
                    formConfig.RequestForHwCatalogPath = "Request for HW - catalog";
                }

                if (String.IsNullOrEmpty(formConfig.RequestForHwCurrency))
                {
                    formConfig.RequestForHwCurrency = "EUR";
                }

                // These codes select the property kinds in vPropertyKindInherited that are used
                // below for sort order, allowed user groups and hidden properties.
                int kindCodeOrder = 157;
                int kindCodeUsersGroups = 158;
                int kindCodeHiddenProperties = 159;

                // The catalog root matches either a top-level node with no path whose name equals
                // the setting, or a node whose path, "/" and name together equal it. For example,
                // "IT/HW" matches the node HW under path IT.
                var kindInfoResult = scope.Connection.Query(@"SELECT intNodeId, pki.txtValue as hiddenProperties FROM tblNode n
                            LEFT JOIN vPropertyKindInherited pki ON pki.lintNodeId = n.intNodeId AND pki.intKindCode = @kindCodeHiddenProperties
                            WHERE ((isnull(txtPath,'') = '' AND txtName = @folderName)) OR ( txtPath+'/'+txtName = @folderName)",
                    new
                    {
                        folderName = formConfig.RequestForHwCatalogPath,
                        kindCodeHiddenProperties
                    },
                    transaction: scope.Transaction,
                    buffered: true);

                string hiddenProperties = string.Empty;
                if (kindInfoResult.Any())
                {
                    // Only the first matching root's hidden-property list is used, and a null
                    // value becomes "".
                    hiddenProperties = (string)kindInfoResult.First().hiddenProperties;
                    hiddenProperties = string.IsNullOrEmpty(hiddenProperties) ? "" : hiddenProperties;
                }

                // Splitting "" gives one empty entry, so the list passed to NOT IN below is never
                // empty.
                List<string> hiddenPropertiesList = hiddenProperties.Split(',').Select(s => s.Trim()).ToList();

                // get user groups
                kindInfoResult = scope.Connection.Query(@"SELECT DISTINCT sRole FROM tRolePerson RP
                            LEFT JOIN tRole R ON RP.liRolePersonRoleId = R.iRoleId
                            WHERE liRolePersonPersonId = @PersonId", new { PersonId = RequesterPersonId },
                transaction: scope.Transaction,
                buffered: true);
                // The distinct role names held by the requester are what the user-group properties
                // are compared against.
                userGroups = kindInfoResult.Select(s => s.sRole.ToString()).ToList(); // userGroups obsahuje dostupna role daneho uzivatele

                var categoryIds = new List<string>();
                int displayAll = 0;
                // With no category setting, the SQL flag lets every child of the root through.
                // Otherwise the comma-separated values are compared with category names (txtName),
                // not node ids.
                if (string.IsNullOrEmpty(formConfig.RequestForHwCategories))
                {
                    displayAll = 1;
                }
                else
                {
                    categoryIds = formConfig.RequestForHwCategories.Split(',').Select(s => s.Trim()).ToList();
                }

                // Categories are the direct children of the first matching root. They are ordered
                // by the order property, with nodes lacking it last, then by name.
                kindInfoResult = scope.Connection.Query(@"SELECT intNodeId FROM tblNode n
                            LEFT JOIN vPropertyKindInherited pki ON pki.lintNodeId = n.intNodeId AND pki.intKindCode = @kindCodeOrder
                            WHERE lintParentId = (SELECT TOP 1 intNodeId FROM tblNode WHERE (isnull(txtPath,'') = '' AND txtName = @folderName) OR ( txtPath+'/'+txtName = @folderName)) AND
                            (@showAllCategories = 1 OR n.txtName in @showCategories)  
                            ORDER BY CASE WHEN pki.txtValue IS NULL THEN 1 ELSE 0 END, pki.txtValue ASC, n.txtName ASC",
                    new
                    {
                        folderName = formConfig.RequestForHwCatalogPath,
                        kindCodeOrder,
                        showAllCategories = displayAll,
                        showCategories = categoryIds
                    },
                    transaction: scope.Transaction,
                    buffered: true);
                var categoryIdsList = kindInfoResult.Select(s => s.intNodeId);

                var userGroupsResult = scope.Connection.Query(@"select n.intNodeId as CategoryId, n.txtName as CategoryName, pki.txtValue as UserGroup
                            from tblNode n
                            left join vPropertyKindInherited pki on pki.lintNodeId = n.intNodeId and pki.intKindCode = @kindCodeUsersGroups
                            where n.intNodeId in @categoryIds",
                    new
                    {
                        kindCodeUsersGroups,
                        categoryIds = categoryIdsList
                    },
                    transaction: scope.Transaction,
                    buffered: true);

                // Each category is checked against the requester's roles. Categories that pass
                // contribute a folder only if at least one of their items is visible.
                foreach (var categoryId in categoryIdsList)
                {
                    // iterate through all categories, compare access rights and fill menu
                    string userGroup = userGroupsResult
                        .Where(s => s.CategoryId == categoryId)
                        .Select(s => s.UserGroup)
                        .ElementAt(0);

                    if (!string.IsNullOrEmpty(userGroup))
                    {

                        // The category is skipped when no role matches a trimmed group. Groups
                        // "Admins, IT" with roles ["IT"] keep it; roles ["HR"] skip it.
                        if ((userGroups.Intersect(userGroup.Split(',').Select(s => s.Trim()).ToList())).Count() == 0)
                            continue;
                    }

                    // Items are ordered the same way as categories. This order fixes the index
                    // positions that Process relies on.
                    kindInfoResult = scope.Connection.Query(@"select n.intNodeId as ItemId
                                from tblNode n
                                left join vPropertyKindInherited pki on pki.lintNodeId = n.intNodeId AND pki.intKindCode = @kindCodeOrder
                                where n.lintParentId = @categoryId
                                ORDER BY CASE WHEN pki.txtValue IS NULL THEN 1 ELSE 0 END, pki.txtValue ASC, n.txtName ASC",
                        new
                        {
                            categoryId,
                            kindCodeOrder
                        },
                        transaction: scope.Transaction,
                        buffered: true);

                    var itemIdsList = kindInfoResult.Select(s => s.ItemId);

                    // Loads every non-hidden property of all items in the category in one query.
                    // Rows with no property (txtKind null) are kept, so each item still has a row
                    // to take its name from. Kind names are localized for the current person's
                    // locale, not the requester's.
                    var itemPropertiesResult = scope.Connection.Query(@"select n.intNodeId as ItemId, n.txtName as ItemName, k.LocalizedName as ItemKindName, pki.txtValue as ItemKindValue, pki.intKindCode, k.intOrder as [Order]
                                 from tblNode n
                                 left join vPropertyKindInherited pki on pki.lintNodeId = n.intNodeId
                                 left join vKindLoc k on k.intKindId = pki.lintKindId and k.KindLocaleId = @localeId
                                 where n.lintParentId = @categoryId and (pki.txtKind not in @hiddenProperties or pki.txtKind is null)
								 ORDER BY CASE WHEN k.intOrder IS NULL THEN 1 ELSE 0 END, k.intOrder ASC, pki.txtKind ASC",
                        new
                        {
                            categoryId,
                            hiddenProperties = hiddenPropertiesList,
                            localeId = PersonPrincipal.CurrentPerson.LocaleId()
                        },
                        transaction: scope.Transaction,
                        buffered: true);

                    var subNodesProperties = new List<dynamic>();
                    var subNodesSelectList = new List<SelectListItem>();
                    var filteredCategoryItemIdsList = new List<object>();

                    // Counts only the items added so far, so it always points at the dictionary
                    // appended in this pass.
                    int itemId_counter = 0;
                    foreach (var itemId in itemIdsList)
                    {
                        // skip items whose user groups don't intersect with the requester's roles
                        var itemUserGroups = itemPropertiesResult
                        .Where(s => (s.ItemId == itemId) && (s.intKindCode == kindCodeUsersGroups))
                        .Select(s => s.ItemKindValue);

                        // Applies the same role check as for categories, using the first
                        // user-group value found for the item.
                        string itemUserGroup = null;
                        if (itemUserGroups.Count() > 0)
                        {
                            itemUserGroup = itemUserGroups.ElementAt(0);
                        }

                        if (!string.IsNullOrEmpty(itemUserGroup))
                        {
                            if ((userGroups.Intersect(itemUserGroup.Split(',').Select(s => s.Trim()).ToList())).Count() == 0)
                                continue;
                        }

                        filteredCategoryItemIdsList.Add(itemId);
                        string itemName = itemPropertiesResult.Where(s => s.ItemId == itemId).Select(s => s.ItemName).First().ToString();

                        // displayed properties exclude order, hidden properties and user groups
                        var properties = itemPropertiesResult
                        .Where(s => (s.ItemId == itemId) &&
                                s.intKindCode != kindCodeOrder &&
                                s.intKindCode != kindCodeHiddenProperties &&
                                s.intKindCode != kindCodeUsersGroups &&
                                s.ItemKindName != null)
                        .Select(s => new
                        {
                            Name = s.ItemKindName,
                            Value = s.ItemKindValue
                        });

                        subNodesProperties.Add(properties.ToDictionary(s => s.Name, s => s.Value));
                        // The item name is stored under "ItemName", which Process reads when
                        // writing the ticket.
                        subNodesProperties.ElementAt(itemId_counter).Add("ItemName", itemName);
                        subNodesSelectList.Add(new SelectListItem
                        {
                            Text = itemName,
                            Value = itemId.ToString(),
                            Selected = false
                        });
                        ++itemId_counter;
                    }

                    // Categories with no visible item are left out of folders entirely. Process
                    // walks the same list, so the index alignment holds.
                    if (filteredCategoryItemIdsList.Count() != 0)
                    {
                        // For each visible item, picks the document with the highest iDocumentId
                        // among its notices that has a non-null oDocument. Items with no such
                        // document are absent from imageNodes.
                        var imageNodes = scope.Connection.Query(
                        @"select tbl.intNodeId, d.oDocument
                                    from 
                                    (
	                                    select n.intNodeId, max(d.iDocumentId) as docId
	                                    from tblNode n
	                                    left join tblNotice tn on tn.lintNodeId = n.intNodeId
	                                    left join tDocument d on d.AMNoticeId = tn.intNoticeId
	                                    where n.intNodeId in @imageNodeIds
		                                    and oDocument is not null
	                                    group by n.intNodeId
                                    ) as tbl
                                    left join tDocument d on d.iDocumentId = tbl.docId",
                        new
                        {
                            imageNodeIds = filteredCategoryItemIdsList.ToList()
                        },
                        transaction: scope.Transaction,
                        buffered: true);

                        folders.Add(new NodeFolderBaseHW
                        {
                            nodeId = (int)categoryId,
                            nodeName = userGroupsResult.Where(s => s.CategoryId == categoryId).Select(s => s.CategoryName).First(),
                            subNodesSelectList = subNodesSelectList,
                            subNodesProperties = subNodesProperties,
                            imageNodes = imageNodes.ToDictionary(s => s.intNodeId, s => s.oDocument)
                        });
                    }
                }

                // The name of the kind with code 49 becomes pricePropertyName, which Process uses
                // as the key for each item's price.
                var priceProperty = scope.Connection.QueryFirstOrDefault<string>(
                    "select txtName from tblKind where intKindCode = 49",
                    new { },
                    transaction: scope.Transaction);

                pricePropertyName = priceProperty;
            }

            return (folders, formConfig.RequestForHwCurrency, pricePropertyName);
        }

        public StandardHwRequestFormController() : base() { }
    }
}
