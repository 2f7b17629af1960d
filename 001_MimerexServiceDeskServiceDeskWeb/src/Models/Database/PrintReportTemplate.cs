/*
 * Maps a print report template row and holds its data access: lookup by id, a check for duplicate
 * names, and a delete that also removes the template's tDocument rows. CountRequiredFiles sorts
 * file names into counters by extension.
 */
using System;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	[Table("dbo.PrintReportTemplate")]
	public class PrintReportTemplate
	{
		public PrintReportTemplate()
		{
		}

		/// <summary>
		/// Copies all five mapped properties one by one.
		/// </summary>
		public PrintReportTemplate(PrintReportTemplate anotherInstance)
		{
			this.id = anotherInstance.id;
			this.Name = anotherInstance.Name;
			this.Description = anotherInstance.Description;
			this.LastModified = anotherInstance.LastModified;
			this.LastModifiedByPersonId = anotherInstance.LastModifiedByPersonId;
		}

		public static PrintReportTemplate GetById(int id)
		{
			using (var ts = ConnectionScope.Get())
			{
				return ts.Connection.Get<PrintReportTemplate>(id, ts.Transaction);
			}
		}
							
		public static void Delete(int id)
		{
			using (var ts = ConnectionScope.Get())
			{
				// Both deletes share one transaction, and the dependent tDocument rows are removed
				// before the template row.
				ts.BeginTransaction();

				ts.Connection.Query("DELETE FROM tDocument WHERE PrintReportTemplateId = @id", new { id }, ts.Transaction);
				ts.Connection.Query("DELETE FROM PrintReportTemplate WHERE id = @id", new { id }, ts.Transaction);

				ts.CommitTransaction();
			}
		}

		public bool IsAnotherTemplateUsingMyName()
		{
			bool result;
			using (var ts = ConnectionScope.Get())
			{
				// Leaves out this row's own id, so a saved template that keeps its name does not
				// count itself as a duplicate.
				string sql = "select count(*) cnt from PrintReportTemplate where Name = @name and id <> @id";

				var cnt = ts.Connection.ExecuteScalar<int>(sql, new { Name, id }, ts.Transaction);
				result = cnt > 0;
			}
			return result;
		}

		public static void CountRequiredFiles(string fileName, ref int repCount, ref int htmCount, ref int xslCount)
		{
			// Matching ignores case because the name is lowercased first. For example, Report.HTML
			// adds one to htmCount, while a name with any other extension changes no counter.
			var fileNameLc = fileName.ToLower();

			if (fileNameLc.EndsWith(".rep"))
				repCount++;
			else if (fileNameLc.EndsWith(".htm") || fileNameLc.EndsWith(".html"))
				htmCount++;
			else if (fileNameLc.EndsWith(".xsl"))
				xslCount++;
		}
		
		public virtual string Description { get; set; }
		
		[Key]
		public virtual int id { get; set; }
		
		public virtual DateTime LastModified { get; set; }
		
		public virtual int LastModifiedByPersonId { get; set; }
		
		public virtual string Name { get; set; }
	}
}
