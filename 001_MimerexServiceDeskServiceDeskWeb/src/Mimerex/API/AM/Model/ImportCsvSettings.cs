using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Mimerex.API.AM.Model
{
    /// <summary>
    /// Where the import writes its protocol, line by line; the colour marks errors and warnings
    /// where the output can show it.
    /// </summary>
    public interface IFormattedTextWriter
    {
        void ResetColor();
        void SetTextColor(ConsoleColor color);
        void WriteLine(string value);
    }

    /// <summary>
    /// An import of objects from a CSV file (see ImportCsv). The first line names the columns:
    /// nodeid, name, class and parentid stand for the object itself, any other column is a
    /// property kind (tblKind.txtName).
    /// </summary>
    public class ImportCsvSettings
    {
        public Stream InputFile { get; set; }
        public IFormattedTextWriter TextOutput { get; set; }
        /// <summary>False only checks the file and reports what an import would do.</summary>
        public bool ImportToDb { get; set; }
        /// <summary>Class name of the new objects when the file has no class column.</summary>
        public string ImportObjectKind { get; set; }
        /// <summary>Parent of the new objects when the file has no parentid column; null: the site.</summary>
        public int? ImportedObjectsParentId { get; set; }
        public int ImportedByPersonId { get; set; }
        /// <summary>Rows with errors are left out and the rest is imported.</summary>
        public bool SkipErrors { get; set; }
        /// <summary>Imports without checking the whole file first.</summary>
        public bool SkipCheck { get; set; }
        /// <summary>Objects in the recycle bin (removed) are found by the key fields too.</summary>
        public bool IncludeScrapped { get; set; }
        public string Separator { get; set; } = ";";
        /// <summary>Format of the dates in the file; empty: the current culture's.</summary>
        public string DateTimeFormat { get; set; }

        private List<string> keyFields = new List<string>();

        /// <summary>Columns by which an existing object is found; none: every row is a new object.</summary>
        public IEnumerable<string> KeyFields => keyFields;

        public void SetKeyFields(IEnumerable<string> fields)
        {
            keyFields = fields.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f.Trim()).ToList();
        }
    }

    public class ImportColumnsInfo
    {
        public IEnumerable<string> ImportFileColumns { get; set; }
        /// <summary>The file has no class column, so the class of new objects must be chosen.</summary>
        public bool RequireObjectClass { get; set; }
    }
}
