using System;
using System.IO;
using System.Linq;
using System.Text;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.API.AM;
using Mimerex.API.AM.Model;
using Xunit;

namespace Mimerex.Tests.AM
{
    public class ImportCsvTests
    {
        private class Protocol : IFormattedTextWriter
        {
            public readonly StringBuilder Text = new StringBuilder();
            public void ResetColor() { }
            public void SetTextColor(ConsoleColor color) { }
            public void WriteLine(string value) { Text.AppendLine(value); }
        }

        public ImportCsvTests()
        {
            TestDb.UseContext();
        }

        private static Stream Csv(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void ColumnsComeFromTheHeaderWithQuotedSeparators()
        {
            var info = ImportCsv.GetImportColumnsInfo(new ImportCsvSettings { InputFile = Csv("name;\"Serial; number\";class\r\nPC1;123;Computer\r\n"), Separator = ";" });

            Assert.Equal(new[] { "name", "Serial; number", "class" }, info.ImportFileColumns.ToArray());
            Assert.False(info.RequireObjectClass);
        }

        [Fact]
        public void ImportCreatesTheObjectWithItsPropertyThenFindsItByKey()
        {
            using (var connection = new SqlConnection(TestDb.ConnectionString))
            {
                connection.Open();
                string kindName = "Serial" + Guid.NewGuid().ToString("N").Substring(0, 8);
                string className = "Class" + Guid.NewGuid().ToString("N").Substring(0, 8);
                connection.Execute("insert into tblKind (txtName, KindDataTypeId, bolUnique) values (@kindName, 1, 0)", new { kindName });
                connection.Execute("insert into tblClass (intClassId, txtClass) select coalesce(max(intClassId), 4999) + 1, @className from tblClass", new { className });
                string objectName = "PC-" + Guid.NewGuid().ToString("N").Substring(0, 8);

                foreach (string value in new[] { "S1", "S2" })
                {
                    var settings = new ImportCsvSettings { InputFile = Csv($"name;{kindName}\n{objectName};{value}\n"), TextOutput = new Protocol(), ImportToDb = true, ImportObjectKind = className, ImportedByPersonId = 1 };
                    settings.SetKeyFields(new[] { "name" });
                    Assert.True(ImportCsv.Run(settings), ((Protocol)settings.TextOutput).Text.ToString());
                }

                Assert.Equal(new[] { "S2" }, connection.Query<string>(@"select p.txtValue from tblProperty p join tblNode n on n.intNodeId = p.lintNodeId
join tblKind k on k.intKindId = p.lintKindId where n.txtName = @objectName and k.txtName = @kindName", new { objectName, kindName }));
            }
        }
    }
}
