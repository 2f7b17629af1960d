/*
 * Maps dbo.EmailSignatureHdSection rows that pair an email signature with an optional section id;
 * the type declares no key property.
 */
using Dapper.Contrib.Extensions;
using System;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	[Table("dbo.EmailSignatureHdSection")]
	public class EmailSignatureHdSection
	{
		#region properties

		public virtual int EmailSignatureId { get; set; }

        public virtual Nullable<int> HdSectionId { get; set; }

        #endregion
    }
}
