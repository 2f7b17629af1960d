using Dapper;
using Mimerex.Context;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Figures that the licence check compares with the activation key.
    /// </summary>
    public static class CheckSettings
    {
        /// <summary>
        /// Active objects whose class is a computer class.
        /// </summary>
        public static int GetComputersCount()
        {
            return CountActiveNodes(true);
        }

        /// <summary>
        /// Active objects of every other class.
        /// </summary>
        public static int GetOtherObjectsCount()
        {
            return CountActiveNodes(false);
        }

        private static int CountActiveNodes(bool computer)
        {
            using (var scope = MimerexContext.DbContextProvider.GetCurrentContext().GetScope())
            {
                return scope.Connection.ExecuteScalar<int>(@"
SELECT COUNT(*)
FROM tblNode n
JOIN tblClass c ON c.intClassId = n.lintClassId
WHERE n.IsActive = 1 AND c.bComputer = @Computer", new { Computer = computer }, scope.Transaction);
            }
        }
    }
}
