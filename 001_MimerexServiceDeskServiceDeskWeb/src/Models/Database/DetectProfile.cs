using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A detection profile: how often computers are detected (DetectPeriod) and by which method
    /// (DetectMethod) hardware and software are read. A null method id means "not detected".
    /// Computers name their profile in tblNode.DetectProfileId; one profile may be the default.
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
        public virtual string HwSharePath { get; set; }
        public virtual int? HwTcpIpPort { get; set; }
        public virtual bool HwUpdateObjects { get; set; }
        public virtual int? SwMethodId { get; set; }
        public virtual string SwSharePath { get; set; }
        public virtual int? SwTcpIpPort { get; set; }
        public virtual bool SwIsFull { get; set; }
        public virtual string SwIncludeFiles { get; set; }
        public virtual string SwExcludeFiles { get; set; }
        public virtual bool SwUpdateInstHist { get; set; }

        /// <summary>
        /// The profile; null when there is none.
        /// </summary>
        public static DetectProfile Get(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<DetectProfile>("select * from DetectProfile where id = @id", new { id }, scope.Transaction).SingleOrDefault();
            }
        }

        /// <summary>
        /// Inserts the profile when its id is 0 (and sets the new id on it), else updates its row.
        /// </summary>
        public static void CreateOrUpdate(DetectProfile profile)
        {
            var values = new
            {
                profile.id,
                profile.ProfileName,
                profile.DefaultProfile,
                profile.DetectPeriod,
                profile.HwMethodId,
                profile.HwSharePath,
                profile.HwTcpIpPort,
                profile.HwUpdateObjects,
                profile.SwMethodId,
                profile.SwSharePath,
                profile.SwTcpIpPort,
                profile.SwIsFull,
                profile.SwIncludeFiles,
                profile.SwExcludeFiles,
                profile.SwUpdateInstHist
            };

            using (var scope = ConnectionScope.Get())
            {
                if (profile.id == 0)
                {
                    profile.id = scope.Connection.ExecuteScalar<int>(@"
INSERT INTO DetectProfile (ProfileName, DefaultProfile, DetectPeriod, HwMethodId, HwSharePath, HwTcpIpPort, HwUpdateObjects,
    SwMethodId, SwSharePath, SwTcpIpPort, SwIsFull, SwIncludeFiles, SwExcludeFiles, SwUpdateInstHist)
VALUES (@ProfileName, @DefaultProfile, @DetectPeriod, @HwMethodId, @HwSharePath, @HwTcpIpPort, @HwUpdateObjects,
    @SwMethodId, @SwSharePath, @SwTcpIpPort, @SwIsFull, @SwIncludeFiles, @SwExcludeFiles, @SwUpdateInstHist);
SELECT CAST(SCOPE_IDENTITY() AS int);", values, scope.Transaction);
                }
                else
                {
                    scope.Connection.Execute(@"
UPDATE DetectProfile SET ProfileName = @ProfileName, DefaultProfile = @DefaultProfile, DetectPeriod = @DetectPeriod,
    HwMethodId = @HwMethodId, HwSharePath = @HwSharePath, HwTcpIpPort = @HwTcpIpPort, HwUpdateObjects = @HwUpdateObjects,
    SwMethodId = @SwMethodId, SwSharePath = @SwSharePath, SwTcpIpPort = @SwTcpIpPort, SwIsFull = @SwIsFull,
    SwIncludeFiles = @SwIncludeFiles, SwExcludeFiles = @SwExcludeFiles, SwUpdateInstHist = @SwUpdateInstHist
WHERE id = @id", values, scope.Transaction);
                }
            }
        }

        public static void Delete(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("DELETE FROM DetectProfile WHERE id = @id", new { id }, scope.Transaction);
            }
        }

        /// <summary>
        /// True when some object (computer) is set to detect with this profile.
        /// </summary>
        public static bool IsProfileUsed(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM tblNode WHERE DetectProfileId = @id", new { id }, scope.Transaction) > 0;
            }
        }

        public static bool IsDefaultProfile(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM DetectProfile WHERE id = @id AND DefaultProfile = 1", new { id }, scope.Transaction) > 0;
            }
        }
    }
}
