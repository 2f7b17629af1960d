/*
 * Maps dbo.TicketRelationType and loads relation types through Dapper. Each static getter opens a
 * ConnectionScope and runs its query on that scope's connection and transaction. GetAll and
 * GetAllLocalized return lists ordered by MenuOrder, and the localized one reads
 * vTicketRelationTypeLoc for one locale. The single-row getters return null when nothing matches.
 * The nested enums name the two sides of a relation and some fixed relation type ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketRelationType")]
    public class TicketRelationType
    {
        public virtual String BeginName { get; set; }
        public virtual Int32? CustomField1 { get; set; }
        public virtual Boolean Cyclic { get; set; }
        public virtual Boolean Directional { get; set; }
        public virtual String EndName { get; set; }
        [Key]
        public virtual Int32 id { get; set; }
        public virtual Int32 MenuOrder { get; set; }
        public virtual Boolean OneToMany { get; set; }
        public virtual Int32 TicketRelationTypeBehaviorId { get; set; }

        /// <summary>
        /// The side of a relation type a name belongs to: Begin (BeginName) or End (EndName); kept in
        /// the two lowest bits of a relation's composite id.
        /// </summary>
        public enum TicketRelationTypeSide
        {
            Begin = 0,
            End = 1
        }

        /// <summary>
        /// Relation types the code names: 2 is the parent/child relation.
        /// </summary>
        public enum TicketRelationTypeEnum
        {
            Parent = 2
        }


        /// <summary>
        /// Only GetAllLocalized fills these, reading them from the view; the other getters select
        /// from the plain table.
        /// </summary>
        public string LocalizedBeginName { get; set; }
        public string LocalizedEndName { get; set; }


        /// <summary>
        /// Dapper's Query buffers rows by default, so the whole list is read before the scope is
        /// disposed.
        /// </summary>
        public static IEnumerable<TicketRelationType> GetAll()
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<TicketRelationType>(@"select * from TicketRelationType order by MenuOrder", null, scope.Transaction);
            }
        }

        /// <summary>
        /// Rows come from vTicketRelationTypeLoc where RelationTypeLocaleId equals localeId; a
        /// locale with no rows gives an empty result.
        /// </summary>
        public static IEnumerable<TicketRelationType> GetAllLocalized(int localeId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<TicketRelationType>(@"
                    select id, 
                    LocalizedBeginName, 
                    LocalizedEndName,
                    BeginName, 
                    EndName,
                    Directional, 
                    Cyclic,
                    OneToMany,
                    MenuOrder,
                    TicketRelationTypeBehaviorId,
                    CustomField1
                    from vTicketRelationTypeLoc 
                    where RelationTypeLocaleId = @localeId 
                    order by MenuOrder", new { localeId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Compares relationName with both BeginName and EndName and returns the first matching
        /// row, or null when none matches.
        /// </summary>
        public static TicketRelationType Get(String relationName)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<TicketRelationType>(@"select * from TicketRelationType where BeginName=@name or EndName=@name",
                    new { name = relationName }, scope.Transaction).FirstOrDefault();
            }
        }

        public static TicketRelationType GetById(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<TicketRelationType>(@"select * from TicketRelationType where id=@id", new { id }, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// Looks up by TicketRelationTypeBehaviorId, not by id. A call such as Get(5) binds to this
        /// overload, so use GetById to look up a row id.
        /// </summary>
        public static TicketRelationType Get(int behaviorId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<TicketRelationType>(@"select * from TicketRelationType where TicketRelationTypeBehaviorId=@behavior",
                        new { behavior = behaviorId }, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// Loads the whole localized list for the locale and filters it in memory; returns null
        /// when the id has no row in that locale.
        /// </summary>
        public static TicketRelationType GetLocalized(int relationTypeId, int localeId)
        {
            return GetAllLocalized(localeId).Where(rt => rt.id == relationTypeId).FirstOrDefault();
        }

        /// <summary>
        /// Fixed relation type ids. Each paired value is 16 above its partner, e.g. IsParentOf 19
        /// and IsChildOf 35, while RelatesTo 18 has no partner.
        /// </summary>
        public enum SystemTicketRelationType
        {
            RelatesTo = 18,
            IsParentOf = 19,
            IsChildOf = 35,
            PrecedesBefore = 20,
            FollowsAfter = 36,
            Blocks = 21,
            IsBlockedBy = 37,
            IsDuplicatedBy = 22,
            Duplicates = 38
        }
    }
}
