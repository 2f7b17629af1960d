using System;

namespace Mimerex.API.AM.Exceptions
{
    /// <summary>Base of the errors of software licences.</summary>
    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message) { }
    }

    /// <summary>The current person may not manage licences of the organization.</summary>
    public class LicenseUnauthorizedAccessException : LicenseException
    {
        public LicenseUnauthorizedAccessException(string message) : base(message) { }
    }

    /// <summary>The object already holds an assignment of the licence.</summary>
    public class LicenseAlreadyAssignedException : LicenseException
    {
        public LicenseAlreadyAssignedException(string message) : base(message) { }
    }

    /// <summary>A relation between two licences breaks a rule of relations.</summary>
    public class LicenseRelationConditionViolatedException : LicenseException
    {
        public LicenseRelationConditionViolatedException(string message) : base(message) { }
    }

    /// <summary>Another product has the same name, version and edition.</summary>
    public class ProductIsNotUniqueException : Exception
    {
        public ProductIsNotUniqueException(string message) : base(message) { }
    }

    /// <summary>A relation between two objects breaks a rule of its relation type.</summary>
    public class ObjectRelationConditionViolatedException : Exception
    {
        public ObjectRelationConditionViolatedException(string message) : base(message) { }
    }

    /// <summary>An automatic action run on a property change refused the change.</summary>
    public class ObjectPropertyAutoActionException : Exception
    {
        public ObjectPropertyAutoActionException(string message) : base(message) { }
    }

    /// <summary>An automatic action run on moving an object refused the move.</summary>
    public class ObjectMoveAutoActionException : Exception
    {
        public ObjectMoveAutoActionException(string message) : base(message) { }
    }

    /// <summary>The value of a unique property is already held by another object.</summary>
    public class PropertyValueViolatesUniquenessException : Exception
    {
        public PropertyValueViolatesUniquenessException(string message) : base(message) { }
    }

    /// <summary>The value does not suit the data type of the property (number, date).</summary>
    public class InvalidPropertyValueTypeException : Exception
    {
        public InvalidPropertyValueTypeException(string message) : base(message) { }
    }
}
