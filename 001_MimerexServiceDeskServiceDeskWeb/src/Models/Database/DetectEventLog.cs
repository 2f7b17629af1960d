/*
 * Maps dbo.DetectEventLog rows: a message with an optional event date and event number, tied to a
 * required DetectId and stored under a generated id key.
 */
using Dapper.Contrib.Extensions;
using System;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	[Table("dbo.DetectEventLog")]
	public class DetectEventLog
	{
		#region properties
		
		public virtual int DetectId { get; set; }

		public virtual Nullable<System.DateTime> EventDate { get; set; }

		/// <summary>
		/// EventID is a value of the logged event and is separate from the row key id.
		/// </summary>
		public virtual Nullable<int> EventID { get; set; }

        [Dapper.Contrib.Extensions.Key]
        public virtual int id { get; set; }

        public virtual string Message { get; set; }

        #endregion
    }
}
