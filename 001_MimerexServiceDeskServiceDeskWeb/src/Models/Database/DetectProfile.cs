using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// How the hardware and software of computers are detected (DetectMethod ids, agent port,
    /// shared folder); a computer (tblNode.DetectProfileId) without a profile uses the default one.
    /// </summary>
    [Table("dbo.DetectProfile")]
    public class DetectProfile
    {
        [Key]
        public virtual int id { get; set; }
        public virtual string ProfileName { get; set; }
        public virtual bool DefaultProfile { get; set; }
        public virtual int DetectPeriod { get; set; }
        public virtual int? HwMethodId { get; set; }
        public virtual int? HwTcpIpPort { get; set; }
        public virtual string HwSharePath { get; set; }
        public virtual bool HwUpdateObjects { get; set; }
        public virtual int? SwMethodId { get; set; }
        public virtual int? SwTcpIpPort { get; set; }
        public virtual string SwSharePath { get; set; }
        public virtual bool SwIsFull { get; set; }
        public virtual string SwIncludeFiles { get; set; }
        public virtual string SwExcludeFiles { get; set; }
        public virtual bool SwUpdateInstHist { get; set; }

        public static DetectProfile Get(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<DetectProfile>(id, scope.Transaction);
            }
        }

        /// <summary>
        /// Inserts a new profile (id 0; the new id is set on it) or updates the stored one.
        /// </summary>
        public static void CreateOrUpdate(DetectProfile profile)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                if (profile.id == 0)
                {
                    profile.id = (int)scope.Connection.Insert(profile, scope.Transaction);
                }
                else
                {
                    scope.Connection.Update(profile, scope.Transaction);
                }
            }
        }

        public static void Delete(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("delete from DetectProfile where id = @id", new { id }, scope.Transaction);
            }
        }

        /// <summary>
        /// Whether a computer uses the profile.
        /// </summary>
        public static bool IsProfileUsed(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int>("select count(*) from tblNode where DetectProfileId = @id", new { id }, scope.Transaction) > 0;
            }
        }

        public static bool IsDefaultProfile(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int>("select count(*) from DetectProfile where id = @id and DefaultProfile = 1", new { id }, scope.Transaction) > 0;
            }
        }
    }
}
