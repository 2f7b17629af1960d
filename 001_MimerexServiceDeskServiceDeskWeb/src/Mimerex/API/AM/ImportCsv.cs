using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Dapper;
using Mimerex.API.AM.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.API.AM
{
    /// <summary>
    /// Imports objects and their property values from a CSV file (see ImportCsvSettings).
    /// </summary>
    public static class ImportCsv
    {
        private const int DateType = 2;

        private class Kind
        {
            public int intKindId { get; set; }
            public string txtName { get; set; }
            public int? KindDataTypeId { get; set; }
        }

        private class Row
        {
            public int Line;
            public Dictionary<string, string> Values;
            public int? ObjectId;
            public int? ClassId;
            public int? ParentId;
            public Dictionary<string, string> Properties;
        }

        public static ImportColumnsInfo GetImportColumnsInfo(ImportCsvSettings settings)
        {
            var header = ReadRecords(settings.InputFile, settings.Separator).FirstOrDefault() ?? new List<string>();
            return new ImportColumnsInfo
            {
                ImportFileColumns = header,
                RequireObjectClass = !header.Any(c => c.Equals("class", StringComparison.OrdinalIgnoreCase))
            };
        }

        /// <summary>
        /// Checks the file (unless SkipCheck) and imports it (when ImportToDb): a row whose key
        /// fields find an object updates it, any other row creates one. Returns false when a row
        /// had an error.
        /// </summary>
        public static bool Run(ImportCsvSettings settings)
        {
            var output = settings.TextOutput;
            var records = ReadRecords(settings.InputFile, settings.Separator).ToList();
            if (records.Count == 0)
            {
                Error(output, "The file is empty.");
                return false;
            }
            var columns = records[0];
            bool ok = true;
            var rows = new List<Row>();
            using (var scope = ConnectionScope.Get())
            {
                var kinds = scope.Connection.Query<Kind>("select intKindId, txtName, KindDataTypeId from tblKind", transaction: scope.Transaction)
                    .GroupBy(k => k.txtName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                foreach (var column in columns.Where(c => !IsObjectColumn(c) && !kinds.ContainsKey(c)))
                {
                    Error(output, $"Column {column} is no property.");
                    ok = false;
                }
                foreach (var key in settings.KeyFields.Where(k => !columns.Contains(k, StringComparer.OrdinalIgnoreCase)))
                {
                    Error(output, $"Key field {key} is not in the file.");
                    ok = false;
                }
                if (!ok)
                {
                    return false;
                }

                for (int i = 1; i < records.Count; i++)
                {
                    if (records[i].All(string.IsNullOrWhiteSpace))
                    {
                        continue;
                    }
                    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int c = 0; c < columns.Count; c++)
                    {
                        values[columns[c]] = c < records[i].Count ? records[i][c].Trim() : "";
                    }
                    var row = new Row { Line = i + 1, Values = values };
                    string error = PrepareRow(scope, settings, kinds, row);
                    if (error != null)
                    {
                        if (!settings.SkipCheck || !settings.ImportToDb)
                        {
                            Error(output, $"Row {row.Line}: {error}");
                        }
                        ok = false;
                        continue;
                    }
                    rows.Add(row);
                    if (!settings.ImportToDb)
                    {
                        output.WriteLine(row.ObjectId.HasValue ? $"Row {row.Line}: object {row.ObjectId} will be updated." : $"Row {row.Line}: a new object will be created.");
                    }
                }
            }

            if (!settings.ImportToDb || !ok && !settings.SkipErrors)
            {
                output.WriteLine(ok ? "Check finished without errors." : "Check found errors; nothing was imported.");
                return ok;
            }

            foreach (var row in rows)
            {
                try
                {
                    using (var scope = ConnectionScope.Get())
                    {
                        scope.BeginTransaction();
                        int id = row.ObjectId ?? Object.Insert(scope, row.ClassId.Value, row.Values.TryGetValue("name", out var name) ? name : "", row.ParentId);
                        if (row.ObjectId.HasValue && row.Values.TryGetValue("name", out var newName) && newName != "")
                        {
                            scope.Connection.Execute("update tblNode set txtName = @newName where intNodeId = @id", new { newName, id }, scope.Transaction);
                        }
                        if (row.Properties.Count > 0)
                        {
                            ObjectProperty.Update(settings.ImportedByPersonId, id, row.Properties, true);
                        }
                        scope.CommitTransaction();
                        output.WriteLine(row.ObjectId.HasValue ? $"Row {row.Line}: object {id} updated." : $"Row {row.Line}: object {id} created.");
                    }
                }
                catch (Exception ex)
                {
                    Error(output, $"Row {row.Line}: {ex.Message}");
                    ok = false;
                    if (!settings.SkipErrors)
                    {
                        break;
                    }
                }
            }
            output.WriteLine(ok ? "Import finished without errors." : "Import finished with errors.");
            return ok;
        }

        private static bool IsObjectColumn(string column)
        {
            return new[] { "nodeid", "name", "class", "parentid" }.Contains(column, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Finds the object of the row, its class and parent, and converts its property values;
        /// returns the error of the row, or null.
        /// </summary>
        private static string PrepareRow(ScopeInfo scope, ImportCsvSettings settings, Dictionary<string, Kind> kinds, Row row)
        {
            var conditions = new List<string>();
            var parameters = new DynamicParameters();
            int n = 0;
            foreach (var key in settings.KeyFields)
            {
                string value = row.Values[key];
                if (value == "")
                {
                    return $"Key field {key} is empty.";
                }
                parameters.Add("v" + n, value);
                if (key.Equals("nodeid", StringComparison.OrdinalIgnoreCase))
                {
                    if (!int.TryParse(value, out int nodeId)) return $"{value} is no object id.";
                    parameters.Add("v" + n, nodeId);
                    conditions.Add($"n.intNodeId = @v{n}");
                }
                else if (key.Equals("name", StringComparison.OrdinalIgnoreCase))
                {
                    conditions.Add($"n.txtName = @v{n}");
                }
                else if (kinds.TryGetValue(key, out var kind))
                {
                    parameters.Add("k" + n, kind.intKindId);
                    conditions.Add($"exists (select 1 from tblProperty p where p.lintNodeId = n.intNodeId and p.lintKindId = @k{n} and p.txtValue = @v{n})");
                }
                n++;
            }
            if (conditions.Count > 0)
            {
                var found = scope.Connection.Query<int>("select n.intNodeId from tblNode n where n.IsTemplate = 0 and " + string.Join(" and ", conditions)
                    + (settings.IncludeScrapped ? "" : " and n.IsRemoved = 0"), parameters, scope.Transaction).ToList();
                if (found.Count > 1)
                {
                    return "The key fields find more than one object.";
                }
                row.ObjectId = found.FirstOrDefault() == 0 ? (int?)null : found.First();
                if (!row.ObjectId.HasValue && settings.KeyFields.Any(k => k.Equals("nodeid", StringComparison.OrdinalIgnoreCase)))
                {
                    return $"Object {row.Values["nodeid"]} does not exist.";
                }
            }

            if (!row.ObjectId.HasValue)
            {
                string className = row.Values.TryGetValue("class", out var c) && c != "" ? c : settings.ImportObjectKind;
                if (string.IsNullOrEmpty(className))
                {
                    return "The class of the new object is not given.";
                }
                row.ClassId = scope.Connection.QueryFirstOrDefault<int?>("select intClassId from vClass where txtClass = @className", new { className }, scope.Transaction);
                if (!row.ClassId.HasValue)
                {
                    return $"Class {className} does not exist.";
                }
                if (row.Values.TryGetValue("parentid", out var parent) && parent != "")
                {
                    if (!int.TryParse(parent, out int parentId)) return $"{parent} is no object id.";
                    row.ParentId = parentId;
                }
                else
                {
                    row.ParentId = settings.ImportedObjectsParentId ?? Object.GetSpecialObject(ObjectClass.Code.Site)?.intNodeId;
                }
            }

            row.Properties = new Dictionary<string, string>();
            foreach (var pair in row.Values.Where(v => !IsObjectColumn(v.Key)))
            {
                string value = pair.Value;
                if (value != "" && kinds[pair.Key].KindDataTypeId == DateType)
                {
                    bool parsed = string.IsNullOrEmpty(settings.DateTimeFormat)
                        ? DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime date)
                        : DateTime.TryParseExact(value, settings.DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
                    if (!parsed)
                    {
                        return $"{value} is no date ({pair.Key}).";
                    }
                    value = date.ToString(CultureInfo.CurrentCulture);
                }
                row.Properties[pair.Key] = value;
            }
            return null;
        }

        private static void Error(IFormattedTextWriter output, string message)
        {
            output.SetTextColor(ConsoleColor.Red);
            output.WriteLine(message);
            output.ResetColor();
        }

        /// <summary>
        /// The records of the file: fields split by the separator; a field in double quotes may
        /// hold the separator, line breaks and doubled quotes.
        /// </summary>
        private static IEnumerable<List<string>> ReadRecords(Stream input, string separator)
        {
            if (string.IsNullOrEmpty(separator))
            {
                separator = ";";
            }
            string text;
            using (var reader = new StreamReader(input, Encoding.UTF8, true, 4096, true))
            {
                text = reader.ReadToEnd();
            }
            var record = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (quoted)
                {
                    if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else if (ch == '"') quoted = false;
                    else field.Append(ch);
                }
                else if (ch == '"' && field.Length == 0) quoted = true;
                else if (string.CompareOrdinal(text, i, separator, 0, separator.Length) == 0)
                {
                    record.Add(field.ToString()); field.Clear(); i += separator.Length - 1;
                }
                else if (ch == '\r' || ch == '\n')
                {
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    record.Add(field.ToString()); field.Clear();
                    yield return record;
                    record = new List<string>();
                }
                else field.Append(ch);
            }
            if (field.Length > 0 || record.Count > 0)
            {
                record.Add(field.ToString());
                yield return record;
            }
        }
    }
}
