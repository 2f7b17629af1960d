namespace Mimerex.API.AM.Model
{
    /// <summary>
    /// Object classes (tblClass.intClassId) with a fixed meaning.
    /// </summary>
    public static class ObjectClass
    {
        public enum Code
        {
            Site = 1,
            /// <summary>A folder of objects (Models.Database.Class.ClassCode.clcFolder).</summary>
            Container = 30,
            /// <summary>The root of the object templates.</summary>
            Templates = 3,
            /// <summary>Where a template without its own parent goes: the templates root.</summary>
            DefaultObjectType = 3,
            /// <summary>The recycle bin, a root object (Models.Database.Class.ClassCode.clcSpecObjTrash).</summary>
            RecycleBin = 2,
            AccountingGroup = 9
        }

        /// <summary>
        /// The special objects (site, templates root, recycle bin) are never copied, moved or
        /// deleted.
        /// </summary>
        public static bool IsSpecial(int? classId)
        {
            return classId == (int)Code.Site || classId == (int)Code.Templates || classId == (int)Code.RecycleBin;
        }
    }
}
