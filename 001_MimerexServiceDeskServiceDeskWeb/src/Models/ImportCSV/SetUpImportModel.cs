/*
 * Holds the settings for one CSV import: the uploaded file, column separator, key fields, class,
 * date format and whether scrapped items are included. GetOrCreate reuses the settings already
 * attached to an import in the current user's CSVImports dictionary. If there are none, it builds
 * them from the user's last saved profile settings, or from defaults. Either way it then re-reads
 * the file's columns, so the available key fields and the class requirement match the current
 * file. SaveSettingsToProfile and LoadLastUsedSettingsFromProfile pass the object through
 * JavaScriptSerializer JSON, which skips ScriptIgnore properties, so the guid, file and parent id
 * must be set again after loading.
 */
using Mimerex.API.AM;
using Mimerex.API.AM.Model;
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ImportCSV
{
    public class SetUpImportModel
    {
        /// <summary>
        /// Profile key under which each person's last-used import settings are stored as JSON.
        /// </summary>
        private const string profileValueName = "Software\\ALC\\MIMEREX Asset Management\\WebApp\\LastImportCSVSettings";

        private Guid importGuid;
        [ScriptIgnore]
        public Guid ImportGuid
        {
            get { return importGuid; }
            set { importGuid = value; }
        }

        private StreamedDocument csvFile;
        [ScriptIgnore]
        public StreamedDocument CsvFile
        {
            get { return csvFile; }
            set { csvFile = value; }
        }

        [ScriptIgnore]
        public string CsvFileName { get { return Path.GetFileName(csvFile.sDocument); } }

        /// <summary>
        /// Starts at 0 rather than null, so a new model already carries a class id of 0.
        /// </summary>
        private int? classId = 0;
        public int? ClassId
        {
            get { return classId; }
            set { classId = value; }
        }

        private bool requireObjectClass;
        [ScriptIgnore]
        public bool RequireObjectClass
        {
            get { return requireObjectClass; }
            set { requireObjectClass = value; }
        }

        private string keyFields;
        public string KeyFields
        {
            get
            {
                // Falls back to "nodeid" only when no key fields are stored and the file has a
                // column with exactly that name; otherwise returns the stored value, which may be
                // null.
                return string.IsNullOrEmpty(keyFields) && AvailableKeyFields != null && AvailableKeyFields.Contains("nodeid")
                    ? "nodeid"
                    : keyFields;
            }
            set { keyFields = value; }
        }

        [ScriptIgnore]
        public string AvailableKeyFieldsJson
        {
            get
            {
                var serializer = new JavaScriptSerializer();
                // Requires AvailableKeyFields to be set; for example columns nodeid and serial
                // become [{"id":"nodeid"},{"id":"serial"}].
                return serializer.Serialize(AvailableKeyFields.Select(f => new { id = f }));
            }
        }

        private IEnumerable<string> availableKeyFields;
        [ScriptIgnore]
        public IEnumerable<string> AvailableKeyFields
        {
            get { return availableKeyFields; }
            set { availableKeyFields = value; }
        }

        private bool includeScrapped;
        public bool IncludeScrapped
        {
            get { return includeScrapped; }
            set { includeScrapped = value; }
        }

        private string dateTimeFormat;
        public string DateTimeFormat
        {
            get { return dateTimeFormat; }
            set { dateTimeFormat = value; }
        }

        /// <summary>
        /// Default separator comes from the database property, so a fresh model needs no further
        /// setup to parse a file.
        /// </summary>
        private string separator = DbProperty.ImportCSVColumnSeparator;
        public string Separator
        {
            get { return separator; }
            set { separator = value; }
        }

        private int parentObjectId;
        [ScriptIgnore]
        public int ParentObjectId
        {
            get { return parentObjectId; }
            set { parentObjectId = value; }
        }

        public static SetUpImportModel GetOrCreate(Guid guid, int parentObjectId, string separator)
        {
            SetUpImportModel model = null;

            // An import already in progress keeps its settings as they are; the separator argument
            // is ignored on this branch.
            if (PersonPrincipal.Current.LocalIdentity.CSVImports.ContainsKey(guid))
            {
                ImportCSVModel csvModel;
                PersonPrincipal.Current.LocalIdentity.CSVImports.TryGetValue(guid, out csvModel);
                model = csvModel.importSettings;
            }
            else
            {
                var files = DocumentsStore.DocumentsStore.GetStore().GetFiles(guid);
                // Saved settings carry no file, guid or parent id, because those properties are
                // ScriptIgnore; they are filled in below.
                var lastSettings = LoadLastUsedSettingsFromProfile();
                if (lastSettings != null)
                {
                    model = lastSettings;
                }
                else
                {
                    model = new SetUpImportModel();
                    model.Separator = DbProperty.ImportCSVColumnSeparator;
                }

                // A non-empty separator from the caller overrides both the saved and the default
                // value.
                if (!string.IsNullOrEmpty(separator))
                {
                    model.Separator = separator;
                }

                // First() throws if no file is stored under this guid, so the upload must happen
                // before this call.
                model.CsvFile = files.First().Value;
                model.ImportGuid = guid;
                model.ParentObjectId = parentObjectId;
            }


            // Get import columns info, because user could change columns between posting to set-up import page and posting to xml preview component
            var columnsInfo = ImportCsv.GetImportColumnsInfo(new ImportCsvSettings() { InputFile = model.CsvFile.GetStream(), Separator = model.Separator });
            // The columns are re-read on both branches, so a user who changed the file between
            // posts gets key fields that match the new columns.
            model.AvailableKeyFields = columnsInfo.ImportFileColumns;
            model.RequireObjectClass = columnsInfo.RequireObjectClass;

            // Runs after AvailableKeyFields is set, because RemoveUnavailableKeyFields checks
            // against that list.
            model.RemoveUnavailableKeyFields();

            return model;
        }

        /// <summary>
        /// Reattaches the stored file after deserialization, since CsvFile is not part of the JSON;
        /// requires ImportGuid to be set.
        /// </summary>
        public void LoadImportFile()
        {
            var files = DocumentsStore.DocumentsStore.GetStore().GetFiles(ImportGuid);
            CsvFile = files.First().Value;
        }

        public void SaveSettingsToProfile()
        {
            var serializer = new JavaScriptSerializer();
            // Writes ClassId, KeyFields, IncludeScrapped, DateTimeFormat and Separator; KeyFields
            // is read through its getter, so a "nodeid" fallback is saved as if the user had
            // chosen it.
            var serializedSettings = serializer.Serialize(this);
            ProfileValue.InsertOrUpdate(PersonPrincipal.CurrentPersonId, profileValueName, serializedSettings);
        }

        public static SetUpImportModel LoadLastUsedSettingsFromProfile()
        {
            // A missing profile value becomes null through the ?. operator and leads to the null
            // return below.
            var savedSettings = ProfileValue.Get(PersonPrincipal.CurrentPersonId, profileValueName)?.StringValue;
            if (string.IsNullOrEmpty(savedSettings))
            {
                return null;
            }

            var serializer = new JavaScriptSerializer();
            return serializer.Deserialize<SetUpImportModel>(savedSettings);
        }

        /// <summary>
        /// All key fields are dropped if any one of them is missing. For example, "nodeid,name"
        /// checked against columns nodeid and serial leaves keyFields null. Requires
        /// AvailableKeyFields whenever keyFields is non-empty.
        /// </summary>
        public void RemoveUnavailableKeyFields()
        {
            if(string.IsNullOrEmpty(keyFields))
            { 
                return;
            }

            foreach(var keyField in keyFields.Split(','))
            {
                if(!AvailableKeyFields.Contains(keyField))
                {
                    keyFields = null;
                    break;
                }
            }
        }
    }
}
