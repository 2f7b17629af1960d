using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A setting of the database: one row per name (sProperty, e.g. "WebApp.MainMenuHide.News"),
    /// its value in the column of its type.
    /// </summary>
    [Table("dbo.tProperty")]
    public class tProperty
    {
        [Key]
        public virtual int id { get; set; }
        public virtual string sProperty { get; set; }
        public virtual string sPropertyValue { get; set; }
        public virtual int? iPropertyValue { get; set; }
        public virtual bool? bPropertyValue { get; set; }
        public virtual decimal? nPropertyValue { get; set; }
        public virtual DateTime? dPropertyValue { get; set; }

        /// <summary>
        /// Groups of settings that share a name prefix (the member name with dots for
        /// underscores).
        /// </summary>
        public static class Properties
        {
            public static PropertyGroup WebApp_MainMenuHide => new PropertyGroup("WebApp.MainMenuHide");
            public static PropertyGroup WebApp_UserMenuHide => new PropertyGroup("WebApp.UserMenuHide");
        }

        /// <summary>
        /// The settings named "&lt;prefix&gt;.&lt;item&gt;".
        /// </summary>
        public class PropertyGroup
        {
            private readonly string prefix;

            public PropertyGroup(string prefix)
            {
                this.prefix = prefix;
            }

            /// <summary>
            /// Full names of the group's settings that are switched on (bPropertyValue 1), e.g.
            /// "WebApp.UserMenuHide.Attendance".
            /// </summary>
            public List<string> ListOfTrueValues
            {
                get
                {
                    using (var scope = ConnectionScope.Get())
                    {
                        return scope.Connection.Query<string>(
                            "SELECT sProperty FROM tProperty WHERE sProperty LIKE @pattern AND bPropertyValue = 1",
                            new { pattern = prefix + ".%" }, scope.Transaction).ToList();
                    }
                }
            }
        }
    }
}
