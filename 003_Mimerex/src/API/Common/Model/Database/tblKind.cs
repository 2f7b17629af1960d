using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>A property kind (definition) of objects.</summary>
    [Table("tblKind")]
    public class tblKind
    {
        /// <summary>intKindCode of the system kinds that hold a person's data on the user object.</summary>
        public enum KindCode
        {
            PName = 45,
            PEmail = 46,
            PPersonAzureUpn = 157,
            // Kinds of asset user objects (class 7) and organizations (class 51), as the user and
            // organization suggestions of Models/tblNode.cs read them: user name, location, personal
            // number; the organization's address.
            SecondName = 5,
            AssetUserSecondName = SecondName,
            Location = 7,
            Department = Location,
            AssetUserDepartament = Location,
            AbstractOrganizationLocation = 8,
            AssetUserPersonalNum = 74
        }

        /// <summary>Bits of intFlags.</summary>
        [Flags]
        public enum KindFlags
        {
            /// <summary>The values are chosen from a value list (its own or another kind's).</summary>
            Value = 16,
            ValueListOfThisKind = Value,
            /// <summary>Set when the value is not inherited by the objects below.</summary>
            Inherit = 32,
            NotInherited = Inherit
        }

        [Key]
        public virtual int intKindId { get; set; }
        public virtual int? intKindCode { get; set; }
        public virtual string txtName { get; set; }
        public virtual int KindDataTypeId { get; set; }
        public virtual bool bolGlobalScope { get; set; }
        public virtual bool bolUnique { get; set; }
        public virtual bool bSelectOnly { get; set; }
        public virtual bool CleanValueByCopying { get; set; }
        public virtual int? intFlags { get; set; }
        public virtual int? intOrder { get; set; }
        public virtual int? lintIconId { get; set; }
        public virtual int? lintValueKindId { get; set; }
        public virtual bool RequiredForAllClasses { get; set; }
        /// <summary>A system kind (one with a kind code); not a column.</summary>
        [Computed]
        public virtual bool IsSystem { get; set; }
    }
}
