/*
 * Maps dbo.DocumentFolderRight rows that give a person or a role read, modify and delete flags on
 * one document folder, keyed by a database-generated id.
 */
using Dapper.Contrib.Extensions;
using System;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	[Table("dbo.DocumentFolderRight")]
	public class DocumentFolderRight
	{
		#region properties

		/// <summary>
		/// The flags are nullable booleans, so any code reading them must decide whether null
		/// counts as false.
		/// </summary>
		public virtual Nullable<bool> CanDelete { get; set; }

		public virtual Nullable<bool> CanModify { get; set; }

		public virtual Nullable<bool> CanRead { get; set; }

		public virtual int DocumentFolderId { get; set; }

        [Dapper.Contrib.Extensions.Key]
        public virtual int id { get; set; }

        public virtual Nullable<int> PersonId { get; set; }

        public virtual Nullable<int> RoleId { get; set; }

        #endregion
    }
}
