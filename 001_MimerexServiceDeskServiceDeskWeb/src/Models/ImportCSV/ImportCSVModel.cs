using Mimerex.API.AM;
using Mimerex.API.AM.Model;
using Mimerex.API.Utils;
using Mimerex.Context;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ImportCSV
{
    /// <summary>
    /// Import CSV main
    /// </summary>
    public class ImportCSVModel
    {
        /// <summary>
        /// Class intended for writing to text.
        /// </summary>
        public class FormattedTextWriter : IFormattedTextWriter
        {
            /// <summary> The text writer to which the text is printed. </summary>
            public TextWriter textWriter = new StringWriter();

            /// <summary>
            /// Reset console color
            /// </summary>
            public void ResetColor() { }

            /// <summary>
            /// Setting the console color
            /// </summary>
            public void SetTextColor(ConsoleColor color) { }

            /// <summary>
            /// Print one line of text.
            /// </summary>
            /// <param name="value">Text</param>
            public void WriteLine(string value)
            {
                // Output goes only to the in-memory string; the colour methods are no-ops because
                // the web view has no console.
                textWriter.WriteLine(value);
            }
        }

        public SetUpImportModel importSettings;

        /// <summary>
        /// Class for creating progress information
        /// </summary>
        public ImportCsvProgress importProgress;

        /// <summary>
        /// If settings was confirmed OnlyCheck will run again, but users can skip checking for faster import
        /// </summary>
        public bool SkipCheck = false;

        public bool OnlyCheckImport = true;

        /// <summary>
        ///  Class for processing csv file.
        /// </summary>
        /// <param name="importSettings">Information for the import itself.</param>
        public ImportCSVModel(SetUpImportModel importSettings)
        {
            // The import file is loaded before the settings are stored, so a load failure leaves
            // no model behind.
            importSettings.LoadImportFile();
            this.importSettings = importSettings;
        }

        /// <summary>
        /// Method spustí zpracování csv a nechá to probíhat v pozadí
        /// </summary>
        public void ExecuteCheck()
        {
            SkipCheck = false;
            OnlyCheckImport = true;
            // Settings are saved to the profile only on a check run; an import run reuses what the
            // check stored.
            this.importSettings.SaveSettingsToProfile();
            Execute();
        }

        /// <summary>
        /// Method spustí zpracování csv, pokud chce uživatel i provést import ostatní kontroly jsou viz settings.
        /// </summary>
        public void ExecuteImport()
        {
            //OnlyCheck is already checked
            SkipCheck = true;
            // The import run skips checking because a check run is expected to have been done
            // first.
            OnlyCheckImport = false;
            Execute();
        }


        /// <summary>
        /// Execution of the entire import process.
        /// </summary>
        private void Execute()
        {
            //Create a new one and add it to the list of imports in the user identity.
            var result = new FormattedTextWriter();
            // A new progress object per run means polling always sees the latest run, not a
            // previous one.
            importProgress = new ImportCsvProgress
            {
                TextWriter = result.textWriter
            };
            // Removing before adding replaces any earlier run with the same import id instead of
            // throwing on a duplicate key.
            PersonPrincipal.Current.LocalIdentity.CSVImports.Remove(importSettings.ImportGuid);
            PersonPrincipal.Current.LocalIdentity.CSVImports.Add(importSettings.ImportGuid, this);


            //Set the settings, especially the parameters for the import.
            var settings = new ImportCsvSettings
            {
                InputFile = importSettings.CsvFile.GetStream(),
                TextOutput = result,
                ImportToDb = !OnlyCheckImport,
                ImportObjectKind = (importSettings.ClassId ?? 0) == 0 ? null : Database.tblDict.GetClassById(importSettings.ClassId.Value)?.txtClass,
                ImportedObjectsParentId = importSettings.ParentObjectId == 0 ? (int?)null : importSettings.ParentObjectId,
                ImportedByPersonId = PersonPrincipal.CurrentPersonId, // required for files-related operations
                SkipErrors = true,
                SkipCheck = SkipCheck,
                IncludeScrapped = importSettings.IncludeScrapped,
                Separator = importSettings.Separator,
                DateTimeFormat = importSettings.DateTimeFormat,
            };

            // Key fields are a comma-separated list; no trimming is done, so spaces around commas
            // stay in the names.
            if (importSettings.KeyFields != null)
            {
                settings.SetKeyFields(importSettings.KeyFields.Split(','));
            }

            // Thread separation
            TaskWithHttpContext.Run(() =>
            {
                // The background task needs its own database context; sharing the request's
                // context across threads is avoided.
                try
                {
                    MimerexContext.DbContextProvider.StartNewContextAfterFork();

                    importProgress.Result = ImportCsv.Run(settings);
                }
                catch (Exception ex)
                {
                    result.WriteLine(ex.Message);
                }
                finally
                {
                    // Finished is set after Result, so a poller that sees Finished true also sees the
                    // final Result.
                    importProgress.Finished = true;
                }
            });
        }

        public static Guid UploadFile(HttpPostedFileBase importFile)
        {
            // The returned id is the key under which the uploaded file is kept in the document
            // store.
            var guid = Guid.NewGuid();
            DocumentsStore.DocumentsStore.GetStore().Add(guid, WebTempStore.DocumentFromPostedFile(importFile), importFile.InputStream);
            return guid;
        }
    }
}
