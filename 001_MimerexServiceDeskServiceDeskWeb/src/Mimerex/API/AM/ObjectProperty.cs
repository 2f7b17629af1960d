using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using Mimerex.API.AM.Exceptions;
using Mimerex.API.AM.Model;
using Mimerex.API.AM.Model.ObjectRight;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.API.AM
{
    /// <summary>
    /// Property values of objects (tblProperty: one row per object and kind).
    /// </summary>
    public static class ObjectProperty
    {
        private const int DateType = 2;
        private const int NumberType = 3;

        private class KindInfo
        {
            public int intKindId { get; set; }
            public int? KindDataTypeId { get; set; }
            public bool bolUnique { get; set; }
        }

        /// <summary>
        /// Adds a property value to the object.
        /// </summary>
        public static void Add(int objectId, int kindId, string value, int? order, bool inheritable)
        {
            using (var scope = ConnectionScope.Get())
            {
                var kind = scope.Connection.QueryFirstOrDefault<KindInfo>("select intKindId, KindDataTypeId, bolUnique from tblKind where intKindId = @kindId", new { kindId }, scope.Transaction)
                    ?? throw new ArgumentException("Property kind does not exist.", nameof(kindId));
                CheckValue(scope, kind, objectId, value);
                scope.Connection.Execute("insert into tblProperty (lintNodeId, lintKindId, txtValue, intNameOrder, bolInheritable) values (@objectId, @kindId, @value, @order, @inheritable)",
                    new { objectId, kindId, value, order, inheritable }, scope.Transaction);
            }
        }

        /// <summary>
        /// Sets the values of the object's properties, given by the name of their kind. An empty
        /// value removes the property. A date or number that does not parse, or a value of a unique
        /// kind that another object holds, is refused before anything is written. The object's name
        /// follows its name-forming properties (spCalcNodeName).
        /// </summary>
        /// <param name="runAutoActions">Whether the custom applications' property actions are
        /// asked; they are run by the custom applications service, not here.</param>
        public static void Update(int personId, int objectId, Dictionary<string, string> values, bool runAutoActions)
        {
            if (!ObjectRight.CheckForUser(personId, objectId, Right.ChangeProperty))
            {
                throw new UnauthorizedAccessException("You have no right to change properties of this object.");
            }
            using (var scope = ConnectionScope.Get())
            {
                var kinds = new List<KeyValuePair<KindInfo, string>>();
                foreach (var pair in values)
                {
                    var kind = scope.Connection.QueryFirstOrDefault<KindInfo>("select intKindId, KindDataTypeId, bolUnique from tblKind where txtName = @name", new { name = pair.Key }, scope.Transaction)
                        ?? throw new ArgumentException($"Property {pair.Key} does not exist.");
                    CheckValue(scope, kind, objectId, pair.Value);
                    kinds.Add(new KeyValuePair<KindInfo, string>(kind, pair.Value));
                }

                foreach (var pair in kinds)
                {
                    var parameters = new { objectId, kindId = pair.Key.intKindId, value = pair.Value };
                    if (string.IsNullOrEmpty(pair.Value))
                    {
                        scope.Connection.Execute("delete from tblProperty where lintNodeId = @objectId and lintKindId = @kindId", parameters, scope.Transaction);
                    }
                    else if (scope.Connection.Execute("update tblProperty set txtValue = @value where lintNodeId = @objectId and lintKindId = @kindId", parameters, scope.Transaction) == 0)
                    {
                        scope.Connection.Execute("insert into tblProperty (lintNodeId, lintKindId, txtValue, bolInheritable) values (@objectId, @kindId, @value, 0)", parameters, scope.Transaction);
                    }
                }
                scope.Connection.Execute("exec spCalcNodeName @objectId", new { objectId }, scope.Transaction);
            }
        }

        /// <summary>
        /// The values offered for a property: the value list of its kind (ValueKindId or the kind
        /// itself) or, without a list, the values other objects hold, under the same parent unless
        /// the scope is global; filtered by SampleString.
        /// </summary>
        public static IEnumerable<tblKindValue> GetPosibleValues(Property property)
        {
            string sample = string.IsNullOrEmpty(property.SampleString) ? null : property.SampleString;
            using (var scope = ConnectionScope.Get())
            {
                var listed = scope.Connection.Query<tblKindValue>(
                    "select * from tblKindValue where lintKindId = @kindId and (@sample is null or txtValue like '%' + @sample + '%') order by txtValue",
                    new { kindId = property.ValueKindId ?? property.KindId, sample }, scope.Transaction).ToList();
                if (listed.Count > 0 || property.ValueKindId.HasValue)
                {
                    return listed;
                }

                var used = scope.Connection.Query<string>(@"select distinct p.txtValue from tblProperty p
join tblNode n on n.intNodeId = p.lintNodeId
where p.lintKindId = @kindId and p.txtValue is not null and p.txtValue <> ''
and (@global = 1 or n.lintParentId = (select lintParentId from tblNode where intNodeId = @objectId))
and (@sample is null or p.txtValue like '%' + @sample + '%')
order by p.txtValue", new { kindId = property.KindId, objectId = property.ObjectId, global = property.HasGlobalScope ? 1 : 0, sample }, scope.Transaction);
                return used.Select(v => new tblKindValue { lintKindId = property.KindId, txtValue = v }).ToList();
            }
        }

        private static void CheckValue(ScopeInfo scope, KindInfo kind, int objectId, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            // Dates are stored as the web app writes them ("dd. MM. yyyy"), or in the current culture.
            if (kind.KindDataTypeId == DateType && !DateTime.TryParseExact(value, new[] { "dd.MM.yyyy", "dd. MM. yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                && !DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out _)
                || kind.KindDataTypeId == NumberType && !double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out _))
            {
                throw new InvalidPropertyValueTypeException($"Value {value} does not suit the data type of the property.");
            }
            if (kind.bolUnique && scope.Connection.ExecuteScalar<int>("select count(*) from tblProperty where lintKindId = @kindId and txtValue = @value and lintNodeId <> @objectId",
                new { kindId = kind.intKindId, value, objectId }, scope.Transaction) > 0)
            {
                throw new PropertyValueViolatesUniquenessException($"Value {value} is already used by another object.");
            }
        }
    }
}
