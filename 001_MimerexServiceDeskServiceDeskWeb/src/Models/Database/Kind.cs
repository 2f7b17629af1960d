/*
 * Maps rows of dbo.tblKind and loads them with Dapper inside the ambient ConnectionScope, reusing
 * its connection and transaction. GetAll and GetAllForAssetCheck read the localized view vKindLoc
 * for the current person's locale. GetById reads the base table with no locale filter. DbType
 * turns the stored KindDataTypeId into the SqlDbType used for values of that kind.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tblKind")]
    public class Kind
    {
        /// <summary>
        /// Data type ids of kinds (KindDataType.DataTypeId) as the grids name them.
        /// </summary>
        public enum EKindDataType
        {
            /// <summary>
            /// Equal to KindDataType.DataTypeId.Date, which is 2, so an int compared with
            /// kdtDateTime matches the same rows as one compared with that Date id.
            /// </summary>
            kdtDateTime = (int)KindDataType.DataTypeId.Date
        }

        public string LocalizedName { get; set; }

        public SqlDbType DbType
        {
            get
            {
                // The int is cast without a range check. For example, 3 maps to Number and gives
                // Float, while an id outside 1 to 4, such as 0, falls to default and gives
                // NVarChar, the same as Text (1) and User (4).
                switch ((KindDataType.DataTypeId)this.KindDataTypeId)
                {
                    case KindDataType.DataTypeId.Date:
                        return SqlDbType.DateTime;
                    case KindDataType.DataTypeId.Number:
                        return SqlDbType.Float;
                    case KindDataType.DataTypeId.Text:
                    case KindDataType.DataTypeId.User:
                    default:
                        return SqlDbType.NVarChar;
                }
            }
        }

        /// <summary>
        /// Dapper's Query buffers rows by default, so the list is complete before the using block
        /// disposes the scope.
        /// </summary>
        public static IEnumerable<Kind> GetAll()
        {
            using (ScopeInfo info = ConnectionScope.Get())
            {
                return info.Connection.Query<Kind>("select * from vKindLoc where KindLocaleId = @localeId",
                    new { localeId = PersonPrincipal.CurrentPerson.LocaleId() }, info.Transaction);
            }
        }

        public static IEnumerable<Kind> GetAllForAssetCheck()
        {
            using (ScopeInfo info = ConnectionScope.Get())
            {
                // The explicit null test is needed because NULL NOT IN (...) is unknown in SQL, so
                // kinds with no code would otherwise be dropped along with codes 11, 12 and 102.
                return info.Connection.Query<Kind>("select * from vKindLoc where (intKindCode not in (11, 12, 102) or intKindCode is null) and KindLocaleId = @localeId",
                    new { localeId = PersonPrincipal.CurrentPerson.LocaleId() }, info.Transaction);
            }
        }

        public static Kind GetById(int id)
        {
            using (ScopeInfo info = ConnectionScope.Get())
            {
                // QueryFirst throws when no row has this id. The base table is read, so unlike
                // GetAll no locale filter is applied.
                return info.Connection.QueryFirst<Kind>("select * from tblKind where intKindId = @id", new { id = id }, info.Transaction);
            }
        }

        public virtual bool bolGlobalScope { get; set; }
        public virtual bool bolUnique { get; set; }
        public virtual bool bSelectOnly { get; set; }
        public virtual bool CleanValueByCopying { get; set; }
        public virtual int? intFlags { get; set; }
        public virtual int? intKindCode { get; set; }

        [Key]
        public virtual int intKindId { get; set; }

        public virtual int? intOrder { get; set; }
        public virtual int KindDataTypeId { get; set; }
        public virtual int? lintIconId { get; set; }
        public virtual int? lintValueKindId { get; set; }
        public virtual bool RequiredForAllClasses { get; set; }
        public virtual string txtName { get; set; }
    }
}
