using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.Class;
using Dapper;
using static Mimerex.API.Common.Localization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsAM
{
    /// <summary>
    /// Settings page model: Get reads the current values, Validate checks the form and Save writes
    /// them back.
    /// </summary>
    public class GeneralSettingsModel
    {
        /// <summary>
        /// These two strings are the only values Save and Get map to the database flag; any other
        /// value is saved as "not in database".
        /// </summary>
        public const string DocumentSavingTypeDatabase = "database";
        public const string DocumentSavingTypeSharedFolder = "sharedFolder";

        public bool UseTreeRights { get; set; }

        public bool CreateDocumentFiles { get; set; }

        public bool CreateNewDocumentEnabled { get; set; }

        public bool WarnToNotClasifiedInstalations { get; set; }

        public bool ImportUsers { get; set; }

        public string DocumentSavingType { get; set; }

        public string DocumentSharedFolderPath { get; set; }

        public int? DefaultComputerClassId { get; set; }

        public bool ShowDomainInComputerName { get; set; }


        /// <summary>
        /// Runs a query on every read, so each access of this property hits the database again.
        /// </summary>
        public IEnumerable<SelectListItem> AllComputerClasses
        {
            get
            {
                List<SelectListItem> items = new List<SelectListItem>();
                using (var scope = ConnectionScope.Get())
                {
                    // Lists only computer classes that have at least one node under a
                    // special-object template node; DISTINCT keeps one entry per class and name
                    // pair.
                    string sql = @"SELECT DISTINCT txtText as txtValue, N.lintClassId
                        FROM tblNode AS N
                        JOIN tblDict D ON N.lintClassId=D.lintClassId
                        WHERE N.lintClassId IN(SELECT intClassId FROM tblClass AS C WHERE bComputer = 1)
	                        AND intNodeId IN(SELECT lintNodeId FROM tblNodeParent JOIN tblNode ON lintParentNodeId = intNodeId WHERE lintClassId = @templateClassId)";

                    var classes = scope.Connection.Query(sql, new { templateClassId = ClassCode.clcSpecObjTemplate });

                    foreach (var c in classes)
                    {
                        // Marks the item matching DefaultComputerClassId so the dropdown shows the
                        // saved choice; a null id selects nothing.
                        items.Add(new SelectListItem()
                        {
                            Selected = c.lintClassId == DefaultComputerClassId,
                            Value = c.lintClassId.ToString(),
                            Text = c.txtValue
                        });
                    }
                }

                return items;
            }
        }

        public static GeneralSettingsModel Get()
        {
            GeneralSettingsModel model = new GeneralSettingsModel();
            using (var scope = ConnectionScope.Get())
            {
                // Returns false when tblSystemSetting has no row.
                model.UseTreeRights = scope.Connection.QueryFirstOrDefault<bool>("select bolNode_Rights from tblSystemSetting");
                model.CreateDocumentFiles = DbProperty.Create_Doc;
                model.CreateNewDocumentEnabled = DbProperty.Transfer_Generate_New_Doc;
                model.WarnToNotClasifiedInstalations = DbProperty.NonClasProdStateWarn;
                // Any false flag maps to the shared-folder option, so there is never an unset
                // saving type after Get.
                model.DocumentSavingType = DbProperty.Documents_SaveToDb ? DocumentSavingTypeDatabase : DocumentSavingTypeSharedFolder;
                model.DocumentSharedFolderPath = DbProperty.Documents_Path;
                model.DefaultComputerClassId = DbProperty.AMDefaultComputerClass;
                model.ShowDomainInComputerName = DbProperty.Show_Domain;
                model.ImportUsers = DbProperty.AM_Scim_ImportUsers;
            }
            return model;
        }

        public void Validate(ModelStateDictionary modelState)
        {
            // A path is required only for shared-folder storage; with database storage an empty
            // path is accepted.
            if (DocumentSavingType == DocumentSavingTypeSharedFolder && string.IsNullOrEmpty(DocumentSharedFolderPath))
            {
                modelState.AddModelError("DocumentSharedFolderPath", Resources.Localization.FillInThisField);
            }
        }

        public void Save()
        {
            using (var scope = ConnectionScope.Get())
            {
                // The tree-rights update and the DbProperty writes share one transaction so a
                // failure leaves neither half applied.
                scope.BeginTransaction();
                try
                {
                    scope.Connection.Execute(
                        @"update tblSystemSetting set bolNode_Rights = @UseTreeRights",
                        new
                        {
                            UseTreeRights
                        },
                        scope.Transaction);

                    DbProperty.Create_Doc = CreateDocumentFiles;
                    DbProperty.Transfer_Generate_New_Doc = CreateNewDocumentEnabled;
                    DbProperty.NonClasProdStateWarn = WarnToNotClasifiedInstalations;
                    // Any DocumentSavingType other than "database", including null, stores false
                    // and so reads back as shared folder.
                    DbProperty.Documents_SaveToDb = DocumentSavingType == DocumentSavingTypeDatabase;
                    DbProperty.Documents_Path = DocumentSharedFolderPath;
                    // A null class is stored as 0, which no longer reads back as null if
                    // DbProperty returns it unchanged.
                    DbProperty.AMDefaultComputerClass = DefaultComputerClassId ?? 0;
                    DbProperty.Show_Domain = ShowDomainInComputerName;
                    DbProperty.AM_Scim_ImportUsers = ImportUsers;

                    scope.CommitTransaction();
                }
                catch (Exception)
                {
                    // Rollback before rethrowing so the caller still sees the original exception.
                    scope.RollbackTransaction();
                    throw;
                }
            }
        }
    }
}
